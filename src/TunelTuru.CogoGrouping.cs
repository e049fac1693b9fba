/*
 * Collects a signed elevation offset and a group-name prefix through a modal WinForms dialog, for
 * splitting COGO points against a profile elevation. It also turns matched COGO points into one
 * measured cross-section per interval and measures each against design regions.
 * BuildActualSections places each point in a side-by-side section layout, chains each interval's
 * points by offset into a polyline, tries to make a Region from it and records that region's id in
 * slpB. CalculateSectionAreas then pairs slpA and slpB by index to split areas into inside and
 * outside parts. Both work through the strCOGO object and class-level lists, and the ref structs
 * carry context and flags back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using System.Drawing;
using Autodesk.AutoCAD.EditorInput;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Region = Autodesk.AutoCAD.DatabaseServices.Region;
using Label = System.Windows.Forms.Label;
using Point = System.Drawing.Point;
using Color = System.Drawing.Color;

namespace _valmeTia
{
    public partial class TunelTuru : Form
    {
        /// <summary>
        /// Modal input form: the caller reads SignedElevationDifference and GroupPrefix after it
        /// closes with OK; Cancel, Escape or a blank prefix never yields OK.
        /// </summary>
        private sealed class TunnelProfileCogoGroupDialog : Form
        {
            /// <summary>
            /// The two radio buttons share the form as parent, so WinForms keeps exactly one
            /// checked; _positive starts checked.
            /// </summary>
            private readonly RadioButton _positive;
            private readonly RadioButton _negative;
            /// <summary>
            /// Holds a non-negative magnitude from 0 to 10000 with three decimals; the sign comes
            /// from the radio buttons.
            /// </summary>
            private readonly NumericUpDown _difference;
            private readonly TextBox _prefix;
            private readonly Label _formula;

            public double SignedElevationDifference
            {
                // Example: _negative checked and 1.500 entered gives -1.5; a magnitude of 0 gives
                // 0 in either mode.
                get { return (_positive.Checked ? 1.0 : -1.0) * (double)_difference.Value; }
            }

            /// <summary>
            /// Returned untrimmed; the OK handler only rejects empty or whitespace text, so leading
            /// or trailing spaces pass through.
            /// </summary>
            public string GroupPrefix { get { return _prefix.Text; } }

            /// <summary>
            /// alignmentName and profileName are only shown in the info label; defaultPrefix seeds
            /// the prefix box.
            /// </summary>
            public TunnelProfileCogoGroupDialog(string alignmentName, string profileName, string defaultPrefix)
            {
                Text = "Profil Kotuna Göre COGO Nokta Gruplama";
                StartPosition = FormStartPosition.CenterParent;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                ClientSize = new Size(490, 296);
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;

                var info = new Label
                {
                    Text = "Güzergah: " + alignmentName + "\nProfil: " + profileName,
                    Location = new Point(16, 12),
                    Size = new Size(456, 42)
                };
                Controls.Add(info);

                var mode = new Label { Text = "Referans kot işlemi:", Location = new Point(16, 66), Size = new Size(134, 20) };
                Controls.Add(mode);
                _positive = new RadioButton { Text = "+  Profil kotuna ekle", Checked = true, Location = new Point(158, 64), Size = new Size(150, 24) };
                _negative = new RadioButton { Text = "−  Profil kotundan çıkar", Location = new Point(310, 64), Size = new Size(166, 24) };
                Controls.Add(_positive);
                Controls.Add(_negative);

                var differenceLabel = new Label { Text = "Kot farkı (m):", Location = new Point(16, 105), Size = new Size(135, 22) };
                Controls.Add(differenceLabel);
                _difference = new NumericUpDown
                {
                    Location = new Point(158, 102),
                    Size = new Size(112, 23),
                    Minimum = 0.0m,
                    Maximum = 10000.0m,
                    DecimalPlaces = 3,
                    Increment = 0.100m,
                    Value = 1.500m,
                    TextAlign = HorizontalAlignment.Right
                };
                Controls.Add(_difference);

                var prefixLabel = new Label { Text = "Grup adı öneki:", Location = new Point(16, 142), Size = new Size(135, 22) };
                Controls.Add(prefixLabel);
                _prefix = new TextBox { Location = new Point(158, 139), Size = new Size(318, 23), Text = defaultPrefix };
                Controls.Add(_prefix);

                _formula = new Label
                {
                    Location = new Point(16, 176),
                    Size = new Size(460, 57),
                    Text = "",
                    ForeColor = Color.FromArgb(48, 57, 69)
                };
                Controls.Add(_formula);

                // Switching radio buttons raises CheckedChanged on both, so the formula is rebuilt
                // twice with the same result.
                _positive.CheckedChanged += (s, e) => UpdateFormula();
                _negative.CheckedChanged += (s, e) => UpdateFormula();
                _difference.ValueChanged += (s, e) => UpdateFormula();
                // Fills the label once so it is correct before the user changes anything.
                UpdateFormula();

                Button ok = new Button { Text = "Ekrandan COGO Seç", Location = new Point(221, 251), Size = new Size(161, 31) };
                // Validation sits in this handler rather than in the button's DialogResult, so a
                // blank prefix shows a warning and keeps the dialog open.
                ok.Click += (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(_prefix.Text))
                    {
                        MessageBox.Show("Grup adı öneki boş olamaz.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Setting DialogResult before Close makes ShowDialog return OK.
                    DialogResult = DialogResult.OK;
                    Close();
                };
                Controls.Add(ok);
                // Enter goes through the same Click handler, so the prefix check also applies to
                // keyboard confirmation.
                AcceptButton = ok;

                // A DialogResult on the button closes a modally shown dialog with Cancel without
                // any handler; CancelButton maps Escape to it.
                Button cancel = new Button { Text = "Vazgeç", Location = new Point(390, 251), Size = new Size(85, 31), DialogResult = DialogResult.Cancel };
                Controls.Add(cancel);
                CancelButton = cancel;
            }

            /// <summary>
            /// Rebuilds the explanatory text from the current sign and magnitude; it only reads
            /// controls and changes no value the caller reads.
            /// </summary>
            private void UpdateFormula()
            {
                string op = _positive.Checked ? "+" : "-";
                // Formatted with the current culture, so the decimal separator follows the user's
                // locale; F3 matches the three decimal places of _difference. The text states that
                // a point exactly on the boundary goes to the upper group.
                _formula.Text = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    "Her nokta için sınır = Profil(KM) {0} {1:F3} m\nÜST: COGO kotu ≥ sınır     ALT: COGO kotu < sınır\nSınırla aynı kotta olan nokta ÜST grubuna girer.",
                    op, _difference.Value);
            }
        }

        /// <summary>
        /// Settable record with no validation; any value, including a negative count, is kept as
        /// given.
        /// </summary>
        private sealed class GroupingIssueInfo
        {
            public int GroupIndex { get; set; }
            public int PointCount { get; set; }
            public double Station { get; set; }
            public double GapPrevious { get; set; }
            public double GapNext { get; set; }
        }

        /// <summary>
        /// Cancel is the first member and so has value 0, which makes a default-initialized
        /// GroupingResolution equal Cancel.
        /// </summary>
        private enum GroupingResolution
        {
            Cancel,
            Redistribute,
            UseSuggested,
            UseCustom
        }

        /// <summary>
        /// Builds a measured cross-section for every interval from its COGO points. Each point gets
        /// a layout position whose X is the interval's slot plus the point's offset and whose Y is
        /// its height relative to the interval mean, or its plan Y for vertical alignments. Points
        /// are then chained by ascending offset into a polyline, which is turned into a Region kept
        /// in actualReg and slpB, with a polar-angle reorder tried if that fails. The polyline is
        /// added to the drawing and to pls and plAlim whether or not a Region was made.
        /// </summary>
        private void BuildActualSections(ref CogoContext context, ref CogoMatchData matches, ref IntervalData intervalData, ref SectionState state)
        {
            // The per-interval lists are indexed by interval number, with one empty slot for each
            // index from 0 to the last entry of matches.cogMtch. That entry must be the largest
            // interval index, or later Add calls run out of range; for example, cogMtch
            // [0,0,1,2,2] gives 3 slots.
            List<Point3dCollection> intervalBasedPoints = new List<Point3dCollection>();
            List<List<double>> intervalBasedHorizontalOffset = new List<List<double>>();
            List<Point3dCollection> pointDifferentZ = new List<Point3dCollection>();
            List<double> intervalstationOrtha = new List<double>();
            for (int i = 0, k = 0; i < matches.cogMtch[matches.cogMtch.Count - 1] + 1; i++)
            {//bu döngüde cogo pointlerin listeleri oluşturulyor.
                Point3dCollection pointsInInterval = new Point3dCollection(); ;
                List<double> offsetsInInterval = new List<double>();
                Point3dCollection CogoPoints = new Point3dCollection();
                intervalBasedPoints.Add(pointsInInterval);
                intervalBasedHorizontalOffset.Add(offsetsInInterval);
                pointDifferentZ.Add(CogoPoints);

            }
            // cogMtch, cogId and cogOf are parallel lists: entry i of each describes the same
            // point.
            for (int i = 0, k = 0; i < matches.cogId.Count; i++)
            {
                // The point is also left in context.cogo, which the caller sees because context is
                // passed by ref.
                context.cogo = strCOGO.GetObject(matches.cogId[i], OpenMode.ForWrite) as CogoPoint;//cogo nokta aktarıldı
                if (!vertical)
                {
                    // Worked example: Base3d (100,50,0), interval X 20, offset -1.5, point Z 412.3
                    // and interval mean 410.0 give loc (118.5, 52.3, 0).
                    state.loc = new Point3d(intervalData.Base3d.X + intervalData.intervals[matches.cogMtch[i]] + matches.cogOf[i], intervalData.Base3d.Y + ((context.cogo.Location.Z) - ortZs[matches.cogMtch[i]]), intervalData.Base3d.Z);//ortalamadan alınan bölge ayarlanıyor
                }
                else
                {
                    // The mean-elevation term is multiplied by zero, so Y depends only on the
                    // point's plan Y relative to verticalOrjin.
                    state.loc = new Point3d(intervalData.Base3d.X + intervalData.intervals[matches.cogMtch[i]] + matches.cogOf[i], intervalData.Base3d.Y + ((context.cogo.Location.Y - verticalOrjin.Y) + (ortZs[matches.cogMtch[i]] * 0)), intervalData.Base3d.Z);//aynısı vertical alignmentlar içinde yapılyor
                }
                Line3d dfg = new Line3d(orijins[matches.cogMtch[i]], state.loc);
                Line2d line = new Line2d(new Point2d(orijins[matches.cogMtch[i]].X, orijins[matches.cogMtch[i]].Y), new Point2d(state.loc.X, state.loc.Y));//dengelenen pointler grup içi dengelenen polyline'a uzatılmak üzere vektör olarak oluşturuluyor.

                intervalBasedPoints[matches.cogMtch[i]].Add(state.loc);
                // Stores the angle of the direction from the interval origin to the placed point,
                // in radians counterclockwise from +X, not a distance.
                intervalBasedHorizontalOffset[matches.cogMtch[i]].Add(Convert.ToDouble(line.Direction.Angle));
                // Only Z carries data: the point's height above the interval mean when positive,
                // below it when negative.
                pointDifferentZ[matches.cogMtch[i]].Add(new Point3d(0, 0, context.cogo.Location.Z - ortZs[matches.cogMtch[i]]));
                intervalstationOrtha.Add(ortKMs[matches.cogMtch[i]]);//grup içi pointlerin bulunduğu alanın ortalama kilometreleri kaydediliyor
            }
            List<List<double>> intervalBased2DOffsets = new List<List<double>>();//yandan uzaklıklar için bir liste oluşturuluyor
            List<Point3d> intervalAlignmentPoint = new List<Point3d>();//boru filasındaki grup içlerine gelme miktarları buraya ekleniyor
            List<double> intervalDiffZ = new List<double>(); //grup içi COGO kotlarının farkı (grubun z ortalamasından)
            List<double> intervalRealOffsets = new List<double>();//grup içi COGO 2 boyutlu yandan uzaklıkları
            // fenike must line up with intervalBasedPoints, so fenike[i][j] is the offset of the
            // j-th point placed in interval i.
            for (int i = 0; i < fenike.Count; i++)
            {
                for (int j = 0; j < fenike[i].Count; j++)
                {
                    intervalRealOffsets.Add(0 + fenike[i][j]);//yukarıda açıklanan yandan uzaklık listesindeki yandan uzaklıklarının atandığı yer
                }
                // Sorting is ascending, so vertices run from the smallest offset to the largest.
                intervalRealOffsets.Sort();
                // The same list instance is added on every pass and cleared at the end of it. All
                // entries of intervalBased2DOffsets are therefore one object, and only entry i is
                // meaningful while interval i is processed.
                intervalBased2DOffsets.Add(intervalRealOffsets);

                BlockTableRecord bton = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                BlockTableRecord btonn = (BlockTableRecord)strCOGO.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                Polyline pl = new Polyline();
                Point3dCollection cls = new Point3dCollection();
                List<Point2d> plPts = new List<Point2d>();
                pl.SetDatabaseDefaults();
                // The counter advances only when a non-duplicate vertex is added, so it stays
                // equal to the polyline's vertex count.
                intervalData.count = 0;//ilgili segmentdeki polyline'ın pointlerinin indisi oluşturuluyor

                for (int j = 0; j < intervalBased2DOffsets[i].Count; j++)//polylineı oluşturacak iki boyutlu pointler verilen yandan uzaklıklara göre belirleniyor. büyükten küçüğe sıralanan listede aynı iki boyutlu yandan uzaklıkları olan pointin koordinatları polylineın içine atılıyor.
                {//intervalBased2DOffsets iki boyutlu yandan uzaklıklar burada iki dizi olarak listelenip cogo pointlerin grup içindeki x parametresi belirleniyor.
                    // The sorted list holds exactly the values of fenike[i], so this search always
                    // finds a match and the break ends the scan. The body therefore runs once per
                    // j, and the work inside is driven by j, the sorted position.
                    for (int k = 0; k < intervalBased2DOffsets[i].Count; k++)
                    {
                        if (fenike[i][j] == intervalBased2DOffsets[i][k])
                        {
                            // Only with checkBox3 on, each point also gets an entry in cls whose X
                            // is measured from emenike[i][j] and whose Z comes from farkOrj; Ller
                            // shifts that reference once the offset passes atkinson.
                            if (checkBox3.Checked == true)
                            {
                                // Case where atkinson is above emenike: offsets below emenike or
                                // between the two use emenike minus offset, and offsets at or
                                // above atkinson add Ller first. Example: emenike 2, atkinson 5,
                                // Ller 1 and offset 6 give X = (2 + 1) - 6 = -3. An offset equal
                                // to emenike adds no cls point.
                                if (atkinson[i][j] > emenike[i][j])
                                {
                                    if (intervalBased2DOffsets[i][j] < emenike[i][j])
                                    {
                                        cls.Add(new Point3d(emenike[i][j] - intervalBased2DOffsets[i][j], 0, farkOrj[i][fenike[i].IndexOf(intervalBased2DOffsets[i][j])]));
                                    }
                                    else if (intervalBased2DOffsets[i][j] > emenike[i][j])
                                    {
                                        if (intervalBased2DOffsets[i][j] < atkinson[i][j])
                                        {
                                            cls.Add(new Point3d(emenike[i][j] - intervalBased2DOffsets[i][j], 0, farkOrj[i][fenike[i].IndexOf(intervalBased2DOffsets[i][j])]));
                                        }
                                        else
                                        {
                                            cls.Add(new Point3d((emenike[i][j] + Ller[i][j]) - intervalBased2DOffsets[i][j], 0, farkOrj[i][fenike[i].IndexOf(intervalBased2DOffsets[i][j])]));
                                        }
                                    }
                                }
                                else
                                {
                                    // Mirror case for atkinson at or below emenike: offsets above
                                    // emenike or between atkinson and emenike use emenike minus
                                    // offset, and offsets at or below atkinson subtract Ller
                                    // first. An offset equal to emenike again adds nothing.
                                    if (intervalBased2DOffsets[i][j] > emenike[i][j])
                                    {
                                        cls.Add(new Point3d(emenike[i][j] - intervalBased2DOffsets[i][j], 0, farkOrj[i][fenike[i].IndexOf(intervalBased2DOffsets[i][j])]));
                                    }
                                    else if (intervalBased2DOffsets[i][j] < emenike[i][j])
                                    {
                                        if (intervalBased2DOffsets[i][j] > atkinson[i][j])
                                        {
                                            cls.Add(new Point3d(emenike[i][j] - intervalBased2DOffsets[i][j], 0, farkOrj[i][fenike[i].IndexOf(intervalBased2DOffsets[i][j])]));
                                        }
                                        else
                                        {
                                            cls.Add(new Point3d((emenike[i][j] - Ller[i][j]) - intervalBased2DOffsets[i][j], 0, farkOrj[i][fenike[i].IndexOf(intervalBased2DOffsets[i][j])]));
                                        }
                                    }
                                }
                            }
                            // One alignment point is appended per processed offset, not per
                            // interval.
                            if (!vertical)
                            {
                                // GetPointAtDist takes a distance from the alignment start, hence
                                // the station minus StartingStation.
                                intervalAlignmentPoint.Add(context.alignment.GetPointAtDist(ortKMs[matches.cogMtch[i]] - context.alignment.StartingStation));//interval ortalama kilometresindeki güzergah noktasını belirleme
                            }
                            else
                            {
                                // For vertical alignments the station minus verticalOrjin.Z is
                                // stored as an X value, with Y and Z zero.
                                intervalAlignmentPoint.Add(new Point3d(ortKMs[matches.cogMtch[i]] - verticalOrjin.Z, 0, 0));
                            }
                            // IndexOf returns the first point with this offset, so points sharing
                            // an offset resolve to the same placed point, which the duplicate
                            // check below then drops.
                            Point3d candidate = intervalBasedPoints[i][fenike[i].IndexOf(intervalBased2DOffsets[i][j])];
                            Point2d candidateVertex = new Point2d(candidate.X, candidate.Y);
                            // Vertices within 0.0001 of each other in both X and Y count as one.
                            // Skipping them keeps plPts.Count equal to the number of distinct
                            // vertices reported in the warning.
                            bool duplicateVertex = plPts.Any(v => Math.Abs(v.X - candidateVertex.X) <= 0.0001
                                                               && Math.Abs(v.Y - candidateVertex.Y) <= 0.0001);
                            if (!duplicateVertex)
                            {
                                pl.AddVertexAt(intervalData.count, candidateVertex, 0, 0, 0);
                                plPts.Add(candidateVertex);
                                intervalData.count++;
                            }
                            break;
                        }
                    }
                }

                pl.ColorIndex = 6;
                // Closing needs at least three vertices; with fewer, the polyline stays open and
                // no Region is attempted.
                if (pl.NumberOfVertices >= 3)
                {
                    pl.Closed = true;
                }

                // NÜANS: Tunnel quantity regions are built from the explicit cross-section boundary only.
                bool regionBuilt = false;
                // An empty reason makes the warning below leave out the reason part.
                String regionFailureReason = "";
                // A zero displacement makes GetTransformedCopy a plain copy, which outlives the
                // disposal of the region returned by CreateFromCurves.
                Vector3d noTransformVector = new Vector3d(0.0, 0.0, 0.0);
                if (pl.NumberOfVertices >= 3)
                {
                    try
                    {
                        DBObjectCollection regionCurveList = new DBObjectCollection();
                        regionCurveList.Add(pl);
                        using (DBObjectCollection curveList = regionCurveList)
                        using (DBObjectCollection regionResultList = Autodesk.AutoCAD.DatabaseServices.Region.CreateFromCurves(curveList))
                        {
                            if (regionResultList != null && regionResultList.Count > 0)
                            {
                                // Only the first region produced is used; any others in the result
                                // collection are not added to the drawing.
                                using (Region regionResult = (Region)regionResultList[0])
                                {
                                    actualReg.Add(regionResult.GetTransformedCopy(Matrix3d.Displacement(noTransformVector)) as Entity);
                                    btonn.AppendEntity(actualReg[actualReg.Count - 1]);
                                    strCOGO.AddNewlyCreatedDBObject(actualReg[actualReg.Count - 1], true);
                                    slpB.Add(actualReg[actualReg.Count - 1].Id);
                                    regionBuilt = true;
                                }
                            }
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        // AutoCAD failures are reported by ErrorStatus and other exceptions by
                        // message; either way the loop goes on to the next interval.
                        regionFailureReason = ex.ErrorStatus.ToString();
                    }
                    catch (Exception ex)
                    {
                        regionFailureReason = ex.Message;
                    }
                }
                else
                {
                    // Fewer than three distinct vertices cannot enclose an area.
                    regionFailureReason = "3'ten az benzersiz nokta";
                }

                // NÜANS: Ordering is only a compatibility fallback for already-ordered cross-sections.
                if (!regionBuilt && plPts.Count >= 3)
                {
                    // Runs only when the first attempt failed and three distinct vertices remain.
                    // It sorts them by polar angle around the interval origin (Atan2, -π to π) and
                    // builds a fresh closed polyline. Example: around (0,0), the points (-1,0),
                    // (1,0), (0,1) sort to (1,0), (0,1), (-1,0) at angles 0, π/2, π.
                    try
                    {
                        List<Point2d> orderedVertices = plPts
                            .OrderBy(v => Math.Atan2(v.Y - orijins[i].Y, v.X - orijins[i].X))
                            .ToList();
                        // The first polyline is not yet in the database, so it is disposed here;
                        // the new one is the one appended below.
                        pl.Dispose();

                        pl = new Polyline();
                        pl.SetDatabaseDefaults();
                        pl.ColorIndex = 6;
                        for (int orderedVertexIndex = 0; orderedVertexIndex < orderedVertices.Count; orderedVertexIndex++)
                            pl.AddVertexAt(orderedVertexIndex, orderedVertices[orderedVertexIndex], 0, 0, 0);

                        pl.Closed = true;

                        DBObjectCollection regionCurveList = new DBObjectCollection();
                        regionCurveList.Add(pl);
                        using (DBObjectCollection curveList = regionCurveList)
                        using (DBObjectCollection regionResultList = Autodesk.AutoCAD.DatabaseServices.Region.CreateFromCurves(curveList))
                        {
                            if (regionResultList != null && regionResultList.Count > 0)
                            {
                                using (Region regionResult = (Region)regionResultList[0])
                                {
                                    actualReg.Add(regionResult.GetTransformedCopy(Matrix3d.Displacement(noTransformVector)) as Entity);
                                    btonn.AppendEntity(actualReg[actualReg.Count - 1]);
                                    strCOGO.AddNewlyCreatedDBObject(actualReg[actualReg.Count - 1], true);
                                    slpB.Add(actualReg[actualReg.Count - 1].Id);
                                    regionBuilt = true;
                                    // A successful retry clears the reason left by the first
                                    // attempt.
                                    regionFailureReason = "";
                                }
                            }
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        regionFailureReason = ex.ErrorStatus.ToString();
                    }
                    catch (Exception ex)
                    {
                        regionFailureReason = ex.Message;
                    }
                }

                // Appended after the Region attempts, so a polyline rebuilt by the retry is the
                // one stored; bton and btonn both open the current space.
                bton.AppendEntity(pl);
                strCOGO.AddNewlyCreatedDBObject(pl, true);
                pls.Add(pl);
                plAlim.Add(pl);

                // cls only has entries when checkBox3 is on, and the points are placed only for
                // non-vertical alignments, at station ortKMs[i].
                if (checkBox3.Checked && !vertical)
                {
                    SectionPointPlacer p = new SectionPointPlacer();
                    p.AddACADPoint(cls, ortKMs[i], context.alignment);
                }

                // A failure flags state for the caller but does not stop other intervals; slpB
                // only grows on success, so it can end up shorter than pls.
                if (!regionBuilt)
                {
                    // The flag is only set here, never cleared.
                    state.actualRegionBuildFailed = true;
                    ed.WriteMessage("\nUYARI: KM "
                        + Math.Round(ortKMs[i], kmPrz)
                        + " ölçü kesiti kapalı Region'a çevrilemedi. Benzersiz nokta sayısı: "
                        + plPts.Count
                        + (String.IsNullOrEmpty(regionFailureReason) ? "" : ", neden: " + regionFailureReason)
                        + ".\n");
                }
                // Clearing lets the single shared list be refilled for the next interval.
                intervalRealOffsets.Clear();
            }//tek tek cogoları 2 boyutlu olarak iki boyutlu polyline'a atama for döngüsü (iki boyutlu yandan uzaklığın belirmesi ve güzergaha yandan uzaklığın ölçümü)
        }
        /// <summary>
        /// For each index, pairs design region slpA[i] with measured region slpB[i]. actA and desA
        /// get the raw areas, ActA the rounded measured area, outA the measured area outside the
        /// design and inA the design area not covered. Example: design 10 m², measured 12 m² and
        /// overlap 9 m² give outA 3 and inA 1.
        /// </summary>
        private void CalculateSectionAreas(ref SectionState state)
        {
            // The loop stops one short of pls.Count, so the last pair is not measured; slpA and
            // slpB need an entry at every index visited.
            for (int i = 0; i < pls.Count - 1; i++)
            {
                Region reg = (Region)strCOGO.GetObject(slpA[i], OpenMode.ForWrite);
                Region reg2 = (Region)strCOGO.GetObject(slpB[i], OpenMode.ForWrite);
                actA.Add(reg2.Area);
                desA.Add(reg.Area);
                // Copies are taken before any Boolean operation, so regClonic and reg2Clonic keep
                // the original shapes, shifted by state.vec2.
                Region regClonic = (Region)((Entity)reg).GetTransformedCopy(Matrix3d.Displacement(state.vec2));
                Region reg2Clonic = (Region)((Entity)reg2).GetTransformedCopy(Matrix3d.Displacement(state.vec2));
                // Read now because reg2Clonic is emptied later, when it is the operand of the
                // inside-area subtraction.
                ActA.Add(Math.Round(reg2Clonic.Area, arPrz));
                // BooleanOperation leaves its operand region empty, so a clone of the design
                // region is subtracted to keep slpA intact. reg2 itself becomes measured minus
                // design in the drawing.
                using (Region regCopy = (Region)reg.Clone())
                    reg2.BooleanOperation(BooleanOperationType.BoolSubtract, regCopy);
                // Copied after the subtraction, so its area is the outside part.
                Region reg3Clonic = (Region)((Entity)reg2).GetTransformedCopy(Matrix3d.Displacement(state.vec2));
                reg3Clonic.Color = outARenk;
                reg2.Color = outARenk;
                // The id is recorded once even if the same region is processed again.
                if (!reg2.ObjectId.IsNull && reg2.ObjectId.IsValid && !outsideAreaRegionIds.Contains(reg2.ObjectId)) outsideAreaRegionIds.Add(reg2.ObjectId);
                outA.Add(Math.Round(reg3Clonic.Area, arPrz));//ölçü dışı alan
                regClonic.BooleanOperation(BooleanOperationType.BoolSubtract, reg2Clonic);
                // A second vec2 shift places the inside-area copy twice vec2 away from the
                // originals.
                Region regClonicClon = (Region)((Entity)regClonic).GetTransformedCopy(Matrix3d.Displacement(state.vec2));
                regClonicClon.Color = inARenk;
                inA.Add(Math.Round(regClonicClon.Area, arPrz));//ölçü içi alanlar
                // Only this inside-area copy is added to the database; the other shifted copies
                // serve only for areas and Boolean steps.
                state.regB.AppendEntity(regClonicClon);
                strCOGO.AddNewlyCreatedDBObject(regClonicClon, true);
                if (!regClonicClon.ObjectId.IsNull && regClonicClon.ObjectId.IsValid && !insideAreaRegionIds.Contains(regClonicClon.ObjectId)) insideAreaRegionIds.Add(regClonicClon.ObjectId);
            }
        }

        /// <summary>
        /// The result depends only on P and P1. If X differs it is the sign of P.X - P1.X; if X is
        /// equal it is the sign of P.Y - P1.Y; it is 5 when they coincide. Example: P1 (2,3) with P
        /// (2,1) gives -1, and with P (4,0) gives 1.
        /// </summary>
        internal static double GetSideSign(Point3d P1, Point3d P2, Point3d P)
        {
            // 5 serves as the coincident-point result, outside the ±1 range.
            double a = 5;
            if (P.X == P1.X)
            {
                if (P.Y > P1.Y)
                {
                    a = 1;

                }
                else if (P.Y < P1.Y)
                {
                    a = -1;

                }
                else
                {
                    a = 5;
                }
            }
            else
            {

                if (P.X > P1.X)
                {
                    a = 1;

                }
                else if (P.X < P1.X)
                {
                    a = -1;

                }
                else
                {
                    a = 5;
                }
            }

            return a;
        }


        /// <summary>
        /// Z is dropped, so the result is the plan-view vector from P2 to P1.
        /// </summary>
        internal static Point3d Subtract2d(Point3d P1, Point3d P2)
        {


            return new Point3d((P1.X - P2.X), (P1.Y - P2.Y), 0);
        }

        /// <summary>
        /// Z component of the 3D cross product of two plan vectors: positive when P2 lies
        /// counterclockwise of P1.
        /// </summary>
        internal static double Cross2d(Point3d P1, Point3d P2)
        {
            return (P1.X * P2.Y - P1.Y * P2.X);
        }


        /// <summary>
        /// The sign is reversed from the cross product: -1 when P3 is left of the directed line
        /// P1→P2, 1 when right, 0 when collinear. Example: P1 (0,0), P2 (1,0), P3 (0,1) give cross
        /// 1 and return -1.
        /// </summary>
        internal static int GetOrientation(Point3d P1, Point3d P2, Point3d P3)
        {
            Point3d A = Subtract2d(P2, P1);

            Point3d B = Subtract2d(P3, P1);

            double AxB = Cross2d(A, B);

            // The comparison with zero is exact, so nearly collinear points still get ±1.
            if (AxB > 0)
            {
                return -1;
            }
            else if (AxB < 0)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        static class CharPredicates
        {
            /// <summary>
            /// One static delegate shared by every user; it is null until assigned, and each
            /// assignment replaces the previous filter.
            /// </summary>
            public static Func<char, bool> Filter;
        }

        /// <summary>
        /// Passed by ref, so changes to cogo inside a method reach the caller.
        /// </summary>
        private struct CogoContext
        {
            public CogoPoint cogo;
            public Alignment alignment;
        }

        /// <summary>
        /// Per-point lists: cogMtch is the interval index, cogId the COGO point's id and cogOf the
        /// offset added to its layout X. The last cogMtch entry is taken as the highest interval
        /// index.
        /// </summary>
        private struct CogoMatchData
        {
            public List<int> cogMtch;
            public List<ObjectId> cogId;
            public List<double> cogOf;
        }

        /// <summary>
        /// Base3d is the layout origin, intervals holds each interval's X slot, and count is the
        /// running vertex index of the polyline being built.
        /// </summary>
        private struct IntervalData
        {
            public Point3d Base3d;
            public List<double> intervals;
            public int count;
        }

        /// <summary>
        /// Carries results back through ref: loc is the last placed point, actualRegionBuildFailed
        /// is set once any interval fails, vec2 is the shift for area copies, and regB receives the
        /// inside-area regions.
        /// </summary>
        private struct SectionState
        {
            public Point3d loc;
            public bool actualRegionBuildFailed;
            public Vector3d vec2;
            public BlockTableRecord regB;
        }
    }
}
