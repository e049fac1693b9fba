/*
 * Reads Civil 3D section data for the chosen alignment and sample line group into shared nested
 * lists, turns it into picture-box points for a preview, and handles panning and scale input on
 * that preview. kesitleriYukle walks every section name in listBox1 across every sample line of
 * the group. For each pair it keeps only the section points inside the section's own offsets and
 * records station, elevation limits and colour. It then fills miniks through MiniksUpdate before
 * building pointFsAll. The nested lists are indexed [section name][sample line][point], and the
 * drawing helpers paint straight onto pictureBox2 through CreateGraphics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Section = Autodesk.Civil.DatabaseServices.Section;

namespace _valmeTia
{
    public partial class SectionsLengthen : Form
    {
        /// <summary>
        /// Must run after listBox1, listBox3, listBox4 and sectionNames are filled. It appends to
        /// the form-level lists rather than replacing them, and commits the transaction on both
        /// exit paths.
        /// </summary>
        private void kesitleriYukle()
        {
            DeverEditoru KmNamerClass = new DeverEditoru();

            // The lock is held for the whole transaction because the sample line group is opened
            // for write from the form.
            using (AcadDoc.LockDocument())
            {
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    // Assumes listBox3 and listBox4 show alignments and groups in the same order
                    // as GetAlignmentIds and GetSampleLineGroupIds return them.
                    Alignment alignment = str.GetObject(CivDoc.GetAlignmentIds()[listBox3.SelectedIndex], OpenMode.ForRead) as Alignment;
                    SampleLineGroup sampleLinegroup = str.GetObject(alignment.GetSampleLineGroupIds()[listBox4.SelectedIndex], OpenMode.ForWrite) as SampleLineGroup;

                    SampleLine samplelinea = null;

                    Point3d kesitiOlusturanNokta1 = new Point3d();
                    Point3d kesitiOlusturanNokta2 = new Point3d();
                    double sectionloc = 0, minelevation = 0, maxelevation = 0;

                    Point3dCollection SectionVertex3d1 = new Point3dCollection();
                    Point3dCollection SectionVertex3d2 = new Point3dCollection();

                    // With no section names only the stations are loaded. The nested lists stay
                    // empty, so the code below that indexes AllSectionMinKot[0] is never reached.
                    if (listBox1.Items.Count == 0)
                    {
                        LoadStationsOnlyV2(sampleLinegroup, str);
                        str.Commit();
                        return;
                    }
                    // One pass per section name; each pass adds exactly one inner list per sample
                    // line to every Deger list.
                    for (int kesitSayisi = 0; kesitSayisi < listBox1.Items.Count; kesitSayisi++)
                    {
                        List<List<double>> AllSectionVertexX = new List<List<double>>();
                        List<List<double>> AllSectionVertexKot = new List<List<double>>();
                        List<List<double>> AllSectionKmDeger = new List<List<double>>();
                        List<List<double>> AllSectionMaxKotDeger = new List<List<double>>();
                        List<List<double>> AllSectionMinKotDeger = new List<List<double>>();
                        List<List<double>> AllSectionBaseKotDeger = new List<List<double>>();
                        List<List<Color>> AllSectionColorDeger = new List<List<Color>>();
                        List<Section> AllSection = new List<Section>();
                        List<SampleLine> AllSampleLines = new List<SampleLine>();
                        List<Color> colorgeçici = new List<Color>();
                        for (int c2 = 0; c2 < sampleLinegroup.GetSampleLineIds().Count; c2++)
                        {
                            samplelinea = str.GetObject(sampleLinegroup.GetSampleLineIds()[c2], OpenMode.ForRead) as SampleLine;
                            try
                            {
                                // The position of the listed name in sectionNames is used as the
                                // index into this sample line's section ids, so each sample line
                                // must order its sections like sectionNames. A null result makes
                                // the StyleId read below throw NullReferenceException, which the
                                // outer catch handles.
                                Section wantedsectionslist = str.GetObject(samplelinea.GetSectionIds()[sectionNames.IndexOf(listBox1.Items[kesitSayisi].ToString())], OpenMode.ForRead) as Section;
                                Color color = Color.Black;
                                SectionStyle sectionStyle = str.GetObject(wantedsectionslist.StyleId, OpenMode.ForRead) as SectionStyle;
                                if (sectionStyle != null)
                                {
                                    color = sectionStyle.GetDisplayStyleSection(SectionDisplayStyleSectionType.Segment).Color.ColorValue;
                                }
                                else
                                {
                                    color = Color.Black;
                                }
                                // colorgeçici collects one colour per sample line for the current
                                // section name, with black when the section has no style.
                                colorgeçici.Add(color);
                                bosKesitVar = false;
                                try
                                {
                                    // Reading RightOffset works as the emptiness probe; per the
                                    // existing comment it throws for an empty section, and then a
                                    // null is stored in AllSection.
                                    double dortHane = Math.Floor(wantedsectionslist.RightOffset * 10000) / 10000;
                                    bosKesitVar = false;
                                    AllSection.Add(wantedsectionslist);
                                    AllSampleLines.Add(samplelinea);
                                }
                                catch (System.InvalidOperationException) //if the wantedsectionslist empty this exception appears
                                {
                                    bosKesitVar = true;
                                    AllSection.Add(null);
                                    AllSampleLines.Add(samplelinea);
                                }

                                foreach (SectionPoint point in wantedsectionslist.SectionPoints)
                                {
                                    if (point.Location.X == 0)
                                    {
                                        sectionloc = point.Location.X;
                                        minelevation = point.Location.Z;
                                        maxelevation = point.Location.Y;
                                    }
                                }
                            }

                            catch (System.NullReferenceException ey)
                            {
                                // Keeps AllSection, AllSampleLines and colorgeçici at one entry
                                // per sample line so AllSection[c2] stays addressable below. For
                                // example, if the failure hits at c2 = 3 before anything was
                                // added, Count is 3 and a null placeholder is added. If it hits
                                // after the add, Count is 4 and nothing is added.
                                if (AllSection.Count <= c2)
                                {
                                    AllSection.Add(null);
                                    AllSampleLines.Add(samplelinea);
                                }
                                if (colorgeçici.Count <= c2)
                                {
                                    colorgeçici.Add(Color.Black);
                                }
                                ed.WriteMessage("\n" + txt16 + " " + ey.Message.ToString() + "\n");
                            }

                            // The vertex with OffsetIndex 0 is the start of the sample line and
                            // the one with OffsetIndex 1 the end. Both are needed to place section
                            // offsets back in plan.
                            foreach (SampleLineVertex vertex in samplelinea.Vertices)
                            {
                                if (vertex.OffsetIndex == 0)
                                {
                                    kesitiOlusturanNokta1 = vertex.Location;
                                    SectionVertex3d2.Add(kesitiOlusturanNokta1);
                                }
                                if (vertex.OffsetIndex == 1)
                                {
                                    kesitiOlusturanNokta2 = vertex.Location;
                                }
                            }
                            // Plan length of the sample line, ignoring Z; for vertices (100,200)
                            // and (130,240) it is 50.
                            double sampleLineLenght = Math.Sqrt(Math.Pow((kesitiOlusturanNokta1.X - kesitiOlusturanNokta2.X), 2) + Math.Pow((kesitiOlusturanNokta1.Y - kesitiOlusturanNokta2.Y), 2));

                            // Kesitte nokta kalmadi ise kesitten nokta cekilmiyor
                            bool sectionDataStateControl = false;
                            int NumberOfLoadedPointsFromSection = 0;
                            // A null entry from the catches above throws here. The flag then sends
                            // this sample line to the placeholder branch.
                            try
                            {
                                int countLoadedDataPoints = AllSection[c2].SectionPoints.Count;
                                NumberOfLoadedPointsFromSection = AllSection[c2].SectionPoints.Count;
                            }
                            catch (System.NullReferenceException)
                            {
                                sectionDataStateControl = true;
                                NumberOfLoadedPointsFromSection = 0;
                            }
                            catch (System.ArgumentOutOfRangeException)
                            {
                                sectionDataStateControl = true;
                                NumberOfLoadedPointsFromSection = 0;
                            }

                            List<double> x = new List<double>();
                            List<double> y = new List<double>();
                            List<double> maks = new List<double>();
                            List<double> minn = new List<double>();
                            List<double> al = new List<double>();
                            List<double> sag = new List<double>();
                            List<double> sol = new List<double>();
                            List<double> mevcutRightOffset = new List<double>();
                            // Two or more points are required before any points are read from the
                            // section.
                            if (!bosKesitVar && !sectionDataStateControl && NumberOfLoadedPointsFromSection > 1)  //kesit bos degilse ve nokta sayisi birden fazla ise
                            {

                                foreach (SectionPoint kesitNoktalari in AllSection[c2].SectionPoints)  //kesit icindeki noktalar cekiliyor
                                {
                                    try
                                    {
                                        // Offsets and limits are both rounded to five decimals, so
                                        // a point lying on a limit within rounding is still kept.
                                        double flooredX = Math.Round(kesitNoktalari.Location.X, 5);
                                        double flooredY = Math.Round(kesitNoktalari.Location.Y, 5);

                                        double dortHane1 = double.NaN;
                                        double dortHane2 = double.NaN;

                                        if (AllSection[c2] != null)
                                        {

                                            dortHane1 = Math.Round(AllSection[c2].RightOffset, 5);
                                            dortHane2 = Math.Round(AllSection[c2].LeftOffset, 5);
                                        }
                                        if (dortHane1 != double.NaN)
                                        {
                                            // Three cases by the sign of the offsets. The first is
                                            // a window entirely right of the centreline, the
                                            // second is entirely left of it, and the third
                                            // straddles it. In each, a point is kept only when its
                                            // offset lies inside the window, limits included.
                                            if (dortHane1 > 0 && dortHane2 >= 0)
                                            {
                                                if (flooredX >= dortHane2 && flooredX <= dortHane1)  //noktalar sadece verilen kesit limitlerinden kesilmesi için koşul
                                                {
                                                    // Moves along the sample line direction by the
                                                    // point's offset. With start (100,200), end
                                                    // (130,240), length 50 and offset 10 it gives
                                                    // (106,208). The section elevation becomes Z.
                                                    Point3d noktyaCiz = new Point3d(kesitiOlusturanNokta1.X + ((kesitiOlusturanNokta2.X - kesitiOlusturanNokta1.X) / sampleLineLenght * kesitNoktalari.Location.X), kesitiOlusturanNokta1.Y + ((kesitiOlusturanNokta2.Y - kesitiOlusturanNokta1.Y) / sampleLineLenght * kesitNoktalari.Location.X), kesitNoktalari.Location.Y);
                                                    SectionVertex3d1.Add(noktyaCiz);
                                                    x.Add(kesitNoktalari.Location.X);
                                                    y.Add(kesitNoktalari.Location.Y);
                                                    sag.Add(AllSection[c2].Station);
                                                    maks.Add(AllSection[c2].MaximumElevation);
                                                    minn.Add(AllSection[c2].MinmumElevation);
                                                    // The base value is the section's maximum elevation
                                                    // minus one, rounded to five decimals.
                                                    al.Add(Math.Round(AllSection[c2].MaximumElevation - 1, 5));
                                                    mevcutRightOffset.Add(AllSection[c2].RightOffset);
                                                    sol.Add(AllSection[c2].LeftOffset);
                                                }

                                            }
                                            else if (dortHane1 <= 0 && dortHane2 < 0)
                                            {
                                                if (flooredX >= dortHane2 && flooredX <= dortHane1)  // also include edge inclusive
                                                {
                                                    Point3d noktyaCiz = new Point3d(kesitiOlusturanNokta1.X + ((kesitiOlusturanNokta2.X - kesitiOlusturanNokta1.X) / sampleLineLenght * kesitNoktalari.Location.X), kesitiOlusturanNokta1.Y + ((kesitiOlusturanNokta2.Y - kesitiOlusturanNokta1.Y) / sampleLineLenght * kesitNoktalari.Location.X), kesitNoktalari.Location.Y);
                                                    SectionVertex3d1.Add(noktyaCiz);
                                                    x.Add(kesitNoktalari.Location.X);
                                                    y.Add(kesitNoktalari.Location.Y);
                                                    sag.Add(AllSection[c2].Station);
                                                    maks.Add(AllSection[c2].MaximumElevation);
                                                    minn.Add(AllSection[c2].MinmumElevation);
                                                    al.Add(Math.Round(AllSection[c2].MaximumElevation - 1, 5));
                                                    mevcutRightOffset.Add(AllSection[c2].RightOffset);
                                                    sol.Add(AllSection[c2].LeftOffset);
                                                }

                                            }
                                            else if (dortHane2 <= 0 && dortHane1 >= 0)
                                            {
                                                // Example with LeftOffset −12.5 and RightOffset 15:
                                                // offset −13 is dropped, −12.5 and 0 are kept, and
                                                // 15.2 is dropped.
                                                if ((flooredX >= 0 && flooredX <= dortHane1) || (flooredX < 0 && flooredX >= dortHane2))
                                                {
                                                    Point3d noktyaCiz = new Point3d(kesitiOlusturanNokta1.X + ((kesitiOlusturanNokta2.X - kesitiOlusturanNokta1.X) / sampleLineLenght * kesitNoktalari.Location.X), kesitiOlusturanNokta1.Y + ((kesitiOlusturanNokta2.Y - kesitiOlusturanNokta1.Y) / sampleLineLenght * kesitNoktalari.Location.X), kesitNoktalari.Location.Y);
                                                    SectionVertex3d1.Add(noktyaCiz);
                                                    x.Add(kesitNoktalari.Location.X);
                                                    y.Add(kesitNoktalari.Location.Y);
                                                    // In this straddling case the station is taken from
                                                    // the sample line rather than from the section.
                                                    sag.Add(AllSampleLines[c2].Station);
                                                    maks.Add(AllSection[c2].MaximumElevation);
                                                    minn.Add(AllSection[c2].MinmumElevation);
                                                    al.Add(Math.Round(AllSection[c2].MaximumElevation - 1, 5));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Point3d noktyaCiz = new Point3d(kesitiOlusturanNokta1.X + kesitNoktalari.Location.X, kesitiOlusturanNokta1.Y + kesitNoktalari.Location.X, kesitNoktalari.Location.Y);
                                            SectionVertex3d1.Add(noktyaCiz);
                                            x.Add(double.NaN);
                                            y.Add(double.NaN);
                                            sag.Add(AllSampleLines[c2].Station);
                                            maks.Add(double.NaN);
                                            minn.Add(double.NaN);
                                            al.Add(double.NaN);
                                            mevcutRightOffset.Add(double.NaN);
                                            sol.Add(double.NaN);
                                        }
                                    }
                                    catch (System.InvalidOperationException exp)
                                    {
                                        // A point that throws is logged and skipped, and the loop
                                        // moves on to the next point.
                                        ed.WriteMessage("\n" + txt17 + " " + exp.Message.ToString() + "\n");
                                    }
                                }
                            }
                            else  //kesit bos ise sadece istasyon_siniri kisimdaki noktalar okunuyor
                            {
                                // An empty or unreadable section still yields one placeholder at
                                // the sample line's start vertex. Its values are NaN and its
                                // station comes from the sample line, so every sample line keeps
                                // its slot in each list.
                                Point3d noktyaCiz = new Point3d(kesitiOlusturanNokta1.X, kesitiOlusturanNokta1.Y, 0);
                                SectionVertex3d1.Add(noktyaCiz);
                                x.Add(double.NaN);
                                y.Add(double.NaN);
                                sag.Add(AllSampleLines[c2].Station);
                                maks.Add(double.NaN);
                                minn.Add(double.NaN);
                                al.Add(double.NaN);
                                mevcutRightOffset.Add(double.NaN);
                                sol.Add(double.NaN);
                            }
                            AllSectionVertexX.Add(x);
                            AllSectionVertexKot.Add(y);
                            AllSectionKmDeger.Add(sag);
                            AllSectionMaxKotDeger.Add(maks);
                            AllSectionMinKotDeger.Add(minn);
                            AllSectionBaseKotDeger.Add(al);
                            // Every sample line entry points to the same colorgeçici list, which
                            // holds the colours of all sample lines for this section name.
                            AllSectionColorDeger.Add(colorgeçici);
                        }
                        // Kesitlerin verilerini toplar
                        AllSectionVertexesX.Add(AllSectionVertexX);
                        AllSectionVertexesKot.Add(AllSectionVertexKot);
                        AllSectionKm.Add(AllSectionKmDeger);
                        AllSectionMaxKot.Add(AllSectionMaxKotDeger);
                        AllSectionMinKot.Add(AllSectionMinKotDeger);
                        AllSectionBaseKot.Add(AllSectionBaseKotDeger);
                        AllSectionColors.Add(AllSectionColorDeger);
                    }

                    // Sized by the sample line count of the first section name, which matches the
                    // others because every pass adds one entry per sample line.
                    miniks = new double[AllSectionMinKot[0].Count];
                    MiniksUpdate();

                    // Converts to picture coordinates. X is the offset, and Y is the lowest
                    // elevation at that sample line minus the point elevation. With miniks 95 and
                    // elevation 102, Y is −7, so higher ground gets a smaller Y, matching screen Y
                    // growing downward.
                    for (int tumKesitler = 0; tumKesitler < AllSectionVertexesX.Count; tumKesitler++)
                    {
                        List<PointF[]> yAux = new List<PointF[]>();
                        for (int kesitSayisi = 0; kesitSayisi < AllSectionVertexesX[tumKesitler].Count; kesitSayisi++)
                        {
                            PointF[] points = new PointF[AllSectionVertexesX[tumKesitler][kesitSayisi].Count];
                            for (int noktaSayisi = 0; noktaSayisi < AllSectionVertexesX[tumKesitler][kesitSayisi].Count; noktaSayisi++)
                            {
                                points[noktaSayisi] = new PointF((float)Math.Round(AllSectionVertexesX[tumKesitler][kesitSayisi][noktaSayisi], 7), (float)Math.Round(miniks[kesitSayisi] - AllSectionVertexesKot[tumKesitler][kesitSayisi][noktaSayisi], 7));
                            }
                            yAux.Add(points);

                        }
                        // pointFsAll is appended to and not cleared here, so a second load adds a
                        // further set after the first.
                        pointFsAll.Add(yAux);
                    }
                    CheckAndRemoveEqualEndpoints(pointFsAll);
                    // eklenen kesitlerin km degerleri yeralıyor

                    for (int kmDegeriBul = 0; kmDegeriBul < AllSectionKm[0].Count; kmDegeriBul++)
                    {
                        // One station label per sample line, taken from the first section name's
                        // first recorded station and passed to kmName with 4.
                        listBox5.Items.Add(KmNamerClass.kmName(AllSectionKm[0][kmDegeriBul][0].ToString(), 4));
                    }
                    CaptureStationValuesFromLoadedDataV2();
                    UpdateSelectionInfoV2();

                    // The commit also closes out the sample line group that was opened for write.
                    str.Commit();
                }
            }
        }

        /// <summary>
        /// For each sample line index, finds the lowest first-point minimum elevation across all
        /// section names and stores it in miniks. For example, values 98.2 and 97.5 give 97.5. NaN
        /// placeholders fail the less-than test and never lower the result, so a sample line
        /// holding only placeholders keeps double.MaxValue.
        /// </summary>
        private void MiniksUpdate()
        {
            // Resetting to MaxValue lets the first real value win the comparison below.
            for (int i = 0; i < miniks.Length; i++)
            {
                miniks[i] = double.MaxValue;
            }

            for (int i2 = 0; i2 < AllSectionMinKot[0].Count; i2++)
            {
                for (int j = 0; j < AllSectionMinKot.Count; j++)
                {
                    if (AllSectionMinKot[j][i2][0] < miniks[i2])
                    {
                        miniks[i2] = AllSectionMinKot[j][i2][0];
                    }
                }
            }
        }
        /// <summary>
        /// Joins the two parts around a single '+', so "1+250.00" becomes "1250.00". Text with no
        /// '+' or with more than one, such as "1+2+3", is returned unchanged.
        /// </summary>
        public static string KMformatRemover(string text)
        {
            string newText = text;
            if(text.Split('+').Length == 2)
            {
                newText = text.Split('+')[0] + text.Split('+')[1];
            }
            else
            {
                newText = text;
            }
            return newText;
        }

        /// <summary>
        /// Plots elevations against their array index, one pixel step per value, straight onto
        /// pictureBox2.
        /// </summary>
        private void DrawPreciseLines(double[] elevations, System.Drawing.Color renk)
        {
            using (Graphics g = pictureBox2.CreateGraphics())
            {
                PointF[] points = new PointF[elevations.Length];
                for (int i = 0; i < elevations.Length; i++)
                {
                    // An index paired with a NaN elevation becomes a NaN point, which the filter
                    // below drops.
                    points[i] = new PointF((float)i, (float)elevations[i]);
                }

                // Filter out invalid points (NaN)
                points = points.Where(p => !float.IsNaN(p.X) && !float.IsNaN(p.Y)).ToArray();
                // DrawLines needs at least two points, so fewer valid points draws nothing.
                if (points.Length < 2) return;

                // Draw the polyline using the filtered points
                g.DrawLines(new Pen(renk), points);
            }
        }

        /// <summary>
        /// Draws an already transformed polyline onto pictureBox2 in the given colour.
        /// </summary>
        private void DrawSampleContent(PointF[] polyline1Points, System.Drawing.Color renk)
        {
            if (polyline1Points == null || polyline1Points.Length == 0) return;

            // NaN and infinite coordinates, such as those from placeholder entries, are dropped
            // before drawing.
            PointF[] validPolyline1Points = polyline1Points
                .Where(p => !float.IsNaN(p.X) && !float.IsNaN(p.Y)
                            && !float.IsInfinity(p.X) && !float.IsInfinity(p.Y))
                .ToArray();
            if (validPolyline1Points.Length == 0) return;

            using (Graphics g = pictureBox2.CreateGraphics())
            {
                using (Pen pen = new Pen(renk))
                {
                    // With one valid point left, a 4-pixel circle centred on it is drawn instead
                    // of a line.
                    if (validPolyline1Points.Length >= 2)
                        g.DrawLines(pen, validPolyline1Points);
                    else
                        g.DrawEllipse(pen, validPolyline1Points[0].X - 2, validPolyline1Points[0].Y - 2, 4, 4);
                }
            }
        }
        /// <summary>
        /// Wipes the preview by filling it with blackBoardColor.
        /// </summary>
        private void tahtayiSil()
        {
            using (Graphics g = pictureBox2.CreateGraphics())
            {
                g.Clear(blackBoardColor);
            }
        }

        private void pictureBox2_MouseDown(object sender, MouseEventArgs e)
        {
            // Only a left press that is not already panning starts a pan. The press point is
            // stored both as the reference for deltas and as anlikMousePosition.
            if (e.Button == MouseButtons.Left && !isPanning)
            {
                isPanning = true;
                lastMousePosition = e.Location;
                anlikMousePosition = e.Location;
                ed.WriteMessage("\nTıklananKonum: " + e.Location.ToString() + "\n");
            }

        }

        private void pictureBox2_MouseMove(object sender, MouseEventArgs e)
        {
            // lastMousePosition is not updated while moving, so rePan gets the total offset from
            // the press point. A press at (100,50) and a move to (130,40) gives rePan(30,−10).
            if (isPanning)
            {
                int deltaX = e.Location.X - lastMousePosition.X;
                int deltaY = e.Location.Y - lastMousePosition.Y;
                rePan(deltaX, deltaY);
            }
        }

        private void pictureBox2_MouseUp(object sender, MouseEventArgs e)
        {
            // Only releasing the left button ends the pan. The whole drag since the press is
            // passed to konumKaydet.
            if (e.Button == MouseButtons.Left)
            {
                isPanning = false;
                konumKaydet(e.Location.X - lastMousePosition.X, e.Location.Y - lastMousePosition.Y);
            }
        }

        private void textBox4_TextChanged(object sender, EventArgs e)
        {
            double yeniKat;
            // Text that does not parse as a number in the current culture leaves kat at its
            // previous value.
            if (double.TryParse(textBox4.Text, out yeniKat))
            {
                kat = yeniKat;
            }
        }

        /// <summary>
        /// A double click redraws the preview for whichever section GetActiveSectionIndexV2 reports
        /// as active.
        /// </summary>
        private void pictureBox2_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            RefreshSectionPreviewV2(GetActiveSectionIndexV2());
        }
    }
}
