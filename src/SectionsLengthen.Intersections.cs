/*
 * Helpers for the SectionsLengthen form that clip one AutoCAD 3D polyline (plA) against another
 * (plB) or against extension lines, and turn the kept break points into 2D PointF arrays. These
 * arrays are stored in the form-level pointFsAll and PanTempPointFsAll. Small structs bundle the
 * parameters these methods receive by ref. Two list-box handlers copy the selected item of
 * listBox1 into listBox2 and set which controls and namesAll entries are active, based on how many
 * items listBox2 now holds. A static routine pairs left and right offsets from parallel status,
 * offset and slope lists. Plain data holders carry per-section results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using I = System.Runtime.InteropServices;
using Autodesk.AutoCAD.Windows;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using schWin = Autodesk.AutoCAD.Windows;
using System.Xml.Linq;
using System.IO.Compression;
using System.Numerics;
using System.Collections.Concurrent;
using static System.Math;
using System.Drawing.Text;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Linq.Expressions;
using System.Security.Policy;
using System.Security.Cryptography;
using System.Data.SQLite;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using DocumentCollection = Autodesk.AutoCAD.ApplicationServices.DocumentCollection;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using System.Runtime.ConstrainedExecution;
using System.Data.Common;
using System.Data;


namespace _valmeTia
{
    public partial class SectionsLengthen : System.Windows.Forms.Form
    {

        /// <summary>
        /// A list of 3D points that can sort itself in place by ascending X only; Y and Z play no
        /// part in the order, and points with equal X keep no guaranteed order because List.Sort is
        /// not stable.
        /// </summary>
        public class CollectionSorter : List<Autodesk.AutoCAD.Geometry.Point3d>
        {
            public void SortByX()
            {
                this.Sort((p1, p2) => p1.X.CompareTo(p2.X));
            }
        }

        /// <summary>
        /// The context structs below each wrap one or a few values, so methods can take them by ref
        /// instead of through long parameter lists; since they are structs, a caller must pass them
        /// by ref for a field assignment to reach the caller's copy.
        /// </summary>
        private struct LogContext
        {
            public List<string> eventWieverList;
        }

        private struct BlockContext
        {
            public BlockTableRecord btr;
        }

        private struct ContentContext
        {
            public List<string> Content1;
        }

        private struct SectionIndexContext
        {
            public int indexA;
        }

        private struct PointIndexContext
        {
            public int s;
        }

        /// <summary>
        /// Inputs for the intersection methods: plA is the polyline tested against, plB the one it
        /// is cut by, and the Left/Right members give, for each side, an end point, a probe point
        /// and an extension line. The two tolerances set how far a probe point may lie from plA,
        /// and the IntPtr pairs are passed unchanged to IntersectWith.
        /// </summary>
        private struct IntersectionContext
        {
            public Autodesk.AutoCAD.DatabaseServices.Polyline3d plA;
            public Autodesk.AutoCAD.Geometry.Point3d SoldaSonNoktaB;
            public Autodesk.AutoCAD.Geometry.Point3d BasPointB;
            public double tolerans;
            public Autodesk.AutoCAD.DatabaseServices.Line UzatmaLineLeftB;
            public IntPtr TGSM5;
            public IntPtr TGSM6;
            public double toleransKat10;
            public Autodesk.AutoCAD.Geometry.Point3d SagdaSonNoktaB;
            public Autodesk.AutoCAD.Geometry.Point3d EPointB;
            public Autodesk.AutoCAD.DatabaseServices.Line UzatmaLineRightB;
            public Autodesk.AutoCAD.Geometry.Point3dCollection intersectsR;
            public Autodesk.AutoCAD.DatabaseServices.Polyline3d plB;
            public IntPtr TGSM1;
            public IntPtr TGSM2;
            public Autodesk.AutoCAD.Geometry.Point3dCollection dotsA;
        }

        /// <summary>
        /// Despite its name, this only writes the points to the log list: a header line tagged with
        /// the section and vertex index, then one line per point. A single point or an empty
        /// collection writes nothing.
        /// </summary>
        private static void draw3dPoly(Autodesk.AutoCAD.Geometry.Point3dCollection dots, int vertexIndex, int sectionIndex, ref LogContext log)
        {
            if (dots.Count > 1)
            {
                log.eventWieverList.Add($"U: {sectionIndex}, {vertexIndex}-----------------------" +
                           $" draw3dPoly Çalıştı: " +
                           $"---------------------------------------------");
                for (int k = 0; k < dots.Count; k++)
                {
                    log.eventWieverList.Add($"{dots[k]}");
                }
            }
            // The collection is cleared in every case, including when it had fewer than two
            // points, so the caller can reuse it for the next run of points.
            dots.Clear();
        }
        /// <summary>
        /// Builds an open SimplePoly 3D polyline from the points, colours it with index 21, appends
        /// it to block.btr and records its id in brBound. Fewer than two points create nothing.
        /// </summary>
        void draw3dPolyLg(Autodesk.AutoCAD.Geometry.Point3dCollection dots, ref BlockContext block)
        {
            if (dots.Count > 1)
            {
                Autodesk.AutoCAD.DatabaseServices.Polyline3d pl = new(Autodesk.AutoCAD.DatabaseServices.Poly3dType.SimplePoly, dots, false);
                pl.ColorIndex = 21;
                block.btr.AppendEntity(pl);    // appendToOutput            
                // A new entity must be registered with str after AppendEntity so that it is
                // committed with str rather than dropped when str ends.
                str.AddNewlyCreatedDBObject(pl, true);
                brBound.Add(pl.Id);
            }
            // As in draw3dPoly, the points are cleared whether or not a polyline was made.
            dots.Clear();
        }

        /// <summary>
        /// Requires listBox1 to have a selection; with none, SelectedItem is null and the ToString
        /// call throws. The item text goes to Content1 and listBox2, and its index goes to
        /// sourceIndex, so these three stay in step.
        /// </summary>
        private void ekleControl(ref ContentContext content)
        {
            content.Content1.Add(listBox1.SelectedItem.ToString());

            listBox2.Items.Add(listBox1.SelectedItem.ToString());

            sourceIndex.Add(listBox1.SelectedIndex);

            // Once a second item is in listBox2, listBox1 is locked, which keeps further
            // selections from being added through it.
            if (listBox2.Items.Count > 1)
            { listBox1.Enabled = false; }

            // One item: most panels open, but radioButton2 to radioButton4 and button2 stay off,
            // since they are only enabled when there are two items; namesAll holds the single name
            // and a null second slot.
            if (listBox2.Items.Count == 1)
            {
                panel1.Enabled = true;
                radioButton2.Enabled = false;
                radioButton3.Enabled = false;
                radioButton4.Enabled = false;
                panel2.Enabled = true;
                button3.Enabled = true;
                panel3.Enabled = true;
                button1.Enabled = true;
                panel5.Enabled = true;
                button2.Enabled = false;
                textBox24.Enabled = true;
                namesAll[0] = listBox2.Items[0].ToString(); ;
                namesAll[1] = null;
            }
            else if (listBox2.Items.Count == 2)
            {
                textBox24.Enabled = true;
                radioButton2.Enabled = true;
                radioButton3.Enabled = true;
                radioButton4.Enabled = true;
                panel5.Enabled = true;
                button2.Enabled = true;
                namesAll[0] = listBox2.Items[0].ToString();
                namesAll[1] = listBox2.Items[1].ToString();
            }
            else
            {
                // Three or more items: the panels are closed and both names are cleared. A count
                // of zero cannot reach here, because an item was just added.
                panel1.Enabled = false;
                panel2.Enabled = false;
                panel3.Enabled = false;
                panel5.Enabled = false;
                namesAll[0] = null;
                namesAll[1] = null;
            }
        }
        /// <summary>
        /// Returns the points where plA meets the left side of plB, plus a flag. The flag is false
        /// only when the left probe point is farther from plA than both tolerances allow. A true
        /// flag can come with an empty collection if IntersectWith finds nothing.
        /// </summary>
        private static (Autodesk.AutoCAD.Geometry.Point3dCollection, bool) FindLeftIntersections(ref IntersectionContext context)
        {
            Autodesk.AutoCAD.Geometry.Point3dCollection intersects1;
            bool cnty1 = false;  // Kesişim kontrolü
            try
            {


                // Only used as a test: if GetDistAtPoint returns, the left end point is taken as
                // lying on plA and becomes the single result. A thrown AutoCAD exception moves to
                // the probe-point fallback below.
                double disy = context.plA.GetDistAtPoint(context.SoldaSonNoktaB);
                cnty1 = true;
                intersects1 = new Autodesk.AutoCAD.Geometry.Point3dCollection();
                intersects1.Add(context.SoldaSonNoktaB);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                intersects1 = new Autodesk.AutoCAD.Geometry.Point3dCollection();
                // The closest point is taken without extending plA, so p1 always lies within plA's
                // own length.
                Autodesk.AutoCAD.Geometry.Point3d p1 = context.plA.GetClosestPointTo(context.BasPointB, false);
                double dist1 = p1.DistanceTo(context.BasPointB);
                // A distance below tolerans and a distance below toleransKat10 both lead to the
                // same steps. Example: with tolerans 0.01 and toleransKat10 0.1, a gap of 0.05
                // fails the first test, passes the second, and still intersects the extension
                // line.
                if (Math.Abs(dist1) < context.tolerans)
                {
                    intersects1.Clear();
                    try
                    {
                        // ExtendThis extends only the left extension line, not plA, so hits are
                        // found where the extended line crosses plA itself. The collection was
                        // cleared just before, so only these hits are returned.
                        context.UzatmaLineLeftB.IntersectWith(context.plA, Intersect.ExtendThis, intersects1, context.TGSM5, context.TGSM6);
                        cnty1 = true;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        // If the intersection call throws, the closest point p1 is used instead,
                        // so the result still holds one point on plA.
                        intersects1.Add(p1);
                        cnty1 = true;
                    }
                }
                else
                {
                    if (Math.Abs(dist1) < context.toleransKat10)
                    {
                        intersects1.Clear();
                        try
                        {
                            context.UzatmaLineLeftB.IntersectWith(context.plA, Intersect.ExtendThis, intersects1, context.TGSM5, context.TGSM6);
                            cnty1 = true;
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            intersects1.Add(p1);
                            cnty1 = true;
                        }
                    }
                    else
                    {
                        // Too far from plA in both tolerance bands: the empty collection is
                        // returned with a false flag.
                        cnty1 = false;
                    }
                }
            }
            return (intersects1, cnty1);
        }
        /// <summary>
        /// Mirror of FindLeftIntersections for the right side: it uses SagdaSonNoktaB, the probe
        /// EPointB and UzatmaLineRightB, with the same tolerances and the same TGSM5 and TGSM6
        /// arguments, and gives the same meaning to the flag and the collection.
        /// </summary>
        private static (Autodesk.AutoCAD.Geometry.Point3dCollection, bool) FindRightIntersections(ref IntersectionContext context)
        {
            Autodesk.AutoCAD.Geometry.Point3dCollection intersects2;
            bool cnty2 = false;  // Kesişim kontrolü
            try
            {
                double disy = context.plA.GetDistAtPoint(context.SagdaSonNoktaB);
                cnty2 = true;
                intersects2 = new Autodesk.AutoCAD.Geometry.Point3dCollection();
                intersects2.Add(context.SagdaSonNoktaB);  // Son noktayı ekle
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                intersects2 = new Autodesk.AutoCAD.Geometry.Point3dCollection();
                Autodesk.AutoCAD.Geometry.Point3d p1 = context.plA.GetClosestPointTo(context.EPointB, false);
                double dist = p1.DistanceTo(context.EPointB);
                if (Math.Abs(dist) < context.tolerans)
                {
                    intersects2.Clear();
                    try
                    {
                        context.UzatmaLineRightB.IntersectWith(context.plA, Intersect.ExtendThis, intersects2, context.TGSM5, context.TGSM6);
                        cnty2 = true;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        intersects2.Add(p1);
                        cnty2 = true;
                    }
                }
                else
                {
                    if (Math.Abs(dist) < context.toleransKat10)
                    {
                        intersects2.Clear();
                        try
                        {
                            context.UzatmaLineRightB.IntersectWith(context.plA, Intersect.ExtendThis, intersects2, context.TGSM5, context.TGSM6);
                            cnty2 = true;
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            intersects2.Add(p1);
                            cnty2 = true;
                        }
                    }
                    else
                    {
                        cnty2 = false;
                    }
                }
            }
            return (intersects2, cnty2);
        }
        /// <summary>
        /// Cuts plA at its real crossings with plB. It keeps the dotsA break points on the chosen
        /// part, converts them to 2D, and stores them at pointFsAll[section.indexA][point.s]. When
        /// plA and plB do not cross, nothing is written, so that slot keeps whatever it held
        /// before.
        /// </summary>
        private void degisiklikYap(ref SectionIndexContext section, ref PointIndexContext point, ref IntersectionContext context)
        {

            context.intersectsR.Clear();

            // OnBothOperands counts only crossings that lie within both polylines as drawn;
            // neither is extended.
            context.plA.IntersectWith(context.plB,
                Autodesk.AutoCAD.DatabaseServices.Intersect.OnBothOperands,
                context.intersectsR,
                context.TGSM1,
                context.TGSM2);

            // Two or more crossings: the part of plA between the leftmost and rightmost crossing
            // by X is kept, whatever order the crossings were found in.
            if (context.intersectsR.Count > 1)
            {
                double distMinKeserlerX = double.MaxValue;
                Autodesk.AutoCAD.Geometry.Point3d basPoint = context.plA.StartPoint;


                // Any real X is below double.MaxValue, so the StartPoint default is always
                // replaced by the first crossing. The same holds for EndPoint and double.MinValue
                // in the next loop.
                for (int k = 0; k < context.intersectsR.Count; k++)
                {
                    if (context.intersectsR[k].X < distMinKeserlerX)
                    {
                        distMinKeserlerX = context.intersectsR[k].X;
                        basPoint = context.intersectsR[k];
                    }
                }

                double distMaxKeserlerX = double.MinValue;
                Autodesk.AutoCAD.Geometry.Point3d baseEnd = context.plA.EndPoint;
                for (int k = 0; k < context.intersectsR.Count; k++)
                {
                    if (context.intersectsR[k].X > distMaxKeserlerX)
                    {
                        distMaxKeserlerX = context.intersectsR[k].X;
                        baseEnd = context.intersectsR[k];
                    }
                }

                Autodesk.AutoCAD.Geometry.Point3d kesisin10X = baseEnd;


                // Example: crossings at X=5 and X=20 and dotsA at X=2, 8, 15 and 25 give excs with
                // X values 5, 8, 15, 20. Inner points keep their dotsA order and are not
                // re-sorted.
                Autodesk.AutoCAD.Geometry.Point3dCollection excs = new(); //controlled points kontrol edilmiş noktalar
                excs.Add(basPoint);
                for (int i = 0; i < context.dotsA.Count; i++)
                {
                    // Both comparisons are strict, so a break point with exactly the X of a
                    // crossing is left out and is not added twice.
                    if (context.dotsA[i].X > basPoint.X && context.dotsA[i].X < baseEnd.X) // kesilen pline'dan geçen kırık noktaları 3d polylineekle.
                    { excs.Add(context.dotsA[i]); }
                }
                excs.Add(baseEnd);

                // Z is dropped and X and Y are narrowed to float, so the stored profile is planar
                // and has float precision.
                PointF[] result = new PointF[excs.Count];
                for (int i = 0; i < excs.Count; i++)
                {
                    result[i] = new PointF((float)excs[i].X, (float)excs[i].Y);
                }

                result = ChckRemoveSames(result);
                pointFsAll[section.indexA][point.s] = result;
            }
            else
            {
                // One crossing: plA is split there, and the longer of its two parts along the
                // curve is kept.
                if (context.intersectsR.Count == 1)
                {
                    Autodesk.AutoCAD.Geometry.Point3d keserUnique = context.intersectsR[0];
                    Autodesk.AutoCAD.Geometry.Point3dCollection excs = new(); //controlled points kontrol edilmiş noktalar

                    // Distances are measured along plA from its start. Example: with Length 100
                    // and the crossing at 70, distBasToInter is 70 and distInterToEnd is 30, so
                    // the part from the start up to the crossing is kept.
                    double distBasToInter = Math.Abs(context.plA.GetDistAtPoint(keserUnique));
                    double distInterToEnd = Math.Abs(context.plA.Length - distBasToInter);

                    if (distBasToInter > distInterToEnd)
                    {
                        // Each dotsA point is passed to GetDistAtPoint, which is not wrapped in a
                        // try here, so any exception from it leaves this method and nothing is
                        // stored.
                        for (int i = 0; i < context.dotsA.Count; i++)
                        {
                            if (context.plA.GetDistAtPoint(context.dotsA[i]) < context.plA.GetDistAtPoint(keserUnique)) //kesilen pline'dan geçen kırık noktaları 3d polyline'a ekle.
                            { excs.Add(context.dotsA[i]); }
                        }
                        excs.Add(keserUnique);
                    }
                    else
                    {
                        // The crossing comes first here, so in both cases the points stay in order
                        // along plA from its start toward its end.
                        excs.Add(keserUnique);
                        for (int i = 0; i < context.dotsA.Count; i++)
                        {
                            if (context.plA.GetDistAtPoint(context.dotsA[i]) > context.plA.GetDistAtPoint(keserUnique)) //kesilen pline'dan geçen kırık noktaları 3d polyline'a ekle.
                            { excs.Add(context.dotsA[i]); }
                        }
                    }
                    PointF[] result = new PointF[excs.Count];
                    for (int i = 0; i < excs.Count; i++)
                    {
                        result[i] = new PointF((float)excs[i].X, (float)excs[i].Y);
                    }

                    result = ChckRemoveSames(result);
                    pointFsAll[section.indexA][point.s] = result;
                    // Only the single-crossing case also updates PanTempPointFsAll, and it is
                    // indexed by section alone.
                    PanTempPointFsAll[section.indexA] = result;
                }
                else
                {
                }
            }
        }

        /// <summary>
        /// Same steps as ekleControl: it appends the selected listBox1 item to Content1, listBox2
        /// and sourceIndex, then sets controls and namesAll by the new listBox2 count. The same
        /// non-null selection is required.
        /// </summary>
        private void ekleIkinci(ref ContentContext content)
        {
            content.Content1.Add(listBox1.SelectedItem.ToString());

            listBox2.Items.Add(listBox1.SelectedItem.ToString());

            sourceIndex.Add(listBox1.SelectedIndex);

            if (listBox2.Items.Count > 1)
            { listBox1.Enabled = false; }

            if (listBox2.Items.Count == 1)
            {
                panel1.Enabled = true;
                radioButton2.Enabled = false;
                radioButton3.Enabled = false;
                radioButton4.Enabled = false;
                panel2.Enabled = true;
                button3.Enabled = true;
                panel3.Enabled = true;
                button1.Enabled = true;
                panel5.Enabled = true;
                button2.Enabled = false;
                textBox24.Enabled = true;
                namesAll[0] = listBox2.Items[0].ToString(); ;
                namesAll[1] = null;
            }
            else if (listBox2.Items.Count == 2)
            {
                textBox24.Enabled = true;
                radioButton2.Enabled = true;
                radioButton3.Enabled = true;
                radioButton4.Enabled = true;
                panel5.Enabled = true;
                button2.Enabled = true;
                namesAll[0] = listBox2.Items[0].ToString();
                namesAll[1] = listBox2.Items[1].ToString();
            }
            else
            {
                panel1.Enabled = false;
                panel2.Enabled = false;
                panel3.Enabled = false;
                panel5.Enabled = false;
                namesAll[0] = null;
                namesAll[1] = null;
            }
        }

        /// <summary>
        /// Finds runs in statusList that contain status -1 and returns one (LEFT, RIGHT) offset
        /// pair per run. offsetList and slopeList must be at least as long as statusList. An empty
        /// list or a list with one item returns an empty result, since the last index is never a
        /// start.
        /// </summary>
        internal static List<(double LEFT, double RIGHT)> QuickEGOffsetCalculationsSections(
            List<int> statusList,
            List<double> offsetList,
            List<double> slopeList)
        {
            var result = new List<(double LEFT, double RIGHT)>();
            int i = 0;
            while (i < statusList.Count - 1)
            {
                int currentStatus = statusList[i];
                double slope = slopeList[i];
                // A run may start at status 2, -1 or -3, and only where the slope at that index is
                // a number; otherwise the scan moves one step on.
                bool canStart = (currentStatus == 2 || currentStatus == -1 || currentStatus == -3) && !double.IsNaN(slope);
                if (!canStart)
                {
                    i++;
                    continue;
                }
                int j = i;
                // A run is reported only if it contains -1, either at its start or among the
                // following entries.
                bool renkDegisti = currentStatus == -1;
                int end = j;
                // Example: statuses [2,-1,-1,2,0], numeric slopes and offsets [0,5,10,15,20]. From
                // i=0 the run grows to end=2, nextStatus is 2, so the result is the pair (0,15).
                // Then i=3 finds no -1 after it and adds nothing.
                while (end < statusList.Count - 1)
                {
                    bool nextIsColored = statusList[end + 1] == -1 && !double.IsNaN(slopeList[end]);
                    if (nextIsColored)
                    {
                        renkDegisti = true;
                        end++;
                    }
                    else
                    {
                        break;
                    }
                }
                if (renkDegisti)
                {
                    // end can reach the last index, when the run of -1 goes to the end of the
                    // list; then there is no next status, and 0 stands in so the right offset
                    // falls back to offsetList[end].
                    int nextStatus = (end + 1 < statusList.Count) ? statusList[end + 1] : 0;
                    double slopeAtEnd = slopeList[end];
                    double rightOffset;
                    // The right edge moves one step past the run only when the next entry is 2 or
                    // -3 and the slope at the run's end is a number.
                    if (!double.IsNaN(slopeAtEnd) && (nextStatus == 2 || nextStatus == -3))
                    {
                        rightOffset = offsetList[end + 1];
                    }
                    else
                    {
                        rightOffset = offsetList[end];
                    }
                    var leftOffset = offsetList[j];
                    result.Add((leftOffset, rightOffset));
                }
                // The scan resumes after the run, so the next run cannot overlap the one just
                // handled.
                i = end + 1;
            }
            return result;
        }
        /// <summary>
        /// Running tally for applying rules: success and error counts, plus error messages
        /// collected in Errors.
        /// </summary>
        private sealed class RuleApplySummaryV2
        {
            public int SuccessCount = 0;
            public int ErrorCount = 0;
            public readonly List<string> Errors = new List<string>();
        }
        private sealed class RuleTemplateItemV2
        {
            public string Name { get; set; }
            public string Sol { get; set; }
            public string Sag { get; set; }
            /// <summary>
            /// List controls that show objects through ToString will display only Name; Sol and Sag
            /// stay hidden.
            /// </summary>
            public override string ToString() => Name;
        }
        /// <summary>
        /// Per-section record with one position, a Column and Row, and parallel EG and ROAD
        /// collections. Every collection is initialised empty, so a new instance never holds null
        /// lists.
        /// </summary>
        public class DataSet
        {
            public double X { get; set; }

            public double Y { get; set; }

            public double Z { get; set; }

            public int Column { get; set; }

            public int Row { get; set; }

            /// <summary>
            /// Each outer list entry holds one inner list; the status, break and slope lists for
            /// the same side are meant to be read together entry by entry.
            /// </summary>
            public List<List<int>> statusVertexListEG { get; set; } = new List<List<int>>();

            public List<List<int>> statusVertexListROAD { get; set; } = new List<List<int>>();

            public List<List<Point3d>> breaksEG { get; set; } = new List<List<Point3d>>();

            public List<List<Point3d>> breaksROAD { get; set; } = new List<List<Point3d>>();

            public List<List<double>> slopesListEG { get; set; } = new List<List<double>>();

            public List<List<double>> slopesListROAD { get; set; } = new List<List<double>>();

            public List<Point3d> breaks3dEG { get; set; } = new List<Point3d>();

            public List<Point3d> breaks3dROAD { get; set; } = new List<Point3d>();

            public List<double> breakOffsetsEG { get; set; } = new List<double>();

            public List<double> breakOffsetsROAD { get; set; } = new List<double>();

            public List<List<double>> breakOffsetsListEG { get; set; } = new List<List<double>>();

            public List<List<double>> breakOffsetsListROAD { get; set; } = new List<List<double>>();

            //POLYGONLAR
            public List<List<ObjectId>> polyEG { get; set; } = new List<List<ObjectId>>();

            /// <summary>
            /// Entities are held by ObjectId, so reading them needs an open database transaction.
            /// </summary>
            public List<List<ObjectId>> polyROAD { get; set; } = new List<List<ObjectId>>();

            /// <summary>
            /// These are stored as doubles, not ints, although they are named as indexes.
            /// </summary>
            public List<double> indexOfBeginROAD { get; set; } = new List<double>();


            public List<double> indexOfEndROAD { get; set; } = new List<double>();

            /// <summary>
            /// These EG integer lists and the son ones below are plain containers; nothing shown
            /// here fills or reads them.
            /// </summary>
            public List<int> ilk2EG { get; set; } = new List<int>();

            public List<int> ilk3EG { get; set; } = new List<int>();

            public List<int> ilkE3EG { get; set; } = new List<int>();

            public List<int> ilkE1EG { get; set; } = new List<int>();

            public List<int> son2EG { get; set; } = new List<int>();

            public List<int> son3EG { get; set; } = new List<int>();

            public List<int> sonE3EG { get; set; } = new List<int>();

            public List<int> sonE1EG { get; set; } = new List<int>();

        }
    }
}
