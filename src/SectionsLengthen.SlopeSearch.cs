using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace _valmeTia
{
    public partial class SectionsLengthen : System.Windows.Forms.Form
    {

        private void BuildSteppedSurface()
        {
            // dataSetX starts empty on each call. Its lists get one entry per processed section,
            // and sections failing the NaN test below are skipped, so index q in the later loops
            // counts processed sections, not listBox5 indices. Example: if section 1 of sections 0
            // to 3 is skipped, q = 1 refers to listBox5 item 2.
            DataSet dataSetX = new DataSet();
            CoordinatesFromAlignmentKmOffset createalignment = new CoordinatesFromAlignmentKmOffset();
            getSurfaceIdFromName gsidFSN = new getSurfaceIdFromName();
            draw3Dpoly d3poly = new draw3Dpoly();
            // The textBox3 value is a percentage: "50" gives maxSlope 0.5, a rise of 0.5 per unit
            // of offset. A slope exactly equal to maxSlope does not count as exceeding it in the
            // tests below.
            double maxSlope = Convert.ToDouble(textBox3.Text) / 100;
            // The first two listBox2 items are looked up by their position in listBox1, and that
            // position selects the profile set in pointFsAll. An item missing from listBox1 gives
            // -1, and indexing pointFsAll with -1 throws.
            int EgIndex = listBox1.Items.IndexOf(listBox2.Items[0]);
            int RoadIndex = listBox1.Items.IndexOf(listBox2.Items[1]);
            List<ObjectId> listOfEgObjId = new List<ObjectId>();
            List<ObjectId> listOfRoadObjId = new List<ObjectId>();
            // This only makes sure a selection exists; the loop below still walks every listBox5
            // item, not just the selected ones. Setting SelectedIndex to 0 throws when listBox5
            // has no items.
            if (listBox5.SelectedItems.Count == 0)
            { listBox5.SelectedIndex = 0; }

            for (int i = 0; i < listBox5.Items.Count; i++)
            {
                // A NaN X in the first point of either profile marks a section without data for
                // that surface; such a section adds nothing to dataSetX.
                if (!float.IsNaN(pointFsAll[EgIndex][i][0].X) && !float.IsNaN(pointFsAll[RoadIndex][i][0].X))
                {
                    PointF[] egPointFs = pointFsAll[EgIndex][i];
                    PointF[] zeminPointFs = pointFsAll[RoadIndex][i];
                    Point3dCollection egPoints = new Point3dCollection();
                    Point3dCollection zeminPoints = new Point3dCollection();
                    List<double> offsetsRoad = new List<double>();
                    List<double> offsetsEg = new List<double>();
                    List<double> offsetsRoadALL = new List<double>();
                    List<double> offsetsEgALL = new List<double>();
                    // Section points keep the offset in X and the elevation in Y, with Z set to 0,
                    // so the crossings below are found in the section plane, not in plan.
                    for (int p = 0; p < egPointFs.Length; p++)
                        egPoints.Add(new Point3d(egPointFs[p].X, egPointFs[p].Y, 0));
                    for (int p = 0; p < zeminPointFs.Length; p++)
                        zeminPoints.Add(new Point3d(zeminPointFs[p].X, zeminPointFs[p].Y, 0));
                    Polyline3d pline_eg = null, pline_zemin = null;
                    // A Polyline3d needs at least two vertices; a profile with fewer leaves its
                    // polyline null.
                    if (egPoints.Count > 1)
                    {
                        pline_eg = new Polyline3d(Poly3dType.SimplePoly, egPoints, false);
                    }
                    if (zeminPoints.Count > 1)
                    {
                        pline_zemin = new Polyline3d(Poly3dType.SimplePoly, zeminPoints, false);
                    }
                    // Only the X of these end points is used later: zeminStart.X and zeminEnd.X
                    // are compared by exact equality with break offsets to mark the road profile's
                    // first and last offset.
                    Point3d zeminEnd = new Point3d(zeminPoints[zeminPoints.Count - 1].X, zeminPoints[zeminPoints.Count - 1].Y, 0);
                    Point3d egEnd = new Point3d(egPoints[egPoints.Count - 1].X, egPoints[egPoints.Count - 1].Y, 0);
                    Point3d zeminStart = new Point3d(zeminPoints[0].X, zeminPoints[0].Y, 0);
                    Point3d egStart = new Point3d(egPoints[0].X, egPoints[0].Y, 0);
                    Point3dCollection obobpts = new Point3dCollection();
                    Point3dCollection onobpts = new Point3dCollection();
                    // allPoints3dOB collects the pointFsAll[RoadIndex] profile and allPoints3dOB1
                    // the pointFsAll[EgIndex] profile; each is later joined with the crossings.
                    CollectionSorter allPoints3dOB1 = new CollectionSorter();
                    CollectionSorter allPoints3dOB = new CollectionSorter();
                    for (int c = 0; c < zeminPoints.Count; c++)
                    {
                        allPoints3dOB.Add(zeminPoints[c]);
                    }
                    for (int c = 0; c < egPoints.Count; c++)
                    {
                        allPoints3dOB1.Add(egPoints[c]);
                    }
                    Point3dCollection pointsInter = new Point3dCollection();
                    // Intersect.OnBothOperands keeps only points lying on both profile polylines,
                    // so the result holds the offsets where the two profiles cross, possibly none.
                    pline_eg.IntersectWith(pline_zemin, Intersect.OnBothOperands, pointsInter, IntPtr.Zero, IntPtr.Zero);
                    CollectionSorter allInters3d = new CollectionSorter();
                    for (int c = 0; c < pointsInter.Count; c++)
                    {
                        allInters3d.Add(pointsInter[c]);
                    }

                    CollectionSorter intersect3dOB = new CollectionSorter();
                    // Where the EgIndex profile reaches past an end of the RoadIndex profile, that
                    // road end point is added as an extra break. Only its X matters afterwards, so
                    // its Y need not lie on the other profile. Example: an EG profile from -30 to
                    // 30 and a road profile from -12 to 12 add both road ends, at -12 and 12.
                    if (pline_eg.StartPoint.X < pline_zemin.StartPoint.X)
                    {
                        intersect3dOB.Add(pline_zemin.StartPoint);
                    }
                    if (pline_eg.EndPoint.X > pline_zemin.EndPoint.X)
                    {
                        intersect3dOB.Add(pline_zemin.EndPoint);
                    }
                    for (int c = 0; c < intersect3dOB.Count; c++)
                    {
                        allInters3d.Add(intersect3dOB[c]);
                    }

                    Polyline3d pline_eg_orj = new Polyline3d();
                    Polyline3d pline_zemin_orj = new Polyline3d();
                    // Crossings and road ends are put in X order with SortByX before being merged
                    // into both vertex lists.
                    allInters3d.SortByX();
                    CollectionSorter allPointsSTAT1 = new CollectionSorter();
                    CollectionSorter allPointsSTAT = new CollectionSorter();
                    Point3dCollection fin1 = new Point3dCollection();
                    Point3dCollection fin = new Point3dCollection();

                    // allPointsSTAT1 is the EgIndex profile plus all crossings and road ends;
                    // after sorting and removing near-duplicates, its X values become offsetsRoad,
                    // the offsets at which both surfaces are sampled.
                    foreach (Point3d p in allPoints3dOB1)
                    {
                        allPointsSTAT1.Add(p);
                    }
                    foreach (Point3d p in allInters3d)
                    {
                        allPointsSTAT1.Add(p);
                    }
                    allPointsSTAT1.SortByX();

                    List<Point3d> azalanlar = new List<Point3d>();
                    // Near-duplicate removal: a point is dropped when any later point in the
                    // sorted list lies within minMesafe of it, so from each cluster only the last
                    // point survives. Example: points at X 4.000000 and 4.000006 with equal Y are
                    // 0.000006 apart, so the first is dropped and 4.000006 kept. A crossing that
                    // coincides with a vertex therefore appears once. The nested loop grows with
                    // the square of the point count.
                    double minMesafe = 0.00001;
                    for (int pnt = 0; pnt < allPointsSTAT1.Count; pnt++)
                    {
                        bool silinecek = false;
                        for (int qnt = pnt + 1; qnt < allPointsSTAT1.Count; qnt++)
                        {
                            if (allPointsSTAT1[pnt].DistanceTo(allPointsSTAT1[qnt]) < minMesafe)
                            {
                                silinecek = true;
                                break;
                            }
                        }
                        if (!silinecek)
                        {
                            azalanlar.Add(allPointsSTAT1[pnt]);
                        }
                    }
                    // fin1, offsetsRoadALL and offsetsRoad grow together, one entry per kept
                    // point; offsetsRoadALL repeats the station AllSectionKm[0][i][0], so every
                    // offset is paired with the same section station.
                    for (int pnt = 0; pnt < azalanlar.Count; pnt++)
                    {
                        fin1.Add(azalanlar[pnt]);
                        offsetsRoadALL.Add(AllSectionKm[0][i][0]);
                        offsetsRoad.Add(azalanlar[pnt].X);
                    }
                    // The same merge, sort and near-duplicate removal is repeated for the
                    // RoadIndex profile, giving offsetsEg and offsetsEgALL.
                    foreach (Point3d p in allPoints3dOB)
                    {
                        allPointsSTAT.Add(p);
                    }
                    foreach (Point3d p in allInters3d)
                    {
                        allPointsSTAT.Add(p);
                    }
                    allPointsSTAT.SortByX();
                    List<Point3d> azalanPoints = new List<Point3d>();
                    for (int pnt = 0; pnt < allPointsSTAT.Count; pnt++)
                    {
                        bool silinecek = false;
                        for (int qnt = pnt + 1; qnt < allPointsSTAT.Count; qnt++)
                        {
                            if (allPointsSTAT[pnt].DistanceTo(allPointsSTAT[qnt]) < minMesafe)
                            {
                                silinecek = true;
                                break;
                            }
                        }
                        if (!silinecek)
                        {
                            azalanPoints.Add(allPointsSTAT[pnt]);
                        }
                    }
                    for (int pnt = 0; pnt < azalanPoints.Count; pnt++)
                    {
                        fin.Add(azalanPoints[pnt]);
                        offsetsEgALL.Add(AllSectionKm[0][i][0]);
                        offsetsEg.Add(azalanPoints[pnt].X);
                    }

                    // getGuzergahId supplies the alignment along which each station and offset
                    // pair is turned into plan coordinates.
                    ObjectId alid = getGuzergahId();
                    Point3dCollection getReportRoad = new Point3dCollection();
                    Point3dCollection getReportEg = new Point3dCollection();
                    Point3dCollection getReportRoadLast = new Point3dCollection();
                    Point3dCollection getReportEgLast = new Point3dCollection();

                    // Each returned point is read by the same index as its offset
                    // (getReportRoad[c] with offsetsRoad[c]), so the result needs one point per
                    // input pair, in input order.
                    getReportRoad = createalignment.GetCoordinatesFromAlignmentIDKmOffset(alid, offsetsRoadALL, offsetsRoad);
                    getReportEg = createalignment.GetCoordinatesFromAlignmentIDKmOffset(alid, offsetsEgALL, offsetsEg);

                    // Both surfaces are found by the names shown in listBox2, the same items that
                    // picked the profile sets above.
                    ObjectId egSruId = gsidFSN.GetSurfaceIdFromSurfaceName(listBox2.Items[0].ToString());
                    ObjectId zeminSruId = gsidFSN.GetSurfaceIdFromSurfaceName(listBox2.Items[1].ToString());

                    List<int> listOfstatusEG = new List<int> { };
                    List<int> listOfstatusROAD = new List<int> { };
                    List<int> listOfEGStatus = new List<int> { };

                    // Belge üzerinde işlem kilidi oluşturuyoruz
                    using (DocumentLock docLock = AcadDoc.LockDocument())
                    {

                        // str is a field reused by all three transactions; each using block
                        // disposes its transaction, and one that is not committed is rolled back.
                        using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                        {
                            // egTs is opened from zeminSruId, the surface named by
                            // listBox2.Items[1], and zemTs from egSruId, named by
                            // listBox2.Items[0]; the status codes below compare zemTs against
                            // egTs. A surface that is not a TinSurface gives null from the as
                            // cast.
                            TinSurface egTs = str.GetObject(zeminSruId, OpenMode.ForRead) as TinSurface;
                            TinSurface zemTs = str.GetObject(egSruId, OpenMode.ForWrite) as TinSurface;
                            double offsetRoadStart = double.NaN;
                            double offsetRoadEnd = double.NaN;
                            double sensitivity = 0.0001;
                            // If either cast gives null, no status, elevation or road entry is
                            // produced for this section, while the begin and end indices below are
                            // still appended.
                            if (egTs != null && zemTs != null)
                            {
                                // Status codes per break: 1 where zemTs is above egTs, 2 where
                                // both are equal after rounding, -1 where zemTs is below; at the
                                // road profile's first or last offset 1 becomes 3 and -1 becomes
                                // -3, while 2 stays 2. 0 marks a point where a lookup threw.
                                // offsetRoadStart and offsetRoadEnd keep the index of those edge
                                // breaks and stay NaN when no offset equals zeminStart.X or
                                // zeminEnd.X.
                                for (int c = 0; c < getReportRoad.Count; c++)
                                {
                                    try
                                    {
                                        // Rounding both elevations to four decimals makes the
                                        // equality test tolerant of tiny differences: 101.23456
                                        // and 101.23459 both round to 101.2346 and give status 2,
                                        // while 101.2344 and 101.2346 give 1 or -1.
                                        double zemEki = Math.Round(zemTs.FindElevationAtXY(getReportRoad[c].X, getReportRoad[c].Y), 4);
                                        double egEki = Math.Round(egTs.FindElevationAtXY(getReportRoad[c].X, getReportRoad[c].Y), 4);
                                        getReportRoadLast.Add(new Point3d(getReportRoad[c].X, getReportRoad[c].Y, zemEki));
                                        if (zemEki > egEki)
                                        {
                                            // An offset counts as a road edge only when it equals
                                            // zeminStart.X or zeminEnd.X exactly; such values
                                            // enter the list through the road end points added
                                            // above.
                                            if (offsetsRoad[c] != zeminStart.X && offsetsRoad[c] != zeminEnd.X)
                                            {
                                                listOfstatusEG.Add(1);
                                            }
                                            else if (offsetsRoad[c] == zeminStart.X)
                                            {
                                                listOfstatusEG.Add(3);
                                                offsetRoadStart = c;
                                            }
                                            else if (offsetsRoad[c] == zeminEnd.X)
                                            {
                                                listOfstatusEG.Add(3);
                                                offsetRoadEnd = c;
                                            }
                                        }
                                        else if (zemEki == egEki)
                                        {
                                            if (offsetsRoad[c] != zeminStart.X && offsetsRoad[c] != zeminEnd.X)
                                            {
                                                listOfstatusEG.Add(2);
                                            }
                                            else if (offsetsRoad[c] == zeminStart.X)
                                            {
                                                listOfstatusEG.Add(2);
                                                offsetRoadStart = c;
                                            }
                                            else if (offsetsRoad[c] == zeminEnd.X)
                                            {
                                                listOfstatusEG.Add(2);
                                                offsetRoadEnd = c;
                                            }
                                        }
                                        else
                                        {
                                            if (offsetsRoad[c] != zeminStart.X && offsetsRoad[c] != zeminEnd.X)
                                            {
                                                listOfstatusEG.Add(-1);
                                            }
                                            else if (offsetsRoad[c] == zeminStart.X)
                                            {
                                                listOfstatusEG.Add(-3);
                                                offsetRoadStart = c;
                                            }
                                            else if (offsetsRoad[c] == zeminEnd.X)
                                            {
                                                listOfstatusEG.Add(-3);
                                                offsetRoadEnd = c;
                                            }
                                        }
                                    }
                                    catch (PointNotOnEntityException)
                                    {
                                        // When a lookup throws PointNotOnEntityException, the
                                        // zemTs elevation is read again and stored with status 0,
                                        // so getReportRoadLast keeps one point per status entry.
                                        double zemEki = Math.Round(zemTs.FindElevationAtXY(getReportRoad[c].X, getReportRoad[c].Y), 4);
                                        getReportRoadLast.Add(new Point3d(getReportRoad[c].X, getReportRoad[c].Y, zemEki));
                                        listOfstatusEG.Add(0);
                                    }
                                }

                                // statusVertexListEG gets one list per section, indexed like the
                                // break offsets in offsetsRoad.
                                dataSetX.statusVertexListEG.Add(listOfstatusEG);
                                // BAŞTA DURUM 2, 3, -3 VE -1 İÇİN DEĞİŞKEN TANIMLARI
                                int inds2 = -1;
                                // These hold the first index (forward scan) and the last index
                                // (backward scan) of statuses 2, 3, -3 and -1; -1 means the status
                                // was not found. The bool flags let only the first match of each
                                // scan set an index.
                                int inds3 = -1;
                                int inde3 = -1;
                                int indE1 = -1;
                                // SONDA DURUM 2, 3, -3 VE -1 İÇİN DEĞİŞKEN TANIMLARI
                                int inde2 = -1;
                                int inds1 = -1;
                                int inde1 = -1;
                                int ilkE1 = -1;
                                // DURUM 2 VE 3 BAŞTAN
                                bool isIlk2Set = true;
                                bool isIlk3Set = true;
                                //DURUM 2 VE 3 SONDAN
                                bool isSon2Set = true;
                                bool isSon3Set = true;
                                bool isSonE1Set = true;
                                bool isIlkE1Set = true;
                                // BAŞTAN GİT
                                for (int z = 0; z < listOfstatusEG.Count - 1; z++)
                                {
                                    // The forward scan stops before the last entry, so a status
                                    // found only at the last break stays -1 in the ilk lists. In
                                    // this scan isSonE1Set guards status -1 and isIlkE1Set guards
                                    // status -3; both are reset afterwards so the backward scan
                                    // can reuse them with the roles swapped.
                                    if (listOfstatusEG[z] == 2 & isIlk2Set)
                                    {
                                        inds2 = z;
                                        isIlk2Set = false;
                                    }
                                    if (listOfstatusEG[z] == 3 & isIlk3Set)
                                    {
                                        inds3 = z;
                                        isIlk3Set = false;
                                    }
                                    if (listOfstatusEG[z] == -3 & isIlkE1Set)
                                    {
                                        inde3 = z;
                                        isIlkE1Set = false;
                                    }
                                    if (listOfstatusEG[z] == -1 & isSonE1Set)
                                    {
                                        indE1 = z;
                                        isSonE1Set = false;
                                    }
                                }
                                dataSetX.ilk2EG.Add(inds2);
                                dataSetX.ilk3EG.Add(inds3);
                                dataSetX.ilkE3EG.Add(inde3);
                                dataSetX.ilkE1EG.Add(indE1);
                                isSonE1Set = true;
                                isIlkE1Set = true;
                                // SONDAN GİT
                                for (int z = listOfstatusEG.Count - 1; z >= 0; z--)
                                {
                                    if (listOfstatusEG[z] == 2 & isSon2Set)
                                    {
                                        inde2 = z;
                                        isSon2Set = false;
                                    }
                                    if (listOfstatusEG[z] == 3 & isSon3Set)
                                    {
                                        inds1 = z;
                                        isSon3Set = false;
                                    }
                                    if (listOfstatusEG[z] == -3 & isSonE1Set)
                                    {
                                        inde1 = z;
                                        isSonE1Set = false;
                                    }
                                    if (listOfstatusEG[z] == -1 & isIlkE1Set)
                                    {
                                        ilkE1 = z;
                                        isIlkE1Set = false;
                                    }
                                }
                                // The backward scan covers every entry. For statuses [3, 1, 2, 2,
                                // -1, -3] it gives son2EG 3, son3EG 0, sonE3EG 5 and sonE1EG 4,
                                // while the forward scan gave ilk2EG 2, ilk3EG 0, ilkE1EG 4 and
                                // ilkE3EG -1, since index 5 is not scanned forward.
                                dataSetX.son2EG.Add(inde2);
                                dataSetX.son3EG.Add(inds1);
                                dataSetX.sonE3EG.Add(inde1);
                                dataSetX.sonE1EG.Add(ilkE1);

                                // The road-side breaks only need elevations from egTs: status 1
                                // for a found elevation, and 0 with a NaN Z when egTs has none at
                                // that point.
                                if (egTs != null && zemTs != null)
                                {
                                    for (int c = 0; c < getReportEg.Count; c++)
                                    {
                                        try
                                        {
                                            // Five decimals are kept here; these elevations are
                                            // stored without being compared with another surface.
                                            double egEki = Math.Round(egTs.FindElevationAtXY(getReportEg[c].X, getReportEg[c].Y), 5);
                                            getReportEgLast.Add(new Point3d(getReportEg[c].X, getReportEg[c].Y, egEki));
                                            listOfstatusROAD.Add(1);
                                        }
                                        catch (PointNotOnEntityException)
                                        {
                                            getReportEgLast.Add(new Point3d(getReportEg[c].X, getReportEg[c].Y, double.NaN));
                                            listOfstatusROAD.Add(0);
                                        }
                                    }
                                    dataSetX.statusVertexListROAD.Add(listOfstatusROAD);
                                }
                            }
                            // Appended once per section and read by index q later; the index is
                            // kept as a double so that NaN can mean no road edge was matched.
                            dataSetX.indexOfBeginROAD.Add(offsetRoadStart);
                            dataSetX.indexOfEndROAD.Add(offsetRoadEnd);
                            str.Commit();
                        }
                    }

                    // breaks3dEG and breaks3dROAD are cleared per section and hold only this
                    // section's points, which the slope loops read; breakOffsetsEG and
                    // breakOffsetsROAD are not cleared and keep growing across sections. The
                    // per-section copies go into breaksEG and breaksROAD.
                    dataSetX.breaks3dEG.Clear();
                    dataSetX.breaks3dROAD.Clear();
                    List<Point3d> breaksEGList = new List<Point3d>();
                    List<Point3d> breaksROADList = new List<Point3d>();
                    double slope = 0;
                    bool ilkdefa = true;
                    // One break per status entry: the point from getReportRoadLast with the offset
                    // from offsetsRoad at the same index.
                    for (int k = 0; k < listOfstatusEG.Count; k++)
                    {
                        Point3d newPoint = new Point3d(getReportRoadLast[k].X, getReportRoadLast[k].Y, getReportRoadLast[k].Z);
                        breaksEGList.Add(newPoint);
                        dataSetX.breaks3dEG.Add(newPoint);
                        dataSetX.breakOffsetsEG.Add(offsetsRoad[k]);
                    }
                    dataSetX.breaksEG.Add(breaksEGList);
                    dataSetX.breakOffsetsListEG.Add(offsetsRoad);
                    for (int s = 0; s < listOfstatusROAD.Count; s++)
                    {
                        Point3d newPoint = new Point3d(getReportEgLast[s].X, getReportEgLast[s].Y, getReportEgLast[s].Z);
                        breaksROADList.Add(newPoint);
                        dataSetX.breaks3dROAD.Add(newPoint);
                        dataSetX.breakOffsetsROAD.Add(offsetsEg[s]);
                    }
                    dataSetX.breaksROAD.Add(breaksROADList);
                    dataSetX.breakOffsetsListROAD.Add(offsetsEg);
                    // Writes one editor line for every pair of points from the two merged lists,
                    // so lists of 50 and 40 points give 2000 lines.
                    for (int v = 0; v < allPointsSTAT1.Count; v++)
                    {
                        for (int w = 0; w < allPointsSTAT.Count; w++)
                        {
                            ed.WriteMessage("i: " + v.ToString() + ", j: " + w.ToString() + ", yeniA[i]: "
                                + allPointsSTAT1[v].ToString() + ", yeniB[j]: " + allPointsSTAT[w].ToString() + "\n");
                        }
                    }
                    List<double> slopesEG = new List<double>();
                    List<double> slopesROAD = new List<double>();
                    int counterScntrl = 0;
                    // Segment slope is |dz| / |d offset| between consecutive break points.
                    // Example: a rise of 0.6 over 1.2 gives 0.5. It is stored only when it exceeds
                    // maxSlope; otherwise NaN is stored, so later "> maxSlope" tests skip that
                    // segment. A zero-width segment also gets NaN, so the slope list stays in step
                    // with the break list.
                    while (counterScntrl < dataSetX.breaks3dEG.Count - 1)
                    {
                        try
                        {
                            if (dataSetX.breaks3dEG[counterScntrl].Z != double.NaN && dataSetX.breaks3dEG[counterScntrl + 1].Z != double.NaN)
                            {
                                // The run is the section offset difference, while the rise comes
                                // from the surface elevations read above. Example: offsets 2.0 and
                                // 3.5 give a run of 1.5, and elevations 100.2 and 101.1 give a
                                // rise of 0.9, so the slope is 0.6, kept only if maxSlope is below
                                // 0.6.
                                double xEGfarki = Math.Abs(offsetsRoad[counterScntrl + 1] - offsetsRoad[counterScntrl]);
                                double yEGfarki = Math.Abs(dataSetX.breaks3dEG[counterScntrl + 1].Z - dataSetX.breaks3dEG[counterScntrl].Z);
                                if (xEGfarki > 0)
                                {
                                    double EGmevcutluk = yEGfarki / xEGfarki;
                                    if (EGmevcutluk > maxSlope)
                                    {
                                        slopesEG.Add(EGmevcutluk);
                                    }
                                    else
                                    {
                                        slopesEG.Add(double.NaN);
                                    }
                                }
                                else
                                {
                                    slopesEG.Add(double.NaN);
                                }
                            }
                        }
                        catch (PointNotOnEntityException)
                        {
                        }
                        counterScntrl++;
                    }
                    // The trailing NaN gives the last vertex a slope entry, so the slope list has
                    // as many entries as break points.
                    slopesEG.Add(double.NaN);
                    dataSetX.slopesListEG.Add(slopesEG);
                    int counterScntrlROAD = 0;
                    // Same slope rule for the road-side breaks, using offsetsEg for the run and
                    // breaks3dROAD for the rise. A NaN elevation makes the ratio NaN, and NaN >
                    // maxSlope is false, so NaN is stored for that segment.
                    while (counterScntrlROAD < dataSetX.breaks3dROAD.Count - 1)
                    {
                        try
                        {
                            if (dataSetX.breaks3dROAD[counterScntrlROAD].Z != double.NaN && dataSetX.breaks3dROAD[counterScntrlROAD + 1].Z != double.NaN)
                            {
                                double xROADfarki = Math.Abs(offsetsEg[counterScntrlROAD + 1] - offsetsEg[counterScntrlROAD]);
                                double yROADfarki = Math.Abs(dataSetX.breaks3dROAD[counterScntrlROAD + 1].Z - dataSetX.breaks3dROAD[counterScntrlROAD].Z);
                                if (xROADfarki > 0)
                                {
                                    double ROADmevcutluk = yROADfarki / xROADfarki;
                                    if (ROADmevcutluk > maxSlope)
                                    {
                                        slopesROAD.Add(ROADmevcutluk);
                                    }
                                    else
                                    {
                                        slopesROAD.Add(double.NaN);
                                    }
                                }
                                else
                                {
                                    slopesROAD.Add(double.NaN);
                                }
                            }
                        }
                        catch (PointNotOnEntityException)
                        {
                            WriteEditorLine("Bi hata oluştu: ");
                        }
                        counterScntrlROAD++;
                    }
                    slopesROAD.Add(double.NaN);
                    dataSetX.slopesListROAD.Add(slopesROAD);
                }
            }
            // A second transaction draws each processed section's two break lists; the ObjectIds
            // it records are read back by the third transaction, so this one commits first.
            using (DocumentLock docLock = AcadDoc.LockDocument())
            {
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    // i runs over processed sections, the same index as breaksEG, breaksROAD and
                    // both slope lists.
                    for (int i = 0; i < dataSetX.slopesListEG.Count; i++)
                    {
                        BlockTableRecord onEkran = (BlockTableRecord)str.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        Point3dCollection polyOn = new Point3dCollection();
                        // The slope list length decides how many break points are drawn.
                        for (int t = 0; t < dataSetX.slopesListEG[i].Count; t++)
                        {
                            polyOn.Add(dataSetX.breaksEG[i][t]);
                        }
                        Point3dCollection arkaEkran = new Point3dCollection();
                        for (int t = 0; t < dataSetX.slopesListROAD[i].Count; t++)
                        {
                            arkaEkran.Add(dataSetX.breaksROAD[i][t]);
                        }
                        // Both are open SimplePoly 3D polylines: color 21 for the breaksEG list
                        // and color 6 for the breaksROAD list.
                        Polyline3d polyline_on = new Polyline3d(Poly3dType.SimplePoly, polyOn, false);
                        Polyline3d polyline_arka = new Polyline3d(Poly3dType.SimplePoly, arkaEkran, false);
                        polyline_on.ColorIndex = 21;
                        onEkran.AppendEntity(polyline_on);
                        str.AddNewlyCreatedDBObject(polyline_on, true);
                        polyline_arka.ColorIndex = 6;
                        onEkran.AppendEntity(polyline_arka);
                        str.AddNewlyCreatedDBObject(polyline_arka, true);
                        // listOfEgObjId[q] and listOfRoadObjId[q] match dataSetX index q; the
                        // third transaction opens them by that index.
                        listOfEgObjId.Add(polyline_on.ObjectId);
                        listOfRoadObjId.Add(polyline_arka.ObjectId);
                    }
                    str.Commit();
                }
            }
            // Belge üzerinde işlem kilidi oluşturuyoruz
            using (DocumentLock docLock = AcadDoc.LockDocument())
            {
                // Veritabanı işlemleri için bir transaction başlattım
                using (str = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    // Yazılacak öğelerin yazılacağı BlockTable'ı alıyoruz
                    BlockTableRecord blockTableRecord = (BlockTableRecord)str.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    // sagasola is set to false and not changed in this method, so the branch that
                    // tests it below takes the startPoint path.
                    bool sagasola = false;
                    // Yolun başı ve sonu arasındaki toplam mesafe
                    double toplamMesafe = Convert.ToDouble(textBox6.Text);
                    // mesafeArtimi is a 0.001 step along the section direction, turned into the
                    // difX and difY fields below.
                    double mesafeArtimi = 0.001;
                    double gap = 0;
                    // For each processed section q, the break polyline drawn above is reopened, a
                    // start and end break are chosen, offset intervals are built and split into
                    // pieces, and a new polyline is drawn from them.
                    for (int q = 0; q < dataSetX.slopesListEG.Count; q++)
                    {
                        double TanimlanabilirYolBasiOfseti = dataSetX.breakOffsetsListROAD[q][0];
                        double TanimlanabilirYolSonuOfseti = dataSetX.breakOffsetsListROAD[q][dataSetX.breakOffsetsListROAD[q].Count-1];
                        // Both are opened ForWrite in this transaction; p3d11 supplies the start,
                        // end and plan direction of the section and the points for
                        // EGpointCollection.
                        Polyline3d p3d11 = str.GetObject(listOfEgObjId[q], OpenMode.ForWrite) as Polyline3d;
                        Polyline3d roadPline = str.GetObject(listOfRoadObjId[q], OpenMode.ForWrite) as Polyline3d;
                        EGpointCollection = GetPointsFromPolyline3d(p3d11);
                        // ratioX and ratioY form the unit plan direction from the polyline's start
                        // to its end. Example: start (100, 200) and end (130, 240) give
                        // differences 30 and 40 and uzunluk 50, so ratioX is 0.6 and ratioY 0.8;
                        // moving d along the section adds (0.6d, 0.8d).
                        double xFarki = p3d11.EndPoint.X - p3d11.StartPoint.X;
                        double yFarki = p3d11.EndPoint.Y - p3d11.StartPoint.Y;
                        double uzunluk = Math.Sqrt(xFarki * xFarki + yFarki * yFarki);
                        ratioX = xFarki / uzunluk;
                        ratioY = yFarki / uzunluk;
                        double okunanOffset = 0;
                        double yeniTestP = 1;
                        startYatay = new Point3d(p3d11.StartPoint.X, p3d11.StartPoint.Y, p3d11.StartPoint.Z);
                        int IlkStatusValueIndex = 0;
                        int ilkStatusValue = 0;
                        int IlkRoadIndex = 0;
                        int ilkStartRoadIndex = 0;
                        // A recorded road start index gives the status at that break; without one
                        // the status is taken as 0, which leads to the last start choice below.
                        if (!double.IsNaN(dataSetX.indexOfBeginROAD[q]))
                        {
                            IlkStatusValueIndex = Convert.ToInt32(dataSetX.indexOfBeginROAD[q]);
                            ilkStatusValue = dataSetX.statusVertexListEG[q][IlkStatusValueIndex];
                            IlkRoadIndex = Convert.ToInt32(dataSetX.indexOfBeginROAD[q]);
                            ilkStartRoadIndex = IlkRoadIndex;
                        }
                        else
                        {
                            IlkStatusValueIndex = 0;
                            ilkStatusValue = 0;
                            IlkRoadIndex = 0;
                            ilkStartRoadIndex = 0;
                        }
                        // The start break is chosen by status only when the road list's first
                        // offset is not before the EG list's first offset: status 2 uses the road
                        // start itself, 3 uses the first status-2 break if there is one, -3 uses
                        // the first -3 break, and anything else uses the polyline start. Example:
                        // statuses [1, 3, 2, 1] with the road start at index 1 pick index 2
                        // through ilk2EG. Otherwise the first break is used.
                        if (dataSetX.breakOffsetsListROAD[q][0] >= dataSetX.breakOffsetsListEG[q][0])
                        {
                            if (ilkStatusValue == 2)
                            {
                                startYatay = dataSetX.breaksEG[q][IlkStatusValueIndex];
                                ilkStartRoadIndex = IlkStatusValueIndex;
                            }
                            else if (ilkStatusValue == 3 && dataSetX.ilk2EG[q] >= 0)
                            {
                                startYatay = dataSetX.breaksEG[q][dataSetX.ilk2EG[q]];
                                ilkStartRoadIndex = dataSetX.ilk2EG[q];
                            }
                            else if (ilkStatusValue == -3)
                            {
                                startYatay = dataSetX.breaksEG[q][dataSetX.ilkE3EG[q]];
                                ilkStartRoadIndex = dataSetX.ilkE3EG[q];
                            }
                            else
                            {
                                startYatay = p3d11.StartPoint;
                                ilkStartRoadIndex = 0;
                            }
                        }
                        else
                        {
                            startYatay = dataSetX.breaksEG[q][0];
                            ilkStartRoadIndex = 0;
                        }
                        int SonStatusValueIndex = 0;
                        int sonStatusValue = 0;
                        int SonRoadIndex = 0;
                        int sonStartRoadIndex = 0;

                        Point3d sonYatay = new Point3d(p3d11.EndPoint.X, p3d11.EndPoint.Y, p3d11.EndPoint.Z);
                        // The end choice mirrors the start: a recorded road end index gives its
                        // status, and without one the last break's status is used.
                        if (!double.IsNaN(dataSetX.indexOfEndROAD[q]))
                        {
                            SonStatusValueIndex = Convert.ToInt32(dataSetX.indexOfEndROAD[q]);
                            sonStatusValue = dataSetX.statusVertexListEG[q][SonStatusValueIndex];
                            SonRoadIndex = Convert.ToInt32(dataSetX.indexOfEndROAD[q]);
                            sonStartRoadIndex = SonStatusValueIndex;
                        }
                        else
                        {
                            // With no recorded road end, sonStartRoadIndex is 0 unless a branch
                            // below changes it, and those branches are skipped when the road
                            // list's last offset lies past the EG list's last offset.
                            SonStatusValueIndex = dataSetX.breaksEG[q].Count-1;
                            sonStatusValue = dataSetX.statusVertexListEG[q][SonStatusValueIndex];
                            SonRoadIndex = SonStatusValueIndex;
                            sonStartRoadIndex = 0;
                        }
                        // Status 2 uses the road end, 3 the last status-2 break if there is one,
                        // -3 the last -3 break, and anything else the polyline end with the last
                        // road-list index.
                        if (dataSetX.breakOffsetsListROAD[q][dataSetX.breakOffsetsListROAD[q].Count-1] <= dataSetX.breakOffsetsListEG[q][dataSetX.breakOffsetsListEG[q].Count-1])
                        {
                            if (sonStatusValue == 2)
                            {
                                sonYatay = dataSetX.breaksEG[q][SonStatusValueIndex];
                                sonStartRoadIndex = SonStatusValueIndex;
                            }
                            else if (sonStatusValue == 3 && dataSetX.son2EG[q] >= 0)
                            {
                                sonYatay = dataSetX.breaksEG[q][dataSetX.son2EG[q]];
                                sonStartRoadIndex = dataSetX.son2EG[q];
                            }
                            else if (sonStatusValue == -3)
                            {
                                sonYatay = dataSetX.breaksEG[q][dataSetX.sonE3EG[q]];
                                sonStartRoadIndex = dataSetX.sonE3EG[q];
                            }
                            else
                            {
                                // EĞER SONDA VERTEX YOKSA
                                sonYatay = p3d11.EndPoint;
                                sonStartRoadIndex = dataSetX.breakOffsetsListROAD[q].Count - 1;
                            }
                        }

                        // goalPoint lies toplamMesafe (textBox6) ahead of startYatay along the
                        // unit direction, at the same elevation. Example: toplamMesafe 3 with
                        // ratios 0.6 and 0.8 moves it by (1.8, 2.4).
                        okunanOffset = toplamMesafe;
                        Point3d goalPoint = new Point3d(startYatay.X + ratioX * okunanOffset, startYatay.Y + ratioY * okunanOffset, startYatay.Z);
                        Point3d startPoint = new Point3d(startYatay.X, startYatay.Y, startYatay.Z);
                        Point3d calisacak = new Point3d(goalPoint.X, goalPoint.Y, goalPoint.Z);

                        // difX and difY are a 0.001 step along the section direction, 0.0006 and
                        // 0.0008 for the ratios in the example above.
                        difX = ratioX * mesafeArtimi;
                        difY = ratioY * mesafeArtimi;
                        Point3dCollection lineBase = new Point3dCollection();
                        Point3dCollection lineBase1 = new Point3dCollection();
                        // A vertical segment from 3000 above to 3000 below startYatay is crossed
                        // with p3d11; when they meet, the first crossing replaces startYatay and
                        // startPoint and becomes the base of goalPoint, so the start lies on the
                        // drawn polyline. With no crossing the chosen break stays.
                        lineBase.Add(new Point3d(startYatay.X, startYatay.Y, startYatay.Z + 3000));
                        lineBase.Add(new Point3d(startYatay.X, startYatay.Y, startYatay.Z - 3000));

                        Polyline3d p3d100 = new Polyline3d(Poly3dType.SimplePoly, lineBase, false);
                        p3d11.IntersectWith(p3d100, Intersect.OnBothOperands, lineBase1, IntPtr.Zero, IntPtr.Zero);
                        okunanOffset = toplamMesafe;
                        if (lineBase1.Count > 0)
                        {
                            startYatay = lineBase1[0];
                            startPoint = lineBase1[0];
                            goalPoint = new Point3d(lineBase1[0].X + ratioX * okunanOffset, lineBase1[0].Y + ratioY * okunanOffset, lineBase1[0].Z);
                        }

                        Point3d YatayGidecekX = new Point3d(startYatay.X, startYatay.Y, startYatay.Z);
                        Point3d ResultPoint = new Point3d(0, 0, 0);
                        Point3d ResultPoint1 = new Point3d(0, 0, 0);
                        Point3d Yatay2gidecekX = new Point3d(sonYatay.X + ratioX * 0, sonYatay.Y + ratioY * 0, sonYatay.Z);
                        Point3dCollection ust3 = new Point3dCollection();
                        Point3dCollection gidecekPoints = new Point3dCollection();
                        ust3.Add(new Point3d(sonYatay.X, sonYatay.Y, sonYatay.Z + 3000));
                        ust3.Add(new Point3d(sonYatay.X, sonYatay.Y, sonYatay.Z - 3000));
                        Polyline3d p3d101 = new Polyline3d(Poly3dType.SimplePoly, ust3, false);
                        Point3dCollection getScSEMpoints = new Point3dCollection();
                        Point3d endPoint = new Point3d(startPoint.X, startPoint.Y, startPoint.Z);
                        // getScSEMpoints receives one point, startPoint, because sagasola is
                        // false; its last entry becomes startYatay again after the intervals are
                        // split.
                        if (sagasola == true)
                        {
                            endPoint = new Point3d(p3d11.StartPoint.X, p3d11.StartPoint.Y, p3d11.StartPoint.Z);
                            getScSEMpoints.Add(endPoint);
                        }
                        else
                        {
                            Point3d tt = new Point3d(startPoint.X + ratioX * okunanOffset, startPoint.Y + ratioY * okunanOffset, startPoint.Z);
                            Point3d ededededed = p3d11.GetClosestPointTo(tt, false);
                            endPoint = startPoint;
                            getScSEMpoints.Add(endPoint);
                        }

                        // --------------------------------- dig region ---------------------------
                        int egStatusId = 0;
                        // kesitKm is the first break offset of the EG list, whether or not a road
                        // start index was recorded.
                        double kesitKm = dataSetX.breakOffsetsListEG[q][0];
                        if (!double.IsNaN(dataSetX.indexOfBeginROAD[q]))
                        {
                            egStatusId = Convert.ToInt32(dataSetX.indexOfBeginROAD[q]);
                            kesitKm = dataSetX.breakOffsetsListEG[q][0];
                        }
                        else
                        {
                            egStatusId = 0;
                            kesitKm = dataSetX.breakOffsetsListEG[q][0];
                        }
                        IlkStatusValueIndex = 0;
                        // Finds the break segment that contains kesitKm + toplamMesafe, keeping
                        // the last match. Example: offsets [0, 2, 5, 9] with kesitKm 0 and
                        // toplamMesafe 3 match o = 1, since 2 <= 3 < 5.
                        for (int o = 0; o < dataSetX.slopesListEG[q].Count; o++)
                        {
                            if ((kesitKm + okunanOffset) >= dataSetX.breakOffsetsListEG[q][o] && (kesitKm + okunanOffset) < dataSetX.breakOffsetsListEG[q][o + 1])
                            {
                                IlkStatusValueIndex = o;
                            }
                        }
                        List<int> remainStatusValues = new List<int>();

                        // yolBasiOfseti is the road list's first offset when no road start break
                        // was recorded, and otherwise the EG-list offset of the chosen start
                        // break; yolSonuOfseti is set the same way at the end. These two values
                        // bound all intervals built below.
                        if (double.IsNaN(dataSetX.indexOfBeginROAD[q]))
                            { yolBasiOfseti = dataSetX.breakOffsetsListROAD[q][0]; }
                        else
                            { yolBasiOfseti = dataSetX.breakOffsetsListEG[q][ilkStartRoadIndex]; }

                        if (double.IsNaN(dataSetX.indexOfEndROAD[q]))
                            { yolSonuOfseti = dataSetX.breakOffsetsListROAD[q][dataSetX.breakOffsetsListROAD[q].Count - 1]; }
                        else
                            { yolSonuOfseti = dataSetX.breakOffsetsListEG[q][sonStartRoadIndex]; }



                        // minimumDist (textBox2) is both the gap under which intervals are joined
                        // and the shortest piece kept on its own.
                        double minimumDist = Convert.ToDouble(textBox2.Text);
                        // dig holds (Start, End) offset intervals built from the section's
                        // statuses, break offsets and slopes.
                        List<(double Start, double End)> dig = QuickEGOffsetCalculationsSections(
                            dataSetX.statusVertexListEG[q],
                            dataSetX.breakOffsetsListEG[q],
                            dataSetX.slopesListEG[q]);
                        List<(double Start, double End)> mergedDig = new List<(double, double)>();
                        if (dig.Any())
                        {
                            // İlk elemanı ekle
                            mergedDig.Add(dig.First());

                            // Joins each interval with the previous merged one when the absolute
                            // distance from its start to that one's end is under minimumDist.
                            // Example with minimumDist 2: (0, 5) and (6, 9) are 1 apart and become
                            // (0, 9), while (12, 14) is 3 away and stays separate. A joined
                            // interval takes current.End even when last.End is larger.
                            for (int r = 1; r < dig.Count; r++)
                            {
                                var current = dig[r];
                                var last = mergedDig.Last();

                                // minOffset'ten küçük boşluk varsa birleştir
                                double gap2 = Math.Abs(current.Start - last.End);

                                if (gap2 < minimumDist)
                                {
                                    // Aralarındaki boşluk minDist'ten küçük -> birleştir
                                    mergedDig.RemoveAt(mergedDig.Count - 1);
                                    mergedDig.Add((Start: last.Start, End: current.End));
                                }
                                else
                                {
                                    // Boşluk yeterince -> yeni aralık ekle
                                    mergedDig.Add(current);
                                }
                            }
                        }
                        // mergedDig şimdi minOffset ve minDist'ı dikkate alarak birleştirdi
                        dig.Clear();
                        // Copies the joined intervals back into dig; mergedList then refers to
                        // that same list.
                        foreach (var interval in mergedDig)
                        {
                            var digStart = interval.Start;
                            var digEnd = interval.End;
                            dig.Add((Start: digStart, End: digEnd));
                            var digLength = Math.Round(digEnd - digStart, 5);
                        }
                        List<(double Start, double End)> mergedList = dig;
                        if (mergedList.Count > 0)
                        {
                            // A second pass, after sorting by Start, joins intervals only when the
                            // gap is between 0 and minimumDist inclusive, keeping the larger end.
                            // Overlapping intervals have a negative gap and are not joined here.
                            // Example with minimumDist 2: (0, 4) and (5, 7) become (0, 7), while
                            // (0, 4) and (3, 6) stay apart.
                            var merged1 = mergedList.OrderBy(b => b.Start).ToList();
                            var current = merged1[0]; // İlk aralığı ata
                            var finalMergedList = new List<(double Start, double End)>();

                            for (int i1 = 1; i1 < merged1.Count; i1++)
                            {
                                double gap1 = merged1[i1].Start - current.End;
                                if (gap1 <= minimumDist && gap1>=0)
                                {
                                    current = (current.Start, Math.Max(current.End, merged1[i1].End));
                                }
                                else
                                {
                                    finalMergedList.Add(current);
                                    current = merged1[i1];
                                }
                            }
                            finalMergedList.Add(current);
                            mergedList = finalMergedList;
                        }
                        // yeminX and yeminY lie toplamMesafe inside each road end. Example:
                        // yolBasiOfseti 10, yolSonuOfseti 60 and toplamMesafe 5 give 15 and 55.
                        double yeminX = yolBasiOfseti + toplamMesafe, yeminY = yolSonuOfseti - toplamMesafe;
                        bool isUstAralikUygundu = false;
                        double ustBaslangic = yolBasiOfseti;
                        bool isAltAralikUygundu = false; // Alt Aralık için durak alanları oluştuu
                        double altBitis = yolSonuOfseti;
                        gap = 0;
                        // Looks for the first break in [yolBasiOfseti, yeminX] whose stored slope
                        // exceeds maxSlope; slopes stored as NaN fail the comparison and are
                        // passed over. When one is found, (ustBaslangic, yeminX) becomes an extra
                        // interval; otherwise ustBaslangic is NaN and none is added.
                        for (int m = 0; m < dataSetX.slopesListEG[q].Count; m++)
                        {
                            gap = dataSetX.breakOffsetsListEG[q][m];
                            if (gap >= yolBasiOfseti && gap <= yeminX)
                            {
                                if (dataSetX.slopesListEG[q][m] > maxSlope)
                                {
                                    isUstAralikUygundu = true;
                                    ustBaslangic = gap;
                                    break;
                                }
                            }
                        }
                        if (!isUstAralikUygundu)
                        {
                            ustBaslangic = double.NaN;
                        }
                        // The same search from the other end finds the last steep break in
                        // [yeminY, yolSonuOfseti], giving the interval (yeminY, altBitis).
                        for (int m = dataSetX.slopesListEG[q].Count - 1; m >= 0; m--)
                        {
                            gap = dataSetX.breakOffsetsListEG[q][m];
                            if (gap >= yeminY && gap <= yolSonuOfseti)
                            {
                                if (dataSetX.slopesListEG[q][m] > maxSlope)
                                {
                                    isAltAralikUygundu = true;
                                    altBitis = gap;
                                    break;
                                }
                            }
                        }
                        if (!isAltAralikUygundu)
                        {
                            altBitis = double.NaN;
                        }
                        List<(double Start, double End)> result = new List<(double Start, double End)> { };
                        List<(double Start, double End)> merged2 = new List<(double, double)>();
                        // Eğer başlangıç değeri NaN değilse result'a başlangıç aralığını ekle
                        if (isUstAralikUygundu && !double.IsNaN(ustBaslangic))
                        {
                            result.Add((ustBaslangic, yeminX));
                        }
                        // result holds the optional head interval, the merged dig intervals and
                        // the optional tail interval.
                        result.AddRange(mergedList);
                        if (isAltAralikUygundu && !double.IsNaN(altBitis))
                        {
                            result.Add((yeminY, altBitis));
                        }
                        // Eleman varsa listeyi işlemeye başla
                        if (result.Count > 0)
                        {
                            // Listeyi Start değerine göre sırala
                            result = result.OrderBy(b => b.Start).ToList();

                            // İlk aralığı current'a ata
                            var current = result[0];

                            // This merge joins any interval whose gap to the current one is at
                            // most minimumDist, overlaps included, taking the smaller start and
                            // the larger end. Example with minimumDist 1: (15, 20), (18, 25) and
                            // (25.5, 30) become (15, 30).
                            for (int i = 1; i < result.Count; i++)
                            {
                                double gap1 = result[i].Start - current.End;

                                // Eğer aralıklar birleştirilebilirse
                                if (gap1 <= minimumDist)
                                {
                                    current = (Math.Min(current.Start, result[i].Start), Math.Max(current.End, result[i].End));
                                }
                                else
                                {
                                    // Birleştirilemiyorsa listeyi ekle ve yeni başlangıca geç
                                    merged2.Add(current);
                                    current = result[i];
                                }
                            }

                            // Son aralığı ekle
                            merged2.Add(current);

                            // Clamps the merged intervals to the road span: a start before yeminX
                            // is raised to at least yolBasiOfseti, and an end after yeminY is
                            // lowered to at most yolSonuOfseti. Example: (8, 20) with
                            // yolBasiOfseti 10 and yeminX 15 becomes (10, 20).
                            for (int i = 0; i < merged2.Count; i++)
                            {
                                var m = merged2[i];

                                // Start ve End değerlerini uygun şekilde ayarla
                                if (m.Start < yeminX)
                                {
                                    m.Start = Math.Max(m.Start, yolBasiOfseti);
                                }
                                if (m.End > yeminY)
                                {
                                    m.End = Math.Min(m.End, yolSonuOfseti);
                                }

                                // The tuple in m is a value copy, so the clamped values only take
                                // effect once stored back at index i.
                                merged2[i] = m; // Güncellenmiş değeri listeye geri yaz
                            }
                        }
                        int mergesayisi = 0;
                        foreach (var p in merged2)
                        {
                            mergesayisi++;
                        }
                        var mergedZero = new List<(double Start, double End)>();
                        // Each merged interval is split into pieces collected in mergedZero.
                        // yeniTestP (1) is the length of a regular piece and minimumDist the
                        // shortest piece allowed; a leftover shorter than minimumDist is added to
                        // the previous piece. One of four cases applies, depending on whether the
                        // interval starts within toplamMesafe of yolBasiOfseti, ends within
                        // toplamMesafe of yolSonuOfseti, both, or neither.
                        foreach (var merg in merged2)
                        {
                            double okuStart = merg.Start, okuEnd = merg.End;
                            double aralikLen = okuEnd - okuStart;

                            // Example with yolBasiOfseti 10, yolSonuOfseti 60 and toplamMesafe 5:
                            // (12, 30) has only ilkTaranan true, (40, 58) only songTaranan, and
                            // (12, 58) both.
                            bool ilkTaranan = okuStart <= yolBasiOfseti + toplamMesafe;
                            bool songTaranan = okuEnd >= yolSonuOfseti - toplamMesafe;
                            bool sonBasIkiside = ilkTaranan && songTaranan;

                            List<(double Start, double End)> tempResult = new List<(double, double)>();
                            // An interval shorter than minimumDist adds nothing here, which leads
                            // to the single minimumDist piece added at the end of this loop.
                            if(aralikLen<minimumDist)
                                { }  // prosedür : boş giriş
                            else if (sonBasIkiside)//ilk ve son sefere mahsus işlem
                            {
                                // Both-ends case: a head piece of toplamMesafe (or of minimumDist
                                // when toplamMesafe is positive but shorter), unit pieces up to
                                // okuEnd - toplamMesafe, then a tail piece of toplamMesafe.
                                // Example: (10, 20.3) with toplamMesafe 3 and minimumDist 0.5
                                // gives (10, 13), (13, 14), (14, 15), (15, 16), then (16, 17.3)
                                // once the 0.3 leftover joins the last piece, and finally (17.3,
                                // 20.3).
                                double baslik = toplamMesafe, baslik1 = toplamMesafe;
                                double ilkTum = okuStart;
                                if (baslik-minimumDist>=0)
                                {
                                    tempResult.Add((ilkTum, ilkTum + baslik));
                                    ilkTum += baslik;
                                }
                                else if (baslik > 0)
                                {
                                    tempResult.Add((ilkTum, ilkTum + minimumDist));
                                    ilkTum += minimumDist;
                                }
                                double kalan = okuEnd - baslik1;
                                double kalansiz = kalan - ilkTum;
                                // Kronolojik ekleme (baştan başlayıp sona kadar)
                                while (kalansiz >= yeniTestP)
                                {
                                    tempResult.Add((ilkTum, ilkTum + yeniTestP));
                                    ilkTum += yeniTestP;
                                    kalansiz -= yeniTestP;
                                }

                                // Artakalan kısmı ekleme (en son eklenenle birleştir)
                                if (kalansiz > 0)
                                {
                                    if (tempResult.Count > 0 && kalansiz < minimumDist)
                                    {
                                        var son = tempResult[tempResult.Count - 1];
                                        tempResult[tempResult.Count - 1] = (son.Start, son.End + kalansiz);
                                        ilkTum += kalansiz;
                                    }
                                    else if (kalansiz >= minimumDist)
                                    {
                                        tempResult.Add((ilkTum, ilkTum + kalansiz));
                                        ilkTum += kalansiz;
                                    }
                                }
                                if (baslik1 > 0)
                                {
                                    // A tail shorter than minimumDist is added to the last piece
                                    // instead of standing alone.
                                    if (baslik1<minimumDist && tempResult.Count>0)
                                    {
                                        var son = tempResult[tempResult.Count - 1];
                                        tempResult[tempResult.Count - 1] = (son.Start, son.End + baslik1);
                                    }
                                    else if (baslik1 >= minimumDist)
                                    {
                                        tempResult.Add((okuEnd - baslik1, okuEnd));
                                    }
                                }
                            }
                            else if(ilkTaranan)// diğer start taranmışsa
                            {
                                // Start-only case: the head piece covers what is left of
                                // toplamMesafe after yolBasiOfseti, clamped to 0..toplamMesafe,
                                // and unit pieces then run to okuEnd. Example: yolBasiOfseti 10,
                                // toplamMesafe 5, interval (12, 18.2) and minimumDist 0.5 give
                                // head 3 as (12, 15), then (15, 16), (16, 17) and (17, 18), and
                                // the 0.2 leftover stretches the last piece to (17, 18.2).
                                double baslik = toplamMesafe - (okuStart - yolBasiOfseti);

                                baslik = Math.Max(0, Math.Min(toplamMesafe, baslik));

                                double ilkTum = okuStart;
                                if (baslik >= minimumDist)
                                {
                                    tempResult.Add((ilkTum, ilkTum + baslik));
                                    ilkTum += baslik;
                                }
                                else if (baslik > 0 && baslik<minimumDist)
                                {
                                    // A head shorter than minimumDist is widened to minimumDist:
                                    // baslik 0.3 with minimumDist 0.5 gives a piece from okuStart
                                    // to okuStart + 0.5.
                                    tempResult.Add((ilkTum, ilkTum + minimumDist));
                                    ilkTum += minimumDist;
                                }
                                double kalan = okuEnd - ilkTum;

                                while (kalan >= yeniTestP)
                                {
                                    tempResult.Add((ilkTum, ilkTum + yeniTestP));
                                    ilkTum += yeniTestP;
                                    kalan -= yeniTestP;
                                }
                                if (kalan > 0)
                                {
                                    if (tempResult.Count > 0 && kalan < minimumDist)
                                    {
                                        var son = tempResult[tempResult.Count - 1];
                                        tempResult[tempResult.Count - 1] = (son.Start, son.End + kalan);
                                    }
                                    else if (kalan >= minimumDist)
                                    {
                                        tempResult.Add((ilkTum, ilkTum + kalan));
                                    }
                                    else if(tempResult.Count == 0)
                                    { 
                                        // When nothing was added and the leftover is under
                                        // minimumDist, a minimumDist piece starting at ilkTum is
                                        // added, ending no later than yolSonuOfseti.
                                        double ilkson = Math.Min(ilkTum+minimumDist, yolSonuOfseti);
                                        tempResult.Add((ilkTum, ilkson));
                                    }
                                }
                            }
                            else if(songTaranan)// diğer end taranmışsa
                            {
                                // End-only case, mirrored: baslik is what is left of toplamMesafe
                                // before yolSonuOfseti, unit pieces run from okuStart up to
                                // documentEnd = okuEnd - baslik, and the tail is added last.
                                // Example: yolSonuOfseti 60, toplamMesafe 5, interval (52.7, 58)
                                // and minimumDist 0.5 give baslik 3 and documentEnd 55, pieces
                                // (52.7, 53.7) and (53.7, 54.7), where the 0.3 leftover makes the
                                // second (53.7, 55), then (55, 58).
                                double baslik = toplamMesafe - (yolSonuOfseti - okuEnd);
                                baslik = Math.Max(0, Math.Min(toplamMesafe, baslik));
                                // İlk önce okuEnd'den geriye dönük gitmek için
                                double documentEnd = okuEnd - baslik;
                                double kalan = documentEnd - okuStart;

                                double oninde = okuStart;
                                while (kalan >= yeniTestP)
                                {
                                    tempResult.Add((oninde, oninde + yeniTestP));
                                    oninde += yeniTestP;
                                    kalan -= yeniTestP;
                                }

                                // Sonda artakalan kısmı ekleme
                                if (kalan > 0)
                                {
                                    if (tempResult.Count > 0 && kalan < minimumDist)
                                    {
                                        var current = tempResult[tempResult.Count - 1];
                                        tempResult[tempResult.Count - 1] = (current.Start, current.End + kalan);
                                    }
                                    else if (kalan >= minimumDist)
                                    {
                                        tempResult.Add((oninde, oninde + kalan));
                                    }
                                    else if (tempResult.Count == 0)
                                    {
                                        double ilkson = Math.Min(oninde + minimumDist, documentEnd);
                                        tempResult.Add((oninde, ilkson));
                                    }
                                }

                                // (2) Sonda başlangıçtaki kısmı ekleme (en son eklenecek)
                                if (baslik > 0)
                                {
                                    if (baslik < minimumDist && tempResult.Count > 0)
                                    {
                                        var last = tempResult[tempResult.Count - 1];
                                        tempResult[tempResult.Count - 1] = (last.Start, last.End + baslik);
                                    }
                                    else if (baslik >= minimumDist)
                                    {
                                        tempResult.Add((okuEnd - baslik, okuEnd));
                                    }
                                    else if (tempResult.Count == 0)
                                    {
                                        // With no pieces yet and a short tail, a minimumDist piece
                                        // ending at okuEnd is added, starting no earlier than
                                        // yolBasiOfseti.
                                        double ilkson = Math.Max(okuEnd - minimumDist, yolBasiOfseti);
                                        tempResult.Add((ilkson, okuEnd));
                                    }
                                }
                            }
                            else// boşluklar doldurulур...
                            {
                                // Middle case: the whole interval is cut into unit pieces from
                                // okuStart with the same leftover rule. Example: (30, 33.7) with
                                // minimumDist 0.5 gives (30, 31), (31, 32), (32, 33) and (33,
                                // 33.7), since 0.7 is not under minimumDist.
                                double ilkTum = okuStart;
                                double kalan = aralikLen;
                                while (kalan >= yeniTestP)
                                {
                                    tempResult.Add((ilkTum, ilkTum + yeniTestP));
                                    ilkTum += yeniTestP;
                                    kalan -= yeniTestP;
                                }
                                if (kalan > 0)
                                {
                                    if (tempResult.Count > 0 && kalan < minimumDist)
                                    {
                                        var last = tempResult[tempResult.Count-1];
                                        tempResult[tempResult.Count - 1] = (last.Start, last.End + kalan);
                                    }
                                    else if (kalan >= minimumDist)
                                    {
                                        tempResult.Add((ilkTum, ilkTum + kalan));
                                    }
                                    else if (tempResult.Count == 0)
                                    {
                                        double ilkson =Math.Min(ilkTum+minimumDist, yolSonuOfseti);
                                        tempResult.Add((ilkTum,ilkson));
                                    }
                                }
                            }
                            // **Eğer hiç eleman eklenmemişse, en az minimumDist kadar bir parça ekle**
                            if (tempResult.Count == 0)
                            {
                                // For an interval that produced no piece, a minimumDist piece
                                // starting at okuStart is kept within the road span; if clipping
                                // at yolSonuOfseti leaves it too short, it is measured back from
                                // okuEnd instead. Example: (20, 20.3) with minimumDist 1 and a
                                // road span of 10 to 60 gives (20, 21), which reaches past the
                                // interval's own end.
                                double minStart = Math.Max(okuStart, yolBasiOfseti);
                                double minEnd = Math.Min(okuStart + minimumDist, yolSonuOfseti);

                                if (minEnd - minStart < minimumDist)
                                {
                                    minStart = Math.Max(okuEnd - minimumDist, yolBasiOfseti);
                                    minEnd = Math.Min(okuEnd, yolSonuOfseti);
                                }

                                tempResult.Add((minStart, minEnd));
                            }
                            mergedZero.AddRange(tempResult);
                        }
                        int tyops = 0;
                        foreach (var p in mergedZero)
                        {
                            double konas = p.End-p.Start;
                            tyops++;
                        }
                        
                        // startYatay is reset to the point stored in getScSEMpoints, the start
                        // chosen earlier for this section.
                        startYatay = getScSEMpoints[getScSEMpoints.Count - 1];
                        double oklamayarak = 0.25;
                        // sensorOfset and the other fields set here are reset for every section:
                        // the EG-list offset of the chosen start break, zeroed counters, and the
                        // offsets held in digBasiOfseti and digSonuOfseti.
                        sensorOfset = dataSetX.breakOffsetsListEG[q][ilkStartRoadIndex];
                        Point3d sn1 = new Point3d(startYatay.X, startYatay.Y, startYatay.Z);
                        bool tanimliIlkSeferRoad = true;
                        kescrosCounter = 0;
                        segmentIndex = 0;
                        bool ilkerrkoz = false;
                        int sayim = 0;
                        uygulananToplamMesafe = 0;
                        double yolIlkOfset = digBasiOfseti;
                        double yolSonOfset = digSonuOfseti;
                        Point3dCollection noktalar = new Point3dCollection();
                        Point3d ff = new Point3d();
                        var sirali = new List<double>();
                        var ranges = mergedZero;
                        //mevcut ofset aralıkları 
                        var gelenler = ranges.OrderBy(r => r.Item1).ToList();

                        //kazı aralıkları
                        var adimAralik = new Point3dCollection();

                        var tumOfsetler = new List<double>();
                        // rawOfsetler and rawNoktalar are the section's break offsets and points
                        // at matching indices; FindPointByOffset receives both.
                        var rawOfsetler = dataSetX.breakOffsetsListEG[q];
                        var rawNoktalar = dataSetX.breaksEG[q];
                        Point3dCollection pcol = new Point3dCollection();
                        foreach (var item in rawNoktalar)
                        {
                            pcol.Add(item);
                        }
                        Polyline3d pcolPl = new Polyline3d(Poly3dType.SimplePoly, pcol, false);
                        // adimAralik and tumOfsetler are filled in step, one offset per point,
                        // because they are paired by index later. Each piece contributes its start
                        // point, the points artir returns for the piece length, and, except after
                        // the last piece, its end point.
                        for (int aralikIndex = 0; aralikIndex < mergedZero.Count; aralikIndex++)
                        {
                            var aralik = mergedZero[aralikIndex];
                            double offsetFrom = aralik.Item1;
                            double offsetTo = aralik.Item2;
                            double offsetFark = offsetTo - offsetFrom;
                            var noktaStart = FindPointByOffset(rawOfsetler, rawNoktalar, offsetFrom);
                            adimAralik.Add(noktaStart);
                            tumOfsetler.Add(offsetFrom);
                            List<Point3d> adimlar = artir(noktaStart, offsetFark);
                            if (adimlar.Count > 0)
                            {
                                for (int k = 0; k < adimlar.Count; k++)
                                {
                                    // The offsets for artir's points are spread evenly inside the
                                    // piece: a piece from 12 to 13 with three points gets 12.25,
                                    // 12.5 and 12.75.
                                    var offsetAdim = offsetFrom + (k + 1) * offsetFark / (adimlar.Count + 1);
                                    adimAralik.Add(adimlar[k]);
                                    tumOfsetler.Add(offsetAdim);
                                }
                                
                            }
                            // The last piece's end point is not added here; a break beyond it is
                            // added by the next loop when it lies outside every piece.
                            if (aralikIndex < mergedZero.Count - 1)
                            {
                                var noktaEnd = FindPointByOffset(rawOfsetler, rawNoktalar, offsetTo);

                                adimAralik.Add(noktaEnd);
                                tumOfsetler.Add(offsetTo);
                            }
                        }
                        // Original breaks outside every piece, with each piece widened on both
                        // sides by the tolerance field, are kept so the new polyline follows the
                        // section there too.
                        for (int i1 = 0; i1 < rawOfsetler.Count; i1++)
                        {
                            var offsetValue = rawOfsetler[i1];
                            var point = rawNoktalar[i1];

                            // Bu offset GELENLER aralığı içinde mi kontrol et
                            bool icindeMi = false;
                            foreach (var aralik in mergedZero)
                            {
                                if (offsetValue >= aralik.Item1 - tolerance && offsetValue <= aralik.Item2 + tolerance)
                                {
                                    icindeMi = true;
                                    break;
                                }
                            }

                            // Eğer offset GELENLER aralığı dışındaysa, listeye ekle
                            if (!icindeMi)
                            {
                                adimAralik.Add(point);
                                tumOfsetler.Add(offsetValue);
                            }
                        }
                        // Listeyi sıralı hale getir (Offset değerine göre sıralama)
                        var sortedIndices = adimAralik.Cast<Point3d>()
                            .Select((noktaValue, index) => new { Point = noktaValue, Offset = tumOfsetler[index] })
                            .OrderBy(x => x.Offset)
                            .ToList();

                        // yeni koleksiyonlara ata
                        adimAralik = new Point3dCollection();
                        // After the stable sort by offset, both lists are rebuilt in the same
                        // order, keeping each point paired with its offset.
                        tumOfsetler.Clear();
                        foreach (var item in sortedIndices)
                        {
                            adimAralik.Add(item.Point);
                            tumOfsetler.Add(item.Offset);
                        }
                        // AdjustVerticalVertices receives the sorted points and 0.003; pcolPlSec
                        // is built from what it returns and adimPlSec from the sorted points as
                        // they are.
                        Point3dCollection yeniCol = AdjustVerticalVertices(adimAralik, 0.003);
                        Polyline3d pcolPlSec = new Polyline3d(Poly3dType.SimplePoly, yeniCol, false);
                        Polyline3d adimPlSec = new Polyline3d(Poly3dType.SimplePoly, adimAralik, false);
                        // Colors 121 and 171 distinguish the adjusted and the unadjusted polyline
                        // in the drawing; both are added to the current space.
                        pcolPlSec.ColorIndex = 121;
                        adimPlSec.ColorIndex = 171;
                        blockTableRecord.AppendEntity(pcolPlSec);
                        blockTableRecord.AppendEntity(adimPlSec);
                        str.AddNewlyCreatedDBObject(pcolPlSec, true);
                        str.AddNewlyCreatedDBObject(adimPlSec, true);
                        // Only the adjusted polyline's ObjectId goes to coll3dPolylines, the
                        // collection passed to produceTeethSurface.
                        coll3dPolylines.Add(pcolPlSec.ObjectId);
                    }

                    // Committing before produceTeethSurface makes the new polylines part of the
                    // database when their ObjectIds are used; the call still runs while the
                    // document lock is held.
                    str.Commit();
                }
                produceTeethSurface(coll3dPolylines);
            }

            // outerString receives outputText after the document lock has been released.
            outerString(outputText);
        }
    }
}
