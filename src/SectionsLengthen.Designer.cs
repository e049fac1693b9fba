using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    public partial class SectionsLengthen
    {
        private void button4_Click(object sender, EventArgs e)
        {
            if (listBox2.Items.Count < 2) return;
            int indexGGG = listBox1.Items.IndexOf(listBox2.Items[0]);
            int targetIndex = listBox1.Items.IndexOf(listBox2.Items[1]);

            List<int> IndicesA = GetOperationSectionIndicesV2(true);
            if (IndicesA.Count == 0) return;
            else
            {

                #region ForEachSection1
                foreach (int itemIndex in IndicesA)
                {
                    if (!float.IsNaN(pointFsAll[indexGGG][itemIndex][0].X) &&
                !float.IsNaN(pointFsAll[targetIndex][itemIndex][0].X))
                    {
                        #region secTransition
                        var secFirst = pointFsAll[indexGGG][itemIndex];
                        var secSecond = pointFsAll[targetIndex][itemIndex];

                        Point3dCollection dotsA = new Point3dCollection();
                        for (int i = 0; i < secFirst.Length; i++)
                        {

                            dotsA.Add(new Point3d((double)(secFirst[i].X), (double)(secFirst[i].Y), 0.0));

                        }
                        Point3dCollection dotsB = new Point3dCollection();
                        for (int i = 0; i < secSecond.Length; i++)
                        {

                            dotsB.Add(new Point3d((double)(secSecond[i].X), (double)(secSecond[i].Y), 0.0));

                        }

                        Polyline3d plA = null;
                        Polyline3d plB = null;
                        if (dotsA.Count > 1)
                        {
                            plA = new Polyline3d(Poly3dType.SimplePoly, dotsA, false);
                            Line lineCheck01 = new Line(new Point3d(dotsA[1].X, dotsA[1].Y, 0),
                                    new Point3d(dotsA[0].X, dotsA[0].Y, 0));

                            Line lineCheck02 = new Line(new Point3d(dotsA[dotsA.Count - 2].X, dotsA[dotsA.Count - 2].Y, 0),
                                  new Point3d(dotsA[dotsA.Count - 1].X, dotsA[dotsA.Count - 1].Y, 0));

                        }
                        if (dotsB.Count > 1)
                        {
                            plB = new Polyline3d(Poly3dType.SimplePoly, dotsB, false);
                            Line lineCheck03 = new Line(new Point3d(dotsB[1].X, dotsB[1].Y, 0),
                                   new Point3d(dotsB[0].X, dotsB[0].Y, 0));

                            Line lineCheck04 = new Line(new Point3d(dotsB[dotsB.Count - 2].X, dotsB[dotsB.Count - 2].Y, 0),
                                  new Point3d(dotsB[dotsB.Count - 1].X, dotsB[dotsB.Count - 1].Y, 0));
                        }
                        //lets find the boundary lines.
                        //we are doing it in local coordinates not in real coordinates so no need to worry about u scale stuff and everything
                        #region corners
                        double highWayWidthLeftL = -1;
                        double highWayHeightLeftH = 1;
                        double highWayWidthRightL = -0.5;
                        double highWayHeightRightH = 1;



                        double highWayWidthLeftSDT = -1;
                        double highWayHeightLeftSDT = 1;
                        double highWayWidthRightSDT = -.5;
                        double highWayHeightRightSDT = 1;
                        highWayWidthRightL = System.Convert.ToDouble(textBox20.Text);
                        highWayHeightRightH = System.Convert.ToDouble(textBox21.Text);
                        highWayWidthLeftL = System.Convert.ToDouble(textBox24.Text);
                        highWayHeightLeftH = System.Convert.ToDouble(textBox25.Text);
                        highWayWidthRightSDT = System.Convert.ToDouble(textBox26.Text);
                        highWayHeightRightSDT = System.Convert.ToDouble(textBox27.Text);

                        highWayWidthLeftSDT = System.Convert.ToDouble(textBox29.Text);
                        highWayHeightLeftSDT = System.Convert.ToDouble(textBox30.Text);

                        Point3d point1secARight = new Point3d(dotsA[dotsA.Count - 1].X, dotsA[dotsA.Count - 1].Y, 0);//Bİrinci A Sağ Taraf Dış Nokta
                        Point3d ePointB = new Point3d(dotsB[dotsB.Count - 1].X, dotsB[dotsB.Count - 1].Y, 0);
                        Point3d point1secALeftZero = new Point3d(dotsA[0].X, dotsA[0].Y, 0);//Birinci A Üst Tarafındaki Dış Nokta
                        Point3d bsPointB = new Point3d(dotsB[0].X, dotsB[0].Y, 0);

                        Point3d point10secALeft = new Point3d(point1secARight.X + 1.0,
                                                              point1secARight.Y -highWayWidthLeftL, 0);//1.Cİzginin A Sağ tarafındaki (+ Okda) Sola Uzama Çizgisinin A Alt noktası 
                        Point3d point3secALeft = new Point3d(point1secARight.X + 1.0,
                                                          point1secARight.Y -highWayHeightLeftH, 0);//1.Cİzginin A Sağ tarafındaki (+ Okda) Sola Uzama Çizgisinin Üst noktası 


                        Point3d point10secARight = new Point3d(point1secALeftZero.X - 1.0,
                                                           point1secALeftZero.Y -highWayWidthRightL, 0);//Bİrinci UZAmanın A Sağ Alttaki Dış Nokta
                        Point3d point2secARight = new Point3d(point1secALeftZero.X - 1.0,
                                                          point1secALeftZero.Y -highWayHeightRightH, 0);//Bİrinci UZAmanın A Sağ üstteki Dış Nokta

                        Point3d point1secBRight = new Point3d(ePointB.X + 1.0,
                                                           ePointB.Y -highWayWidthLeftSDT, 0);
                        Point3d point2secBRight = new Point3d(ePointB.X + 1.0,
                                                          ePointB.Y -highWayHeightLeftSDT, 0);

                        Point3d point10secBLeft = new Point3d(bsPointB.X - 1.0,
                                                              bsPointB.Y - highWayWidthRightSDT, 0);
                        Point3d point2secBLeft = new Point3d(bsPointB.X - 1.0,
                                                          bsPointB.Y - highWayHeightRightSDT, 0);

                        Line Uzatma13 = new Line(point1secARight,
                                                point10secALeft);
                        Line UzatmaLineRightB = new Line(ePointB,
                                              point2secBRight);
                        Line Uzatma24 = new Line(point1secALeftZero,
                                                point10secARight);

                        Line UzatmaLineLeftB = new Line(bsPointB,
                                               point2secBLeft);

                        #endregion
                        #region intersections
                        IntPtr TGSM1 = IntPtr.Zero, TGSM2 = IntPtr.Zero;
                        Point3dCollection intersectsL = new Point3dCollection();
                        Point3dCollection intersectsR = new Point3dCollection();
                        IntPtr TGSM5 = IntPtr.Zero, TGSM6 = IntPtr.Zero;

                        Point3d SagdaIlkNoktaA = point1secARight;
                        Point3d SoldaIlkNoktaA = point1secALeftZero;
                        Point3d SagdaSonNoktaB = ePointB;
                        Point3d SoldaSonNoktaB = bsPointB;

                        double tolerans = 0.00001;
                        double toleransKat10 = tolerans * 10;
                        Line untilBelowFirstPointOfdotsA = new Line(SagdaIlkNoktaA, new Point3d(SagdaIlkNoktaA.X, SagdaIlkNoktaA.Y - 1, 0));
                        Line untilBelowFirstPointOfdotsB = new Line(SoldaIlkNoktaA, new Point3d(SoldaIlkNoktaA.X, SoldaIlkNoktaA.Y - 1, 0));

                        // $$$ For Right Intersection Solutions $$$
                        var B = NoRightIntersection(
                                                    plA, plB, UzatmaLineRightB, SagdaSonNoktaB, UzatmaLineRightB.StartPoint,
                                                    UzatmaLineRightB.EndPoint, tolerans,
                                                    untilBelowFirstPointOfdotsA, toleransKat10);
                        // $$$ For Left Intersection Solutions $$$
                        var D = NoLeftIntersection(
                                                   plA, plB, UzatmaLineLeftB, SoldaSonNoktaB, UzatmaLineLeftB.EndPoint,
               UzatmaLineLeftB.StartPoint, tolerans,
               untilBelowFirstPointOfdotsB, toleransKat10);

                        (Point3dCollection DotsFinal, bool SagTarafAyrıtTamaminaOlustu) = (B.result, B.successFlag);
                        (Point3dCollection DotsFinal0, bool SolTarafAyrıtTamaminaOlustu) = (D.result, D.successFlag);
                        if (SagTarafAyrıtTamaminaOlustu && SolTarafAyrıtTamaminaOlustu)
                        {
                            intersectsR.Clear();
                            plA.IntersectWith(plB, Intersect.OnBothOperands, intersectsR, TGSM1, TGSM2);

                            double DistRS2D = DotsFinal[0].X;
                            Point3d EndPoint3dRS2D = DotsFinal[0];
                            double DistRE2D = DotsFinal0[0].X;
                            Point3d EndPoint3dRE2D = DotsFinal0[0];
                            Point3d actualMax2D = EndPoint3dRE2D;
                            Point3dCollection SagSolDotlarifa = new Point3dCollection();
                            SagSolDotlarifa.Add(EndPoint3dRE2D);
                            for (var v = 0; v < dotsA.Count; v++)
                            {
                                if (dotsA[v].X > EndPoint3dRE2D.X &&
                                    dotsA[v].X < EndPoint3dRS2D.X)
                                {
                                    SagSolDotlarifa.Add(dotsA[v]);
                                }
                            }
                            SagSolDotlarifa.Add(EndPoint3dRS2D);
                            var LocTemp = new PointF[SagSolDotlarifa.Count];
                            for (var v = 0; v < SagSolDotlarifa.Count; v++)
                            {
                                LocTemp[v] = new PointF((float)SagSolDotlarifa[v].X, (float)SagSolDotlarifa[v].Y);
                            }
                            LocTemp = ChckRemoveSames(LocTemp);
                            pointFsAll[indexGGG][itemIndex] = LocTemp;
                        }
                        else if (SagTarafAyrıtTamaminaOlustu ^ SolTarafAyrıtTamaminaOlustu)
                        {
                            if (SagTarafAyrıtTamaminaOlustu && !SolTarafAyrıtTamaminaOlustu)
                            {
                                Point3d EndPoint3dRE02D = DotsFinal[0];
                                if (EndPoint3dRE02D != plA.StartPoint)
                                {
                                    if (SagTarafAyrıtTamaminaOlustu)
                                    {

                                        Point3dCollection intersectsR2D = new Point3dCollection();
                                        plA.IntersectWith(plB, Intersect.OnBothOperands, intersectsR2D, TGSM1, TGSM2);

                                        bool intersectionNoKey = false;
                                        if (intersectsR2D.Count > 0)
                                        {
                                            intersectionNoKey = true;
                                        }
                                        else intersectionNoKey = false;
                                        Point3dCollection SagSolDotlarifa = new Point3dCollection();
                                        double distanceFromStart = Math.Abs(plA.GetDistAtPoint(EndPoint3dRE02D));
                                        double distanceToEnd = Math.Abs(plA.Length - distanceFromStart);
                                        if (distanceFromStart > distanceToEnd)
                                        {

                                            for (var v = 0; v < dotsA.Count; v++)
                                            {
                                                if (plA.GetDistAtPoint(dotsA[v]) < plA.GetDistAtPoint(EndPoint3dRE02D))
                                                { SagSolDotlarifa.Add(dotsA[v]); }
                                            }
                                            SagSolDotlarifa.Add(EndPoint3dRE02D);
                                        }
                                        else
                                        {
                                            SagSolDotlarifa.Add(EndPoint3dRE02D);
                                            if (intersectionNoKey)
                                            {
                                                for (var v = 0; v < dotsA.Count; v++)
                                                {
                                                    if (plA.GetDistAtPoint(dotsA[v]) > plA.GetDistAtPoint(EndPoint3dRE02D) &&
                                                        plA.GetDistAtPoint(dotsA[v]) < plA.GetDistAtPoint(intersectsR2D[intersectsR2D.Count - 1]))
                                                    {
                                                        SagSolDotlarifa.Add(dotsA[v]);
                                                    }
                                                }
                                                SagSolDotlarifa.Add(intersectsR2D[intersectsR2D.Count - 1]);
                                            }
                                            else
                                            {
                                                for (var v = 0; v < dotsA.Count; v++)
                                                {
                                                    if (plA.GetDistAtPoint(dotsA[v]) > plA.GetDistAtPoint(EndPoint3dRE02D))
                                                    {
                                                        SagSolDotlarifa.Add(dotsA[v]);
                                                    }
                                                }
                                            }
                                        }
                                        var LocTemp = new PointF[SagSolDotlarifa.Count];
                                        for (var v = 0; v < SagSolDotlarifa.Count; v++)
                                        {
                                            LocTemp[v] = new PointF((float)SagSolDotlarifa[v].X, (float)SagSolDotlarifa[v].Y);
                                        }
                                        LocTemp = ChckRemoveSames(LocTemp);
                                        pointFsAll[indexGGG][itemIndex] = LocTemp;
                                        PanTempPointFsAll[indexGGG] = LocTemp;
                                    }

                                    else
                                    { }
                                }
                                else if (EndPoint3dRE02D == plA.StartPoint && SagTarafAyrıtTamaminaOlustu)
                                {


                                    Point3dCollection intersectsR2D = new Point3dCollection();
                                    plA.IntersectWith(plB, Intersect.OnBothOperands, intersectsR2D, TGSM1, TGSM2);

                                    bool intersectionNoKey = false;
                                    if  (intersectsR2D.Count > 0)
                                    {
                                        intersectionNoKey = true;
                                    }
                                    else intersectionNoKey = false;
                                    Point3dCollection SagSolDotlarifa = new Point3dCollection();
                                    double distanceFromStart = Math.Abs(plA.GetDistAtPoint(EndPoint3dRE02D));
                                    double distanceToEnd = Math.Abs(plA.Length - distanceFromStart);
                                    if (distanceFromStart > distanceToEnd)
                                    {

                                        for (var v = 0; v < dotsA.Count; v++)
                                        {
                                            if (plA.GetDistAtPoint(dotsA[v]) < plA.GetDistAtPoint(EndPoint3dRE02D))
                                            { SagSolDotlarifa.Add(dotsA[v]); }
                                        }
                                        SagSolDotlarifa.Add(EndPoint3dRE02D);
                                    }
                                    else
                                    {
                                        SagSolDotlarifa.Add(EndPoint3dRE02D);
                                        if (intersectionNoKey)
                                        {
                                            for (var v = 0; v < dotsA.Count; v++)
                                            {
                                                if (plA.GetDistAtPoint(dotsA[v]) > plA.GetDistAtPoint(EndPoint3dRE02D) &&
                                                    plA.GetDistAtPoint(dotsA[v]) < plA.GetDistAtPoint(intersectsR2D[intersectsR2D.Count - 1]))
                                                {
                                                    SagSolDotlarifa.Add(dotsA[v]);
                                                }
                                            }
                                            SagSolDotlarifa.Add(intersectsR2D[intersectsR2D.Count - 1]);
                                        }
                                        else
                                        {
                                            for (var v = 0; v < dotsA.Count; v++)
                                            {
                                                if (plA.GetDistAtPoint(dotsA[v]) > plA.GetDistAtPoint(EndPoint3dRE02D))
                                                {
                                                    SagSolDotlarifa.Add(dotsA[v]);
                                                }
                                            }
                                        }
                                    }
                                    var LocTemp = new PointF[SagSolDotlarifa.Count];
                                    for (var v = 0; v < SagSolDotlarifa.Count; v++)
                                    {
                                        LocTemp[v] = new PointF((float)SagSolDotlarifa[v].X, (float)SagSolDotlarifa[v].Y);
                                    }
                                    LocTemp = ChckRemoveSames(LocTemp);
                                    pointFsAll[indexGGG][itemIndex] = LocTemp;
                                    PanTempPointFsAll[indexGGG] = LocTemp;
                                }
                            }
                            if (SolTarafAyrıtTamaminaOlustu)
                            {

                                Point3d EndPoint3dRS2D = DotsFinal0[0];
                                if (EndPoint3dRS2D != plA.EndPoint)
                                {
                                    if (SolTarafAyrıtTamaminaOlustu)
                                    {

                                        Point3dCollection intersectsR2D = new Point3dCollection();
                                        plA.IntersectWith(plB, Intersect.OnBothOperands, intersectsR2D, TGSM1, TGSM2);

                                        bool intersectionNoKey = false;
                                        if (intersectsR2D.Count > 0)
                                        {
                                            intersectionNoKey = true;
                                        }
                                        else intersectionNoKey = false;
                                        Point3dCollection SagSolDotlarifa = new Point3dCollection();
                                        double distanceFromStart = Math.Abs(plA.GetDistAtPoint(EndPoint3dRS2D));
                                        double distanceToEnd = Math.Abs(plA.Length - distanceFromStart);
                                        if (distanceFromStart > distanceToEnd)
                                        {

                                            if (intersectionNoKey)
                                            {
                                                SagSolDotlarifa.Add(intersectsR2D[0]);
                                                for (var v = 0; v < dotsA.Count; v++)
                                                {
                                                    if (plA.GetDistAtPoint(dotsA[v]) < plA.GetDistAtPoint(EndPoint3dRS2D) &&
                                                        plA.GetDistAtPoint(dotsA[v]) > plA.GetDistAtPoint(intersectsR2D[0]))
                                                    { SagSolDotlarifa.Add(dotsA[v]); }
                                                }
                                            }
                                            else
                                            {
                                                for (var v = 0; v < dotsA.Count; v++)
                                                {
                                                    if (plA.GetDistAtPoint(dotsA[v]) < plA.GetDistAtPoint(EndPoint3dRS2D))
                                                    { SagSolDotlarifa.Add(dotsA[v]); }
                                                }
                                            }
                                            SagSolDotlarifa.Add(EndPoint3dRS2D);

                                        }
                                        else
                                        {
                                            SagSolDotlarifa.Add(EndPoint3dRS2D);
                                            for (var v = 0; v < dotsA.Count; v++)
                                            {
                                                if (plA.GetDistAtPoint(dotsA[v]) > plA.GetDistAtPoint(EndPoint3dRS2D))
                                                {
                                                    SagSolDotlarifa.Add(dotsA[v]);
                                                }
                                            }
                                        }
                                        var LocTemp = new PointF[SagSolDotlarifa.Count];
                                        for (var v = 0; v < SagSolDotlarifa.Count; v++)
                                        {
                                            LocTemp[v] = new PointF((float)SagSolDotlarifa[v].X, (float)SagSolDotlarifa[v].Y);
                                        }
                                        LocTemp = ChckRemoveSames(LocTemp);
                                        pointFsAll[indexGGG][itemIndex] = LocTemp;
                                        PanTempPointFsAll[indexGGG] = LocTemp;

                                    }
                                    else
                                    { }
                                }
                                else if (EndPoint3dRS2D == plA.EndPoint && SolTarafAyrıtTamaminaOlustu)
                                {


                                    Point3dCollection intersectsR2D = new Point3dCollection();
                                    plA.IntersectWith(plB, Intersect.OnBothOperands, intersectsR2D, TGSM1, TGSM2);

                                    bool intersectionNoKey = false;
                                    if (intersectsR2D.Count > 0)
                                    {
                                        intersectionNoKey = true;
                                    }
                                    else intersectionNoKey = false;
                                    Point3dCollection SagSolDotlarifa = new Point3dCollection();
                                    double distanceFromEnd = Math.Abs(plA.GetDistAtPoint(EndPoint3dRS2D));
                                    double distanceToStart = Math.Abs(plA.Length - distanceFromEnd);
                                    if (distanceFromEnd > distanceToStart)
                                    {
                                        if (intersectionNoKey)
                                        {
                                            SagSolDotlarifa.Add(intersectsR2D[0]);
                                            for (var v = 0; v < dotsA.Count; v++)
                                            {
                                                if (plA.GetDistAtPoint(dotsA[v]) < plA.GetDistAtPoint(EndPoint3dRS2D) &&
                                                    plA.GetDistAtPoint(dotsA[v]) > plA.GetDistAtPoint(intersectsR2D[0]))
                                                { SagSolDotlarifa.Add(dotsA[v]); }
                                            }
                                        }
                                        else
                                        {
                                            for (var v = 0; v < dotsA.Count; v++)
                                            {
                                                if (plA.GetDistAtPoint(dotsA[v]) < plA.GetDistAtPoint(EndPoint3dRS2D))
                                                { SagSolDotlarifa.Add(dotsA[v]); }
                                            }
                                        }
                                        SagSolDotlarifa.Add(EndPoint3dRS2D);
                                    }
                                    else
                                    {
                                        SagSolDotlarifa.Add(EndPoint3dRS2D);
                                        for (var v = 0; v < dotsA.Count; v++)
                                        {
                                            if (plA.GetDistAtPoint(dotsA[v]) > plA.GetDistAtPoint(EndPoint3dRS2D))
                                            {
                                                SagSolDotlarifa.Add(dotsA[v]);
                                            }
                                        }
                                    }
                                    var LocTemp = new PointF[SagSolDotlarifa.Count];
                                    for (var v = 0; v < SagSolDotlarifa.Count; v++)
                                    {
                                        LocTemp[v] = new PointF((float)SagSolDotlarifa[v].X, (float)SagSolDotlarifa[v].Y);
                                    }
                                    LocTemp = ChckRemoveSames(LocTemp);
                                    pointFsAll[indexGGG][itemIndex] = LocTemp;
                                    PanTempPointFsAll[indexGGG] = LocTemp;
                                }
                            }
                        }
                        else
                        {
                            LengthenWithFixedOffsets(indexGGG, itemIndex, dotsA, plA, plB, bsPointB, ePointB);
                        }
                        #endregion
                        #endregion
                    }
                }
                RefreshSectionPreviewV2(GetActiveSectionIndexV2());
                #endregion
            }
        }

        private bool IsPointBetweenVertices(Point3d pt, Point3d vertexPt)
        {
            if ((pt.X == vertexPt.X && pt.Y == vertexPt.Y))
            {
                return true;
            }

            return false;
        }

        private void CheckAndRemoveEqualEndpoints(List<List<PointF[]>> UpointFsAll)
        {
            foreach (var group in UpointFsAll)
            {
                if (group.Count >= 2)
                {
                    PointF[] firstArray = group[0];   // The first array in the list
                    PointF[] secondArray = group[1];  // The second array in the list

                    // Check that both arrays have at least two points
                    if (firstArray.Length >= 2 && secondArray.Length >= 2)
                    {
                        // Check if the first element of the first array is equal to its second element
                        // and if the first element of the second array is equal to its second element
                        if (firstArray[0] == firstArray[1] && secondArray[0] == secondArray[1])
                        {
                            // Remove the first and last arrays in the group
                            group.RemoveAt(0);
                            group.RemoveAt(group.Count - 1); // After the first removal, all indices shift by one. So, to remove the original last element, we use group.Count - 1.
                        }
                    }
                }
            }
        }

        private void button7_Click(object sender, EventArgs e)
        {
            zoomFactorReset();
            tahtayiSil();

            using (Graphics g = pictureBox2.CreateGraphics())
            {
                for (int i = 0; i < testF.Count; i++)
                {
                    g.DrawLines(new Pen(AllSectionColors[i][0][0]), testF[i]);
                }
            }
        }

        private void textBox20_Leave(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(textBox20.Text))
                return; // Check if the TextBox is empty.

            string input = textBox20.Text;

            // Removing unwanted characters.
            string cleanedInput = new string(input.Where(c => char.IsDigit(c) || "+-/:.".Contains(c)).ToArray());

            if (cleanedInput.Length == 0)
                return; // Check if the cleaned text is empty.

            // Split by '/' or ':'
            string[] parts = cleanedInput.Split(new[] { '/', ':' }, StringSplitOptions.RemoveEmptyEntries);

            double firstValue = 1.0;
            double secondValue = 1.0;

            if (parts.Length == 2) // If it contains '/' or ':'.
            {
                firstValue = Convert.ToDouble(parts[0]);
                secondValue = Convert.ToDouble(parts[1]);
            }
            else // If it contains only a single value.
            {
                firstValue = Convert.ToDouble(parts[0]);
            }

            // Update the display.
            textBox20.Text = (firstValue / secondValue).ToString();
            textBox21.Text = (firstValue / secondValue).ToString();
        }

        private void textBox23_Leave(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(textBox23.Text))
                return; // Check if the TextBox is empty.

            string input = textBox23.Text;

            // Removing unwanted characters.
            string cleanedInput = new string(input.Where(c => char.IsDigit(c) || "+-/:.".Contains(c)).ToArray());

            if (cleanedInput.Length == 0)
                return; // Check if the cleaned text is empty.

            // Split by '/' or ':'
            string[] parts = cleanedInput.Split(new[] { '/', ':' }, StringSplitOptions.RemoveEmptyEntries);

            double firstValue = 1.0;
            double secondValue = 1.0;

            if (parts.Length == 2) // If it contains '/' or ':'.
            {
                firstValue = Convert.ToDouble(parts[0]);
                secondValue = Convert.ToDouble(parts[1]);
            }
            else // If it contains only a single value.
            {
                firstValue = Convert.ToDouble(parts[0]);
            }

            // Update the display.
            textBox23.Text = (firstValue / secondValue).ToString();
            textBox24.Text = (firstValue / secondValue).ToString();
        }

        private void textBox26_Leave(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(textBox26.Text))
                return; // Check if the TextBox is empty.

            string input = textBox26.Text;

            // Removing unwanted characters.
            string cleanedInput = new string(input.Where(c => char.IsDigit(c) || "+-/:.".Contains(c)).ToArray());

            if (cleanedInput.Length == 0)
                return; // Check if the cleaned text is empty.

            // Split by '/' or ':'
            string[] parts = cleanedInput.Split(new[] { '/', ':' }, StringSplitOptions.RemoveEmptyEntries);

            double firstValue = 1.0;
            double secondValue = 1.0;

            if (parts.Length == 2) // If it contains '/' or ':'.
            {
                firstValue = Convert.ToDouble(parts[0]);
                secondValue = Convert.ToDouble(parts[1]);
            }
            else // If it contains only a single value.
            {
                firstValue = Convert.ToDouble(parts[0]);
            }

            // Update the display.
            textBox26.Text = (firstValue / secondValue).ToString();
            textBox27.Text = (firstValue / secondValue).ToString();
        }

        private void textBox27_Leave(object sender, EventArgs e)
        {

        }

        private void textBox29_Leave(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(textBox29.Text))
                return; // Check if the TextBox is empty.

            string input = textBox29.Text;

            // Removing unwanted characters.
            string cleanedInput = new string(input.Where(c => char.IsDigit(c) || "+-/:.".Contains(c)).ToArray());

            if (cleanedInput.Length == 0)
                return; // Check if the cleaned text is empty.

            // Split by '/' or ':'
            string[] parts = cleanedInput.Split(new[] { '/', ':' }, StringSplitOptions.RemoveEmptyEntries);

            double firstValue = 1.0;
            double secondValue = 1.0;

            if (parts.Length == 2) // If it contains '/' or ':'.
            {
                firstValue = Convert.ToDouble(parts[0]);
                secondValue = Convert.ToDouble(parts[1]);
            }
            else // If it contains only a single value.
            {
                firstValue = Convert.ToDouble(parts[0]);
            }

            // Update the display.
            textBox29.Text = (firstValue / secondValue).ToString();
            textBox30.Text = (firstValue / secondValue).ToString();

        }

        private void textBox30_Leave(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(textBox30.Text))
                return; // Check if the TextBox is empty.

            string input = textBox30.Text;

            // Removing unwanted characters.
            string cleanedInput = new string(input.Where(c => char.IsDigit(c) || "+-/:.".Contains(c)).ToArray());

            if (cleanedInput.Length == 0)
                return; // Check if the cleaned text is empty.

            // Split by '/' or ':'
            string[] parts = cleanedInput.Split(new[] { '/', ':' }, StringSplitOptions.RemoveEmptyEntries);

            double firstValue = 1.0;
            double secondValue = 1.0;

            if (parts.Length == 2) // If it contains '/' or ':'.
            {
                firstValue = Convert.ToDouble(parts[0]);
                secondValue = Convert.ToDouble(parts[1]);
            }
            else // If it contains only a single value.
            {
                firstValue = Convert.ToDouble(parts[0]);
            }

            // Update the display.
            textBox30.Text = (firstValue / secondValue).ToString();
        }

        private void listBox1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (listBox1.SelectedItem != null)
            {
                List<string> Content1 = new List<string>();

                if (listBox2.Items.Count < 2)
                {
                    if (listBox2.Items.Count != 0)
                    {
                        if (!listBox2.Items.Contains(listBox1.SelectedItem.ToString()))
                        {
                            listBox2.Items.Add(listBox1.SelectedItem.ToString());
                        }
                    }
                    else
                    {
                        Content1.Add(listBox1.SelectedItem.ToString());
                        listBox2.Items.Clear();
                        listBox2.Items.AddRange(Content1.ToArray());
                    }
                }
                if (listBox2.Items.Count == 2)
                {
                    var indicesAndItemT = checkOrder();
                }
            }
        }
    }
}
