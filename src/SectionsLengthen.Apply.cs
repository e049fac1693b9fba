/*
 * Extends the ends of one section line until they reach another, for each chosen section, and also
 * rescales the preview and picks a board colour. The Apply handler reads both lines from the
 * shared jagged array pointFsAll (line, then section, then points). It works out a slope for each
 * end from radio buttons and text boxes, and finds a new end point with AutoCAD Line and
 * Polyline3d intersections. It then writes the grown array back into pointFsAll and redraws the
 * active section. ChckRemoveSames runs after every append or prepend, and the zoom handler
 * rescales every array in PanTempPointFsAll about the origin before drawing it again.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace _valmeTia
{
    public partial class SectionsLengthen : Form
    {
        /// <summary>
        /// Apply handler. The first item of listBox2 is the line to extend and the second is the
        /// line to reach. Their positions in listBox1 select the outer index of pointFsAll.
        /// With fewer than two items in listBox2 nothing happens. In every selected section the
        /// right end is handled first, then the left end.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)//Applyclick
        {
            // Two chosen lines are needed: item 0 is the line that grows and item 1 the line it
            // grows toward; with one selection or none, nothing is changed or redrawn.
            if (listBox2.Items.Count < 2) return;
            // Positions in listBox1 serve as the first index into pointFsAll, so listBox1 and the
            // outer level of pointFsAll must list lines in the same order.
            int uzatan = listBox1.Items.IndexOf(listBox2.Items[0]);
            int uzanan = listBox1.Items.IndexOf(listBox2.Items[1]);
            // Each returned value is used as the second index into pointFsAll, one section per
            // value.
            List<int> secIndexes = GetOperationSectionIndicesV2(true);
            if (secIndexes.Count == 0)//0 dan küçük olmayacak zaten. orada bitti
            {
                return;
            }
            // Each section is handled on its own: it reads and writes only pointFsAll[uzatan][i]
            // and pointFsAll[uzanan][i], so one section's result does not feed the next.
            foreach (int i in secIndexes)
            {
                // A section is skipped when the first point of either line has a NaN X; only that
                // first point is tested.
                if (!float.IsNaN(pointFsAll[uzatan][i][0].X) && !float.IsNaN(pointFsAll[uzanan][i][0].X))
                {
                    // These are references to the stored arrays; the later Array.Resize calls swap
                    // pointF_uzatan for a new array, which is why each result is stored back into
                    // pointFsAll.
                    PointF[] pointF_uzatan = pointFsAll[uzatan][i];
                    PointF[] pointF_uzanan = pointFsAll[uzanan][i];
                    // Points are lifted to Point3d with Z = 0 so AutoCAD curves and lines can be
                    // built from them.
                    Point3dCollection pnt3dColluzatan = new Point3dCollection();
                    Point3dCollection pnt3dCollLast = new Point3dCollection();
                    for (int j = 0; j < pointF_uzatan.Length; j++)
                    {
                        pnt3dColluzatan.Add(new Point3d(pointF_uzatan[j].X, pointF_uzatan[j].Y, 0));
                    }
                    for (int j = 0; j < pointF_uzanan.Length; j++)
                    {
                        pnt3dCollLast.Add(new Point3d(pointF_uzanan[j].X, pointF_uzanan[j].Y, 0));
                    }
                    // Stays null when a line has fewer than two points; a null target polyline
                    // turns off the whole right-end step and the left limit test below.
                    Polyline3d kullanilacakPolifTimesuAtlyanTimes = null;
                    Polyline3d kullanilacakPolifTimesuAlnan = null;


                    // Default end segments are unit lines from the origin pointing left and right,
                    // kept when a line has fewer than two points, so their slope reads as zero.
                    Line lineLeftuzatan = new Line(new Point3d(0, 0, 0), new Point3d(-1, 0, 0));
                    Line linerightuzatan = new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0));
                    Line lineLeftuzanan = new Line(new Point3d(0, 0, 0), new Point3d(-1.00, 0, 0));
                    Line linerightuzanan = new Line(new Point3d(0, 0, 0), new Point3d(1.00, 0, 0));
                    // Left segments run from the second point to the first and right segments from
                    // the second-to-last point to the last, so both point outward: with
                    // (0,0),(2,1),(4,1) the left one is (2,1)→(0,0) and the right one (2,1)→(4,1).
                    if (pnt3dColluzatan.Count > 1)
                    {
                        kullanilacakPolifTimesuAtlyanTimes = new Polyline3d(Poly3dType.SimplePoly, pnt3dColluzatan, false);
                        lineLeftuzatan = new Line(new Point3d(pnt3dColluzatan[1].X, pnt3dColluzatan[1].Y, 0), new Point3d(pnt3dColluzatan[0].X, pnt3dColluzatan[0].Y, 0));
                        linerightuzatan = new Line(new Point3d(pnt3dColluzatan[pnt3dColluzatan.Count - 2].X, pnt3dColluzatan[pnt3dColluzatan.Count - 2].Y, 0), new Point3d(pnt3dColluzatan[pnt3dColluzatan.Count - 1].X, pnt3dColluzatan[pnt3dColluzatan.Count - 1].Y, 0));
                    }
                    if (pnt3dCollLast.Count > 1)
                    {
                        kullanilacakPolifTimesuAlnan = new Polyline3d(Poly3dType.SimplePoly, pnt3dCollLast, false);
                        lineLeftuzanan = new Line(new Point3d(pnt3dCollLast[1].X, pnt3dCollLast[1].Y, 0), new Point3d(pnt3dCollLast[0].X, pnt3dCollLast[0].Y, 0));
                        linerightuzanan = new Line(new Point3d(pnt3dCollLast[pnt3dCollLast.Count - 2].X, pnt3dCollLast[pnt3dCollLast.Count - 2].Y, 0), new Point3d(pnt3dCollLast[pnt3dCollLast.Count - 1].X, pnt3dCollLast[pnt3dCollLast.Count - 1].Y, 0));
                    }


                    // Default slope values. The dever pair drives right ends and the devcay pair
                    // left ends. Each is subtracted from Y one unit outward, so these defaults
                    // give a rise of 1 per unit to the right and of 0.5 per unit to the left.
                    double deverleftuzatan = -1;
                    double deverrightuzatan = 1;
                    double devcayleftuzatan = -0.5;
                    double devcayrightuzatan = 1;
                    double deverleftuzanan = -1;
                    double deverrightuzanan = 1;
                    double devcayleftuzanan = -0.5;
                    double devcayrightuzanan = 1;


                    // Right-end slope of the growing line: typed in, taken from its own last
                    // segment, or taken from deverCheck; if no option is checked the default
                    // stays.
                    if (radioButton3.Checked == true)
                    {
                        deverleftuzatan = Convert.ToDouble(textBox23.Text);
                        deverrightuzatan = Convert.ToDouble(textBox24.Text);
                    }
                    else if (radioButton2.Checked == true)//son segmentten al
                    {



                        // Slope dy/dx of the last segment. A vertical segment gets ±1000000 by the
                        // sign of dy, with zero dy counted as negative. It is stored negated
                        // because the guide point subtracts it from Y: segment (0,0)→(2,1) gives
                        // 0.5, stored as −0.5, and a guide point (3,1.5) on the segment's own
                        // line.
                        double lastuzatanYdifference = linerightuzatan.EndPoint.Y - linerightuzatan.StartPoint.Y;
                        double lastuzatanXdifference = linerightuzatan.EndPoint.X - linerightuzatan.StartPoint.X;
                        double lastuzatancoefficient = 1000000;
                        if (lastuzatanXdifference != 0)
                        {
                            lastuzatancoefficient = lastuzatanYdifference / lastuzatanXdifference;
                        }
                        else
                        {
                            if (lastuzatanYdifference > 0)
                            {
                                lastuzatancoefficient = 1000000;
                            }
                            else
                            {
                                lastuzatancoefficient = -1000000;
                            }
                        }
                        deverleftuzatan = -lastuzatancoefficient;
                        deverrightuzatan = -lastuzatancoefficient;
                    }
                    else if (radioButton1.Checked == true)
                    {
                        // deverCheck returns a pair; its second item feeds right ends and its
                        // first item left ends, for both lines.
                        var degerlers = deverCheck();
                        deverleftuzatan = degerlers.Item2;
                        deverrightuzatan = degerlers.Item2;
                    }
                    // Left-end slope of the growing line, chosen the same three ways: textBox20
                    // and textBox21, its first segment, or deverCheck.
                    if (radioButton24.Checked == true)
                    {
                        devcayleftuzatan = Convert.ToDouble(textBox20.Text);
                        devcayrightuzatan = Convert.ToDouble(textBox21.Text);
                    }
                    else if (radioButton25.Checked == true)
                    {



                        // Slope of the first segment, read from the second point toward the first.
                        // It is stored as is, not negated, because the left guide point steps one
                        // unit in −X: points (0,0),(2,1) give 0.5 and a guide point (−1,−0.5),
                        // which continues the segment outward.
                        double firstuzatanYdifference = lineLeftuzatan.EndPoint.Y - lineLeftuzatan.StartPoint.Y;
                        double firstuzatanXdifference = lineLeftuzatan.EndPoint.X - lineLeftuzatan.StartPoint.X;
                        double firstuzatancoefficient = 1000000;
                        if (firstuzatanXdifference != 0)
                        {
                            firstuzatancoefficient = firstuzatanYdifference / firstuzatanXdifference;
                        }
                        else
                        {
                            if (firstuzatanYdifference > 0)
                            {
                                firstuzatancoefficient = 1000000;
                            }
                            else
                            {
                                firstuzatancoefficient = -1000000;
                            }
                        }
                        devcayleftuzatan = firstuzatancoefficient;
                        devcayrightuzatan = firstuzatancoefficient;
                    }
                    else if (radioButton22.Checked == true)
                    {
                        var degerlers = deverCheck();
                        devcayleftuzatan = degerlers.Item1;
                        devcayrightuzatan = degerlers.Item1;
                    }

                    // Same three choices for the target line's right end: textBox29 and textBox30,
                    // its last segment, or deverCheck.
                    if (radioButton10.Checked == true)
                    {
                        deverleftuzanan = Convert.ToDouble(textBox29.Text);
                        deverrightuzanan = Convert.ToDouble(textBox30.Text);
                    }
                    else if (radioButton9.Checked == true)//son segmentten al
                    {
                        // Here the value is −dy/|dx| of the target's last segment; for a segment
                        // running rightward this equals the negated dy/dx stored for the growing
                        // line.
                        deverleftuzanan = -1 * (linerightuzanan.EndPoint.Y - linerightuzanan.StartPoint.Y) / (System.Math.Abs(linerightuzanan.EndPoint.X - linerightuzanan.StartPoint.X));
                        deverrightuzanan = -1 * (linerightuzanan.EndPoint.Y - linerightuzanan.StartPoint.Y) / (System.Math.Abs(linerightuzanan.EndPoint.X - linerightuzanan.StartPoint.X));
                    }
                    else if (radioButton8.Checked == true)
                    {
                        var degerlers = deverCheck();
                        deverleftuzanan = degerlers.Item2;
                        deverrightuzanan = degerlers.Item2;
                    }

                    // Target's left-end slope: typed in textBox26 and textBox27, from its first
                    // segment, or deverCheck's first item.
                    if (radioButton16.Checked == true)
                    {
                        devcayleftuzanan = Convert.ToDouble(textBox26.Text);
                        devcayrightuzanan = Convert.ToDouble(textBox27.Text);
                    }
                    else if (radioButton15.Checked == true)
                    {
                        // −dy/|dx| of the first segment read from the second point toward the
                        // first. For points ordered by rising X this equals the plain slope, as at
                        // the growing line's left end: (0,0),(2,1) gives −(−1)/2 = 0.5.
                        devcayleftuzanan = -1 * (lineLeftuzanan.EndPoint.Y - lineLeftuzanan.StartPoint.Y) / (System.Math.Abs(lineLeftuzanan.EndPoint.X - lineLeftuzanan.StartPoint.X));
                        devcayrightuzanan = -1 * (lineLeftuzanan.EndPoint.Y - lineLeftuzanan.StartPoint.Y) / (System.Math.Abs(lineLeftuzanan.EndPoint.X - lineLeftuzanan.StartPoint.X));
                    }
                    else if (radioButton14.Checked == true)
                    {
                        var degerlers = deverCheck();
                        devcayleftuzanan = degerlers.Item1;
                        devcayrightuzanan = degerlers.Item1;
                    }


                    // End points of both lines in this section; with a single point, the left and
                    // right ends are the same point.
                    Point3d pointRight_uzatan = new Point3d(pointF_uzatan[pointF_uzatan.Length - 1].X, pointF_uzatan[pointF_uzatan.Length - 1].Y, 0);
                    Point3d pointRight_uzanan = new Point3d(pointF_uzanan[pointF_uzanan.Length - 1].X, pointF_uzanan[pointF_uzanan.Length - 1].Y, 0);
                    Point3d pointLeft_uzatan = new Point3d(pointF_uzatan[0].X, pointF_uzatan[0].Y, 0);
                    Point3d pointLeft_uzanan = new Point3d(pointF_uzanan[0].X, pointF_uzanan[0].Y, 0);

                    // Guide points one unit outward from each end on the chosen slope. Only the
                    // first point of each pair goes into the guide lines below, so right ends
                    // follow deverleftuzatan and deverleftuzanan, and left ends follow
                    // devcayleftuzatan and devcayleftuzanan.
                    Point3d deverPointRight_uzatan = new Point3d(pointRight_uzatan.X + 1, pointRight_uzatan.Y - deverleftuzatan, 0);
                    Point3d deverPointRight_uzatan2 = new Point3d(pointRight_uzatan.X + 1, pointRight_uzatan.Y - deverrightuzatan, 0);

                    Point3d deverPointleft_uzatan = new Point3d(pointLeft_uzatan.X - 1, pointLeft_uzatan.Y - devcayleftuzatan, 0);
                    Point3d deverPointleft_uzatan2 = new Point3d(pointLeft_uzatan.X - 1, pointLeft_uzatan.Y - devcayrightuzatan, 0);

                    Point3d deverPointRight_uzanan = new Point3d(pointRight_uzanan.X + 1, pointRight_uzanan.Y - deverleftuzanan, 0);
                    Point3d deverPointRight_uzanan2 = new Point3d(pointRight_uzanan.X + 1, pointRight_uzanan.Y - deverrightuzanan, 0);

                    Point3d deverPointleft_uzanan = new Point3d(pointLeft_uzanan.X - 1, pointLeft_uzanan.Y - devcayleftuzanan, 0);
                    Point3d deverPointleft_uzanan2 = new Point3d(pointLeft_uzanan.X - 1, pointLeft_uzanan.Y - devcayrightuzanan, 0);


                    //çizgileri 
                    Line lineRight_uzatan = new Line(pointRight_uzatan, deverPointRight_uzatan);
                    // Guide lines from each end to its guide point; the intersection calls below
                    // extend them past that one unit where the mode allows.
                    Line lineRight_uzanan = new Line(pointRight_uzanan, deverPointRight_uzanan);
                    Line lineleft_uzatan = new Line(pointLeft_uzatan, deverPointleft_uzatan);
                    Line lineleft_uzanan = new Line(pointLeft_uzanan, deverPointleft_uzanan);

                    //kontroller çizgiler
                    IntPtr res1 = IntPtr.Zero, res2 = IntPtr.Zero, res3 = IntPtr.Zero, res4 = IntPtr.Zero, res5 = IntPtr.Zero, res6 = IntPtr.Zero;
                    // Each end reuses one collection for all its intersections; IntersectWith adds
                    // to what is already there, so every new query is preceded by Clear.
                    Point3dCollection pnt3dCollRightIntersect = new Point3dCollection();
                    Point3dCollection pnt3dCollleftIntersect = new Point3dCollection();
                    //intersect
                    Point3d kesimRight_lineRight = pointRight_uzatan;
                    Point3d kesimleft_lineleft = pointLeft_uzatan;

                    Point3d pointRight_uzanantemp = pointRight_uzanan;
                    Point3d pointleft_uzanantemp = pointLeft_uzanan;
                    // Tolerance, in drawing units, for deciding that an end already lies on the
                    // target line.
                    double acceptable = 0.00001;


                    // Vertical unit lines down from each end of the growing line; extended, they
                    // meet the target polyline straight above or below that end.
                    Line lineLimitImiz = new Line(kesimRight_lineRight, new Point3d(kesimRight_lineRight.X, kesimRight_lineRight.Y - 1, 0));
                    Line lineLimitleft = new Line(kesimleft_lineleft, new Point3d(kesimleft_lineleft.X, kesimleft_lineleft.Y - 1, 0));

                    // The right-end step, with its width and reach options, runs only when the
                    // target polyline exists, that is when the target has at least two points.
                    if (lineLimitImiz != null && kullanilacakPolifTimesuAlnan != null)
                    {
                        // The first hit within acceptable of the end means the growing line's
                        // right end already sits on the target.
                        lineLimitImiz.IntersectWith(kullanilacakPolifTimesuAlnan, Intersect.ExtendThis, pnt3dCollRightIntersect, res5, res6);

                        // Extend-to-target mode: the end grows only when the vertical misses the
                        // target or its first hit is farther than acceptable from the end.
                        if (radioButton4.Checked == true)
                        {
                            if (pnt3dCollRightIntersect.Count == 0 || kesimRight_lineRight.DistanceTo(pnt3dCollRightIntersect[0]) > acceptable)
                            {
                                // Cleared so the guide-line hits are not mixed with the vertical's
                                // hits.
                                pnt3dCollRightIntersect.Clear();

                                // First attempt: the right guide line, extended beyond its start,
                                // against the whole target polyline.
                                lineRight_uzatan.IntersectWith(kullanilacakPolifTimesuAlnan, Intersect.ExtendThis, pnt3dCollRightIntersect, res1, res2);


                                // WriteOrNot records whether the polyline gave a point right of
                                // the end; only then are the guide-line fallbacks skipped.
                                bool WriteOrNot = false;
                                if (pnt3dCollRightIntersect.Count > 0)
                                {
                                    double sonfark = double.MaxValue;
                                    int enSecili = 0;
                                    // Among hits right of the end, keeps the one closest in X: end
                                    // X 10 with hits at X 8, 15 and 12 selects 12. If none lies
                                    // right of the end, enSecili stays 0 and the check below
                                    // rejects that entry.
                                    for (int inttemp = 0; inttemp < pnt3dCollRightIntersect.Count; inttemp++)
                                    {
                                        if (System.Math.Abs(pnt3dCollRightIntersect[inttemp].X - kesimRight_lineRight.X) < sonfark)
                                        {
                                            if (pnt3dCollRightIntersect[inttemp].X > kesimRight_lineRight.X)
                                            {
                                                sonfark = System.Math.Abs(pnt3dCollRightIntersect[inttemp].X - kesimRight_lineRight.X);
                                                enSecili = inttemp;
                                            }
                                        }
                                    }
                                    if (pnt3dCollRightIntersect[enSecili].X > kesimRight_lineRight.X)
                                    {
                                        kesimRight_lineRight = pnt3dCollRightIntersect[enSecili];
                                        WriteOrNot = true;
                                    }
                                }


                                // Fallback when the target polyline gave nothing to the right: the
                                // growing line's right guide is crossed with the target's right
                                // guide, first inside both lines, then extending only the growing
                                // guide, then extending both.
                                if (WriteOrNot == false)
                                {
                                    pnt3dCollRightIntersect.Clear();
                                    // OnBothOperands reports a crossing only if it lies inside
                                    // both unit-length guide lines.
                                    lineRight_uzatan.IntersectWith(lineRight_uzanan, Intersect.OnBothOperands, pnt3dCollRightIntersect, res1, res2);
                                    if (pnt3dCollRightIntersect.Count > 0)
                                    {
                                        double sonfark = double.MaxValue;
                                        int enSecili = 0;
                                        for (int inttemp = 0; inttemp < pnt3dCollRightIntersect.Count; inttemp++)
                                        {
                                            if (System.Math.Abs(pnt3dCollRightIntersect[inttemp].X - kesimRight_lineRight.X) < sonfark)
                                            {
                                                if (pnt3dCollRightIntersect[inttemp].X > kesimRight_lineRight.X)
                                                {
                                                    sonfark = pnt3dCollRightIntersect[inttemp].X;
                                                    enSecili = inttemp;
                                                }
                                            }
                                        }
                                        // The selected hit is used only if it lies right of the
                                        // current end.
                                        if (pnt3dCollRightIntersect[enSecili].X > kesimRight_lineRight.X)
                                        {
                                            kesimRight_lineRight = pnt3dCollRightIntersect[enSecili];
                                        }
                                    }
                                    else
                                    {
                                        pnt3dCollRightIntersect.Clear();
                                        // ExtendThis lets the growing guide run past its unit
                                        // length while the target guide keeps its length.
                                        lineRight_uzatan.IntersectWith(lineRight_uzanan, Intersect.ExtendThis, pnt3dCollRightIntersect, res1, res2);
                                        if (pnt3dCollRightIntersect.Count > 0)
                                        {
                                            double sonfark = double.MaxValue;
                                            int enSecili = 0;
                                            for (int inttemp = 0; inttemp < pnt3dCollRightIntersect.Count; inttemp++)
                                            {
                                                if (System.Math.Abs(pnt3dCollRightIntersect[inttemp].X - kesimRight_lineRight.X) < sonfark)
                                                {
                                                    if (pnt3dCollRightIntersect[inttemp].X > kesimRight_lineRight.X)
                                                    {
                                                        sonfark = pnt3dCollRightIntersect[inttemp].X;
                                                        enSecili = inttemp;
                                                    }
                                                }
                                            }
                                            // Here the first hit in the collection is the one
                                            // compared and taken.
                                            if (pnt3dCollRightIntersect[0].X > kesimRight_lineRight.X)
                                            {
                                                kesimRight_lineRight = pnt3dCollRightIntersect[0];
                                            }
                                        }
                                        else
                                        {
                                            pnt3dCollRightIntersect.Clear();
                                            // ExtendBoth treats both guides as infinite lines, so
                                            // two different slopes cross somewhere.
                                            lineRight_uzatan.IntersectWith(lineRight_uzanan, Intersect.ExtendBoth, pnt3dCollRightIntersect, res1, res2);
                                            if (pnt3dCollRightIntersect.Count > 0)
                                            {
                                                double sonfark = double.MaxValue;
                                                int enSecili = 0;
                                                for (int inttemp = 0; inttemp < pnt3dCollRightIntersect.Count; inttemp++)
                                                {
                                                    if (System.Math.Abs(pnt3dCollRightIntersect[inttemp].X - kesimRight_lineRight.X) < sonfark)
                                                    {
                                                        if (pnt3dCollRightIntersect[inttemp].X > kesimRight_lineRight.X)
                                                        {
                                                            sonfark = pnt3dCollRightIntersect[inttemp].X;
                                                            enSecili = inttemp;
                                                        }
                                                    }
                                                }
                                                // The first hit is accepted only if it lies right of
                                                // the growing end and at or right of the target's
                                                // right end, the start of lineRight_uzanan.
                                                if (pnt3dCollRightIntersect[0].X > kesimRight_lineRight.X && pnt3dCollRightIntersect[0].X >= lineRight_uzanan.StartPoint.X)
                                                {
                                                    kesimRight_lineRight = pnt3dCollRightIntersect[0];
                                                }
                                            }
                                        }
                                    }
                                }


                                // The new end is appended even when kesimRight_lineRight never
                                // moved, which repeats the last point. ChckRemoveSames removes
                                // repeats only when both ends repeat, which a later unchanged left
                                // prepend can bring about.
                                Array.Resize(ref pointF_uzatan, pointF_uzatan.Length + 1);
                                pointF_uzatan[pointF_uzatan.Length - 1] = new PointF((float)kesimRight_lineRight.X, (float)kesimRight_lineRight.Y);
                                pointF_uzatan = ChckRemoveSames(pointF_uzatan);
                                // Stored back because Array.Resize produced a new array.
                                pointFsAll[uzatan][i] = pointF_uzatan;
                            }

                        }
                        else if (radioButton6.Checked == true)//uzatılacak çizgi seçili ise
                        {
                            // Fixed-width mode: the end grows by textBox25 units in X along the
                            // right slope; unlike the left end, the value keeps its sign.
                            var tempText25 = Convert.ToDouble(textBox25.Text);
                            var tempxcoord = tempText25;
                            var tempycoord = deverleftuzatan * tempxcoord;

                            Point3d tempPoint3d_and_theLinedot = new Point3d(pnt3dColluzatan[pnt3dColluzatan.Count - 1].X + tempxcoord, System.Math.Round(pnt3dColluzatan[pnt3dColluzatan.Count - 1].Y - tempycoord, 7), 0);

                            // Vertical guide, 50 units tall, at the target X, shown in magenta
                            // through DrawSampleContent.
                            Line tempLineToCrossthetheDomain34 = new Line(new Point3d(pointRight_uzatan.X + tempText25, pointRight_uzatan.Y, 0), new Point3d(pointRight_uzatan.X + tempText25, pointRight_uzatan.Y + 50, 0));
                            // DrawSampleContent takes PointF arrays, so the guide is copied into a
                            // two-point array.
                            PointF[] tempumncpft = new PointF[2];
                            tempumncpft[0] = new PointF((float)tempLineToCrossthetheDomain34.StartPoint.X, (float)tempLineToCrossthetheDomain34.StartPoint.Y);
                            tempumncpft[1] = new PointF((float)tempLineToCrossthetheDomain34.EndPoint.X, (float)tempLineToCrossthetheDomain34.EndPoint.Y);
                            if (tempumncpft[0].X != float.NaN)
                            {
                                DrawSampleContent(tempumncpft, Color.Magenta);
                            }



                            // The slope line runs one unit out, so a width of zero still meets the
                            // guide, at the end itself.
                            Line lineOfTheLeftSide37 = new Line(pointRight_uzatan, deverPointRight_uzatan);
                            pnt3dCollRightIntersect.Clear();
                            // Both lines are extended, so the crossing is found even when it lies
                            // outside both: end (10,5), stored value −0.5 and width 4 give a slope
                            // line through (11,5.5) that meets x = 14 at (14,7).
                            lineOfTheLeftSide37.IntersectWith(tempLineToCrossthetheDomain34, Intersect.ExtendArgument | Intersect.ExtendThis, pnt3dCollRightIntersect, res1, res2);
                            kesimRight_lineRight = pnt3dCollRightIntersect[0];


                            Array.Resize(ref pointF_uzatan, pointF_uzatan.Length + 1);
                            // Coordinates are rounded to 7 decimals before the cast to float.
                            pointF_uzatan[pointF_uzatan.Length - 1] = new PointF((float)System.Math.Round(kesimRight_lineRight.X, 7), (float)System.Math.Round(kesimRight_lineRight.Y, 7));
                            pointF_uzatan = ChckRemoveSames(pointF_uzatan);
                            pointFsAll[uzatan][i] = pointF_uzatan;

                            // For the first section, the grown array and the target's array are
                            // also added to testF.
                            if (i == 0)
                            {
                                testF.Add(pointF_uzatan);
                                testF.Add(pointF_uzanan);
                            }
                        }
                        else if (radioButton7.Checked == true)
                        {
                            // Reach mode: the end grows only when the target's right end lies
                            // further right, by extending the growing line's own last segment to
                            // that X.
                            double fark = pointRight_uzanan.X - pointRight_uzatan.X;
                            if (fark > 0)
                            {
                                pnt3dCollRightIntersect.Clear();

                                Line line = new Line(new Point3d(pointRight_uzatan.X + fark, pointRight_uzatan.Y, 0), new Point3d(pointRight_uzatan.X + fark, pointRight_uzatan.Y + 1, 0));
                                // line2 is the growing line's last segment read from the
                                // collection, so this mode needs at least two points.
                                Line line2 = new Line(new Point3d(pnt3dColluzatan[pnt3dColluzatan.Count - 2].X, pnt3dColluzatan[pnt3dColluzatan.Count - 2].Y, 0), new Point3d(pnt3dColluzatan[pnt3dColluzatan.Count - 1].X, pnt3dColluzatan[pnt3dColluzatan.Count - 1].Y, 0));

                                // The crossing continues the last segment: segment (8,4)→(10,5)
                                // and target end X 14 give fark 4 and the point (14,7).
                                line2.IntersectWith(line, Intersect.ExtendArgument | Intersect.ExtendThis, pnt3dCollRightIntersect, res1, res2);
                                kesimRight_lineRight = pnt3dCollRightIntersect[0];

                                Array.Resize(ref pointF_uzatan, pointF_uzatan.Length + 1);
                                pointF_uzatan[pointF_uzatan.Length - 1] = new PointF((float)kesimRight_lineRight.X, (float)kesimRight_lineRight.Y);
                                pointF_uzatan = ChckRemoveSames(pointF_uzatan);
                                pointFsAll[uzatan][i] = pointF_uzatan;
                            }


                        }


                    }




                    // Left limit test: hits of the vertical through the growing line's left end
                    // with the target, gathered only when the target polyline exists. Unlike the
                    // right end, the left-end options below do not sit inside this check.
                    if (lineLimitleft != null && kullanilacakPolifTimesuAlnan != null)
                    {

                        lineLimitleft.IntersectWith(kullanilacakPolifTimesuAlnan, Intersect.ExtendThis, pnt3dCollleftIntersect, res5, res6);

                    }


                    // Extend-to-target mode for the left end, mirroring the right end with X
                    // comparisons reversed: it grows when the vertical misses the target or its
                    // first hit is farther than acceptable.
                    if (radioButton20.Checked == true)
                    {
                        if (pnt3dCollleftIntersect.Count == 0 || kesimleft_lineleft.DistanceTo(pnt3dCollleftIntersect[0]) > acceptable)
                        {
                            pnt3dCollleftIntersect.Clear();

                            // First attempt: the left guide line, extended beyond its start,
                            // against the target polyline.
                            lineleft_uzatan.IntersectWith(kullanilacakPolifTimesuAlnan, Intersect.ExtendThis, pnt3dCollleftIntersect, res3, res4);


                            bool WriteOrNot = false;
                            if (pnt3dCollleftIntersect.Count > 0)
                            {
                                double sonfark = double.MaxValue;
                                int enSecili = 0;
                                // Keeps the hit left of the end that is closest in X: end X 0 with
                                // hits at X 3, −5 and −2 selects −2.
                                for (int inttemp = 0; inttemp < pnt3dCollleftIntersect.Count; inttemp++)
                                {
                                    if (System.Math.Abs(pnt3dCollleftIntersect[inttemp].X - kesimleft_lineleft.X) < sonfark)
                                    {
                                        if (pnt3dCollleftIntersect[inttemp].X < kesimleft_lineleft.X)
                                        {
                                            sonfark = System.Math.Abs(pnt3dCollleftIntersect[inttemp].X - kesimleft_lineleft.X);
                                            enSecili = inttemp;
                                        }
                                    }
                                }
                                if (pnt3dCollleftIntersect[enSecili].X < kesimleft_lineleft.X)
                                {
                                    kesimleft_lineleft = pnt3dCollleftIntersect[enSecili];
                                    WriteOrNot = true;
                                }
                            }


                            // The same three fallbacks as at the right end, using the left guide
                            // lines of both lines.
                            if (WriteOrNot == false)
                            {

                                pnt3dCollleftIntersect.Clear();
                                lineleft_uzatan.IntersectWith(lineleft_uzanan, Intersect.OnBothOperands, pnt3dCollleftIntersect, res3, res4);
                                if (pnt3dCollleftIntersect.Count > 0)
                                {
                                    double sonfark = double.MaxValue;
                                    int enSecili = 0;
                                    for (int inttemp = 0; inttemp < pnt3dCollleftIntersect.Count; inttemp++)
                                    {
                                        if (System.Math.Abs(pnt3dCollleftIntersect[inttemp].X - kesimleft_lineleft.X) < sonfark)
                                        {
                                            if (pnt3dCollleftIntersect[inttemp].X < kesimleft_lineleft.X)
                                            {
                                                sonfark = pnt3dCollleftIntersect[inttemp].X;
                                                enSecili = inttemp;
                                            }
                                        }
                                    }
                                    if (pnt3dCollleftIntersect[enSecili].X < kesimleft_lineleft.X)
                                    {
                                        kesimleft_lineleft = pnt3dCollleftIntersect[enSecili];
                                    }
                                }
                                else
                                {
                                    pnt3dCollleftIntersect.Clear();
                                    lineleft_uzatan.IntersectWith(lineleft_uzanan, Intersect.ExtendThis, pnt3dCollleftIntersect, res3, res4);
                                    if (pnt3dCollleftIntersect.Count > 0)
                                    {
                                        double sonfark = double.MaxValue;
                                        int enSecili = 0;
                                        for (int inttemp = 0; inttemp < pnt3dCollleftIntersect.Count; inttemp++)
                                        {
                                            if (System.Math.Abs(pnt3dCollleftIntersect[inttemp].X - kesimleft_lineleft.X) < sonfark)
                                            {
                                                if (pnt3dCollleftIntersect[inttemp].X < kesimleft_lineleft.X)
                                                {
                                                    sonfark = pnt3dCollleftIntersect[inttemp].X;
                                                    enSecili = inttemp;
                                                }
                                            }
                                        }
                                        // Here the entry chosen by the loop is the one checked and
                                        // taken.
                                        if (pnt3dCollleftIntersect[enSecili].X < kesimleft_lineleft.X)
                                        {
                                            kesimleft_lineleft = pnt3dCollleftIntersect[enSecili];
                                        }
                                    }
                                    else
                                    {
                                        pnt3dCollleftIntersect.Clear();
                                        lineleft_uzatan.IntersectWith(lineleft_uzanan, Intersect.ExtendBoth, pnt3dCollleftIntersect, res3, res4);
                                        if (pnt3dCollleftIntersect.Count > 0)
                                        {
                                            double sonfark = double.MaxValue;
                                            int enSecili = 0;
                                            for (int inttemp = 0; inttemp < pnt3dCollleftIntersect.Count; inttemp++)
                                            {
                                                if (System.Math.Abs(pnt3dCollleftIntersect[inttemp].X - kesimleft_lineleft.X) < sonfark)
                                                {
                                                    if (pnt3dCollleftIntersect[inttemp].X < kesimleft_lineleft.X)
                                                    {
                                                        sonfark = pnt3dCollleftIntersect[inttemp].X;
                                                        enSecili = inttemp;
                                                    }
                                                }
                                            }
                                            // The crossing must lie left of the growing end and at
                                            // or left of the target's left end, the start of
                                            // lineleft_uzanan.
                                            if (pnt3dCollleftIntersect[enSecili].X < kesimleft_lineleft.X && pnt3dCollleftIntersect[enSecili].X <= lineleft_uzanan.StartPoint.X)
                                            {
                                                kesimleft_lineleft = pnt3dCollleftIntersect[enSecili];
                                            }
                                        }
                                    }
                                }

                            }



                            // Prepend: Resize adds a slot at the end, Array.Copy shifts every
                            // point one place right (an overlapping copy within one array acts as
                            // if made through a temporary array), then slot 0 gets the new end;
                            // [B,C] becomes [B,B,C], then [A,B,C].
                            Array.Resize(ref pointF_uzatan, pointF_uzatan.Length + 1);
                            Array.Copy(pointF_uzatan, 0, pointF_uzatan, 1, pointF_uzatan.Length - 1);
                            pointF_uzatan[0] = new PointF((float)kesimleft_lineleft.X, (float)kesimleft_lineleft.Y);
                            // If the right end was repeated earlier in this section and the left
                            // end did not move either, the array is now like [A,A,B,C,C], and this
                            // call trims it back to [A,B,C].
                            pointF_uzatan = ChckRemoveSames(pointF_uzatan);
                            pointFsAll[uzatan][i] = pointF_uzatan;
                        }

                    }
                    else if (radioButton21.Checked == true)//uzatılacak çizgi seçili ise
                    {
                        //açıyla
                        var tempText25 = System.Math.Abs(Convert.ToDouble(textBox22.Text));
                        // Fixed-width mode for the left end: the width from textBox22 is made
                        // positive, so the new end is never placed to the right of the old one.
                        var tempxcoord = tempText25;
                        var tempycoord = devcayleftuzatan * tempxcoord;

                        Point3d tempPoint3d_and_theLinedot = new Point3d(pointLeft_uzatan.X - tempxcoord, System.Math.Round(pointLeft_uzatan.Y - tempycoord, 7), 0);

                        // Vertical guide, 50 units tall, at the new X, shown in yellow.
                        Line tempLineToCrossthetheDomain34 = new Line(new Point3d(pointLeft_uzatan.X - tempText25, pointLeft_uzatan.Y, 0), new Point3d(pointLeft_uzatan.X - tempText25, pointLeft_uzatan.Y + 50, 0));
                        PointF[] tempumncpft = new PointF[2];
                        tempumncpft[0] = new PointF((float)tempLineToCrossthetheDomain34.StartPoint.X, (float)tempLineToCrossthetheDomain34.StartPoint.Y);
                        tempumncpft[1] = new PointF((float)tempLineToCrossthetheDomain34.EndPoint.X, (float)tempLineToCrossthetheDomain34.EndPoint.Y);
                        if (tempumncpft[0].X != float.NaN)
                        {
                            DrawSampleContent(tempumncpft, Color.Yellow);
                        }

                        Line lineOfTheLeftSide37 = new Line(pointLeft_uzatan, deverPointleft_uzatan);

                        pnt3dCollleftIntersect.Clear();

                        // Both lines are extended: left end (0,0), stored slope 0.5 and width 2
                        // give a slope line through (−1,−0.5) that meets x = −2 at (−2,−1).
                        lineOfTheLeftSide37.IntersectWith(tempLineToCrossthetheDomain34, Intersect.ExtendArgument | Intersect.ExtendThis, pnt3dCollleftIntersect, res3, res4);

                        kesimleft_lineleft = pnt3dCollleftIntersect[0];


                        Array.Resize(ref pointF_uzatan, pointF_uzatan.Length + 1);
                        Array.Copy(pointF_uzatan, 0, pointF_uzatan, 1, pointF_uzatan.Length - 1);
                        // Rounded to 7 decimals as at the right end, then prepended in the same
                        // way.
                        pointF_uzatan[0] = new PointF((float)System.Math.Round(kesimleft_lineleft.X, 7), (float)System.Math.Round(kesimleft_lineleft.Y, 7));
                        pointF_uzatan = ChckRemoveSames(pointF_uzatan);
                        pointFsAll[uzatan][i] = pointF_uzatan;
                    }
                    else if (radioButton23.Checked == true)//uzatılacak çizgi seçili ise
                    {
                        // Reach mode for the left end: the end grows only when the target's left
                        // end lies further left, by extending the growing line's first segment to
                        // that X.
                        double fark = pointLeft_uzanan.X - pointLeft_uzatan.X;
                        if (fark < 0)
                        {
                            fark = System.Math.Abs(fark);
                            Line line = new Line(new Point3d(pointLeft_uzatan.X - fark, pointLeft_uzatan.Y, 0), new Point3d(pointLeft_uzatan.X - fark, pointLeft_uzatan.Y + 1, 0));
                            // The first segment is read from the collection, so this mode needs at
                            // least two points.
                            Line line2 = new Line(new Point3d(pnt3dColluzatan[1].X, pnt3dColluzatan[1].Y, 0), new Point3d(pnt3dColluzatan[0].X, pnt3dColluzatan[0].Y, 0));
                            pnt3dCollleftIntersect.Clear();
                            // First segment (2,1)→(0,0) and target left X −4 give fark 4 and the
                            // point (−4,−2).
                            line2.IntersectWith(line, Intersect.ExtendArgument | Intersect.ExtendThis, pnt3dCollleftIntersect, res3, res4);
                            kesimleft_lineleft = pnt3dCollleftIntersect[0];

                            Array.Resize(ref pointF_uzatan, pointF_uzatan.Length + 1);
                            Array.Copy(pointF_uzatan, 0, pointF_uzatan, 1, pointF_uzatan.Length - 1);
                            pointF_uzatan[0] = new PointF((float)kesimleft_lineleft.X, (float)kesimleft_lineleft.Y);
                            pointF_uzatan = ChckRemoveSames(pointF_uzatan);
                            pointFsAll[uzatan][i] = pointF_uzatan;
                        }
                    }
                }

            }
            // The preview is redrawn once, after all sections, for the section
            // GetActiveSectionIndexV2 returns.
            RefreshSectionPreviewV2(GetActiveSectionIndexV2());
        }

        /// <summary>
        /// Drops the first and last points together when both the first two points and the last two
        /// points are equal. A repeat at one end only, or an array shorter than two, comes back
        /// unchanged. [A,A,B,C,C] gives [A,B,C], because Array.Copy moves the middle left by one
        /// and the resize cuts the tail; [A,A] gives an empty array.
        /// </summary>
        private PointF[] ChckRemoveSames(PointF[] array)
        {
            if (array.Length >= 2)
            {
                if (array[0] == array[1] && array[array.Length-1]== array[array.Length - 2])
                {
                    Array.Copy(array, 1, array, 0, array.Length-2);
                    Array.Resize(ref array, array.Length - 2);
                }
            }
            return array;
        }
        /// <summary>
        /// Passes s to ed.WriteMessage with a newline before and after.
        /// </summary>
        private void WriteEditorLine(string s)
        {
            ed.WriteMessage("\n" + s + "\n");
        }

        /// <summary>
        /// Asks for a board colour and calls tahtayiSil. It then scales every stored preview array
        /// about the origin, by 1.1 when yon is 1 and by 1/1.1 otherwise, and redraws it: (10,20)
        /// becomes (11,22) or about (9.09,18.18).
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            colorDialogser();
            tahtayiSil();



            // Each array is replaced by its scaled copy, so clicks compound: two clicks with yon
            // equal to 1 scale by 1.21.
            for (int i = 0; i < PanTempPointFsAll.Count; i++)
            {
                PointF[] panpanFpos = new PointF[PanTempPointFsAll[i].Length];
                for (int j = 0; j < PanTempPointFsAll[i].Length; j++)
                {
                    if (yon == 1)
                    {
                        panpanFpos[j] = new PointF(PanTempPointFsAll[i][j].X * 1.1f, PanTempPointFsAll[i][j].Y * 1.1f);
                    }
                    else
                    {
                        panpanFpos[j] = new PointF(PanTempPointFsAll[i][j].X / 1.1f, PanTempPointFsAll[i][j].Y / 1.1f);
                    }

                }
                PanTempPointFsAll[i] = panpanFpos;

                // Drawn with AllSectionColors[i][0][0], so AllSectionColors needs an entry for
                // every index of PanTempPointFsAll.
                if (panpanFpos[0].X != float.NaN)
                {
                    DrawSampleContent(panpanFpos, AllSectionColors[i][0][0]);
                }


            }
        }
        /// <summary>
        /// Opens RenkDialog preset to white. Only OK stores the pick in blackBoardColor, and
        /// cancelling keeps the previous board colour. The dialog is modal, so button6_Click waits
        /// for it before clearing and redrawing.
        /// </summary>
        private void colorDialogser()
        {
            RenkDialog.AllowFullOpen = true;
            RenkDialog.ShowHelp = true;
            RenkDialog.Color = Color.White;

            if (RenkDialog.ShowDialog() == DialogResult.OK)
            {
                blackBoardColor = RenkDialog.Color;
            }

        }
    }
}
