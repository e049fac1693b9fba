/*
 * Loads polylines and block ids from a data grid into the form's lists, and measures how far a
 * point lies from a section outline. distB takes that outline either from a chain of section
 * curves or from the lightweight polylines inside a block reference, placed in drawing
 * coordinates. It stores along-outline distances in per-block lists indexed by blokNo: the nearest
 * point, the upper and lower crossings of a vertical line through the block origin, and the total
 * length. It then draws a 3D leader from the point to its nearest outline point, with a rounded
 * distance label. A Brep containment test picks the label style: green when the point is on the
 * boundary, red with a leading minus otherwise. Each method opens its own transaction under a
 * document lock and stores it in the form's tr field as well.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using static System.Net.Mime.MediaTypeNames;
using static System.Resources.ResXFileRef;
namespace _valmeTia
{
    public partial class TunelTuru : System.Windows.Forms.Form
    {
        /// <summary>
        /// Clears polyAll and blocksOnTable and gives getPolis the second data grid plus two new
        /// empty lists to fill. The pair returned by addPolysFromTable then becomes the new
        /// contents of both form fields.
        /// </summary>
        public void LoadPolysFromTable(Transaction eko)
        {
            polyAll.Clear();
            blocksOnTable.Clear();
            List<Autodesk.AutoCAD.DatabaseServices.Polyline> polyLines = new List<Autodesk.AutoCAD.DatabaseServices.Polyline>();
            List<Autodesk.AutoCAD.DatabaseServices.ObjectId> blocksOnTables = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            getPolis.dtg = dataGridView2;
            getPolis.PolyLines = polyLines;
            getPolis.blocksOnTable = blocksOnTables;
            (polyAll, blocksOnTable) = getPolis.addPolysFromTable();
        }
        /// <summary>
        /// Opens the polyline with the given id for write inside a locked document and its own
        /// transaction, computes its area through AlgebraicArea.GetArea, then commits. The current
        /// space is also opened for write.
        /// </summary>
        public void ClockwisePolyline(ObjectId per)
        {
            using (AcadDoc.LockDocument())
            {
                // The transaction is also stored in the tr field, and the GetObject call below
                // goes through that field.
                using (Autodesk.AutoCAD.DatabaseServices.Transaction trans = tr = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForWrite);
                    // The as cast gives null when the id is not a lightweight Polyline, and
                    // GetArea then receives that null.
                    Autodesk.AutoCAD.DatabaseServices.Polyline pol = tr.GetObject(per, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.Polyline;
                    double area = AlgebraicArea.GetArea(pol);
                    tr.Commit();
                }
            }
        }
        /// <summary>
        /// Measures the distance from pnt to the outline of block boid[blokNo] and draws it. A
        /// negative typ takes the outline from the curves in dbOCOL[gap] and the region
        /// loftSecid[gap]; any other typ uses each lightweight polyline of the block definition,
        /// moved and rotated to the block. The lists at index blokNo of fenike, Ller, emenike,
        /// atkinson, Yonler and farkOrj must already exist, because results are appended to them.
        /// </summary>
        private void distB(int blokNo, Autodesk.AutoCAD.Geometry.Point3d pnt, double typ, int gap, int sigN, ObjectId PL, double rot)
        {
            Autodesk.AutoCAD.Geometry.Point3d sn = new Point3d(0.0, 0.0, 0.0);
            Autodesk.AutoCAD.Geometry.Point3d fark = new Point3d(0.0, 0.0, 0.0);
            Autodesk.AutoCAD.Geometry.Point3d an1 = new Point3d(0.0, 0.0, 0.0);
            double distance = 0.0;
            Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection objIDs = new Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection();
            Autodesk.AutoCAD.DatabaseServices.DBObject obj = null;
            List<double> farkler = new List<double>();
            List<double> farkler2 = new List<double>();
            double ft = 0.0;
            int j = 0;
            // rot is treated as a tangent: Math.Atan turns it into a rotation angle in radians
            // between -π/2 and π/2. For example, rot 1 gives 0.7854 (45°).
            double donmeAcisi = Math.Atan(rot);
            Autodesk.AutoCAD.DatabaseServices.DBObject nearestDbo = null;
            List<DBObject> nearestDbocol = new List<DBObject>();
            List<DBObject> nearestYonDbo = new List<DBObject>();
            Autodesk.AutoCAD.Geometry.Point3dCollection p3dcol1 = new Point3dCollection();
            Autodesk.AutoCAD.Geometry.Point3dCollection p3dcol2 = new Point3dCollection();
            Autodesk.AutoCAD.Geometry.Point3dCollection p3dcol3 = new Point3dCollection();
            Autodesk.AutoCAD.Geometry.Point3dCollection intP3dCol = new Point3dCollection();
            IntPtr point3dCollPtr1 = IntPtr.Zero;
            IntPtr point3dCollPtr2 = IntPtr.Zero;
            blckEdit.blockKontrol(boid[blokNo]);
            using (AcadDoc.LockDocument())
            {
                using (Autodesk.AutoCAD.DatabaseServices.Transaction trans = tr = AcadDoc.Database.TransactionManager.StartTransaction())
                {
                    // The block reference is opened with openErased true, so an erased reference
                    // is still read. Its definition is opened for write because the loop further
                    // down opens its polylines for write.
                    Autodesk.AutoCAD.DatabaseServices.BlockReference block = (Autodesk.AutoCAD.DatabaseServices.BlockReference)tr.GetObject(boid[blokNo], OpenMode.ForRead, true);
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(block.BlockTableRecord, OpenMode.ForWrite);
                    Autodesk.AutoCAD.DatabaseServices.BlockTableRecord modelSpace = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    // kesitArti stays zero, so the displaced copy of the region made below lands
                    // exactly on the original.
                    Autodesk.AutoCAD.Geometry.Vector3d kesitArti = new Vector3d(0.0, 0.0, 0.0);
                    int endi = 0;
                    Autodesk.AutoCAD.Geometry.Point3dCollection yonPts;
                    Autodesk.AutoCAD.Geometry.Point3d bosPt;

                    // Negative typ: the outline comes from the section curves of gap. The j, sn
                    // and ft values set in this branch are reused by the labelling loop at the
                    // end.
                    if (typ < 0)
                    {
                        Autodesk.AutoCAD.DatabaseServices.Region reg = (Autodesk.AutoCAD.DatabaseServices.Region)tr.GetObject(loftSecid[gap], OpenMode.ForRead);

                        // With sigN 1, a copy of the section region goes into the current space
                        // and dsgnReg, while slpA receives the id of the source region
                        // loftSecid[gap].
                        if (sigN == 1)
                        {
                            dsgnReg.Add(reg.GetTransformedCopy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(kesitArti)));
                            modelSpace.AppendEntity(dsgnReg[dsgnReg.Count - 1]);
                            slpA.Add(reg.Id);
                            tr.AddNewlyCreatedDBObject(dsgnReg[dsgnReg.Count - 1], true);
                        }
                        Autodesk.AutoCAD.DatabaseServices.Solid3d s3dtmp = new Autodesk.AutoCAD.DatabaseServices.Solid3d();
                        // A region is flat, so it is extruded by 0.00001 to give a solid whose
                        // Brep can classify pnt. j becomes 1 only when pnt lies on the boundary;
                        // any other result gives 0.
                        s3dtmp.Extrude(reg, 0.00001, 0);
                        Autodesk.AutoCAD.BoundaryRepresentation.Brep brp = new Autodesk.AutoCAD.BoundaryRepresentation.Brep(s3dtmp);
                        Autodesk.AutoCAD.BoundaryRepresentation.PointContainment ptc = new Autodesk.AutoCAD.BoundaryRepresentation.PointContainment();
                        using (Autodesk.AutoCAD.BoundaryRepresentation.BrepEntity BEnt = brp.GetPointContainment(pnt, out ptc))
                        {
                            if (ptc.ToString() == "OnBoundary")
                            {
                                j = 1;
                            }
                            else { j = 0; }
                        }
                        List<double> tte = new List<double>();
                        List<Autodesk.AutoCAD.Geometry.Point3d> Ptpnt = new List<Point3d>();
                        List<Autodesk.AutoCAD.Geometry.Point3d> Ptend = new List<Point3d>();
                        List<Autodesk.AutoCAD.Geometry.Point3d> Ptaci = new List<Point3d>();
                        List<Autodesk.AutoCAD.Geometry.Point3d> sayPt = new List<Point3d>();
                        List<Autodesk.AutoCAD.DatabaseServices.DBObject> taci = new List<DBObject>();

                        Autodesk.AutoCAD.DatabaseServices.Line line;
                        Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr1;
                        Autodesk.AutoCAD.DatabaseServices.Polyline siram1 = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                        int nearestIdx;
                        List<Point3d> sonPt = new List<Point3d>();
                        Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr2;
                        Autodesk.AutoCAD.DatabaseServices.Polyline siram2;
                        int gee;
                        double genis;
                        int kes;
                        Autodesk.AutoCAD.DatabaseServices.Curve curve;
                        double lengths;
                        Autodesk.AutoCAD.DatabaseServices.Polyline lineT;

                        // Endpoints are rounded to four decimals with Z dropped, so the chaining
                        // step below can match an end to a start by exact equality despite tiny
                        // coordinate noise. Ptaci holds each curve's midpoint by length.
                        for (int i = 0; i < dbOCOL[gap].Count; i++)
                        {
                            Autodesk.AutoCAD.DatabaseServices.Curve curvene = (Autodesk.AutoCAD.DatabaseServices.Curve)dbOCOL[gap][i];
                            obj = tr.GetObject(curvene.Id, OpenMode.ForRead);
                            
                            endi = i;
                            Ptpnt.Add(new Autodesk.AutoCAD.Geometry.Point3d(Math.Round(curvene.StartPoint.X,4), Math.Round(curvene.StartPoint.Y,4), 0));
                            Ptend.Add(new Autodesk.AutoCAD.Geometry.Point3d(Math.Round(curvene.EndPoint.X,4), Math.Round(curvene.EndPoint.Y,4), 0));
                            Ptaci.Add(curvene.GetPointAtDist(curvene.GetDistAtPoint(curvene.EndPoint) * 0.5));
                            taci.Add(obj);
                        }
                        // Walks the curves as a connected loop: each step finds the curve whose
                        // start equals the current curve's end. With A (0,0→1,0), B (1,0→1,1) and
                        // C (1,1→0,0), the visiting order is C, A, B, each curve once. Every end
                        // must match some start; otherwise IndexOf returns -1 and indexing Ptend
                        // with it throws.
                        for (int e = 0, E = 0; e < dbOCOL[gap].Count; e++)
                        {
                            E = Ptpnt.IndexOf(Ptend[E]);
                            sayPt.Add(Ptpnt[Ptpnt.IndexOf(Ptend[E])]);

                            sayPt.Add(Ptaci[Ptpnt.IndexOf(Ptend[E])]);
                            nearestYonDbo.Add(taci[Ptpnt.IndexOf(Ptend[E])]);


                        }
                        // A vertical helper line one unit long, running down from the block
                        // origin; it is rebuilt before the intersection further down.
                        line = new Autodesk.AutoCAD.DatabaseServices.Line(new Point3d(orijins[blokNo].X, orijins[blokNo].Y, 0), new Point3d(orijins[blokNo].X, orijins[blokNo].Y - 1, 0));

                        btr1 = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        // siram1 traces the chained start points and midpoints and is closed back
                        // to its first vertex when it has more than one point. It is coloured
                        // magenta (ACI 6) but is never added to the database.
                        siram1 = new Polyline();
                        siram1.SetDatabaseDefaults();

                        for (int i = 0; i < sayPt.Count; i++) {
                            siram1.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(sayPt[i].X, sayPt[i].Y), 0, 0, 0);
                        }
                        if (sayPt.Count > 1)
                        {
                            siram1.AddVertexAt(sayPt.Count, new Autodesk.AutoCAD.Geometry.Point2d(siram1.StartPoint.X, siram1.StartPoint.Y), 0, 0, 0);
                        }
                        siram1.ColorIndex = 6;
                        // For each section curve, the closest point to pnt (without extending the
                        // curve) and its distance are stored at the same index. The index of the
                        // minimum distance therefore also picks the matching point and curve.
                        for (int i = 0; i < dbOCOL[gap].Count; i++)
                        {
                            Autodesk.AutoCAD.DatabaseServices.Curve curvene = (Autodesk.AutoCAD.DatabaseServices.Curve)dbOCOL[gap][i];
                            obj = tr.GetObject(curvene.Id, OpenMode.ForRead);
                            sn = curvene.GetClosestPointTo(pnt, false);
                            double sonuc = curvene.GetClosestPointTo(pnt, false).DistanceTo(pnt);
                            farkler.Add(sonuc);
                            nearestDbocol.Add(curvene);
                            p3dcol1.Add(sn);
                            endi = i;
                            Ptend.Add(curvene.EndPoint);
                            tte.Add(curvene.GetDistAtPoint(curvene.EndPoint));
                        }
                        // Min throws when dbOCOL[gap] is empty. ft becomes the label distance for
                        // this branch, and sn its foot point on the outline.
                        ft = farkler.Min();
                        nearestIdx = farkler.IndexOf(ft);
                        nearestDbo = dbOCOL[gap][nearestIdx];
                        sn = p3dcol1[nearestIdx];

                        btr2 = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                        siram2 = new Polyline();
                        siram2.SetDatabaseDefaults();
                        gee = 0;
                        // siram2 resamples the chained curves every 0.1447 units along each curve,
                        // in chain order.
                        genis = 0.1447;
                        kes = 0;
                        curve = (Autodesk.AutoCAD.DatabaseServices.Curve)nearestYonDbo[0];
                        lengths = curve.GetDistAtPoint(curve.EndPoint) - curve.GetDistAtPoint(curve.StartPoint);
                        foreach (Autodesk.AutoCAD.DatabaseServices.Curve yonCurve in nearestYonDbo)
                        {
                            double uzunluk = Math.Abs(yonCurve.GetDistAtPoint(yonCurve.EndPoint) - yonCurve.GetDistAtPoint(yonCurve.StartPoint));
                            // adet = round(length / 0.1447). Because k is an integer, k < adet -
                            // 0.1447 means k runs from 0 to adet-1, so the last sample is at least
                            // half a spacing before the curve end and GetPointAtDist stays in
                            // range. A curve of length 1.0 gives adet 7 and samples up to 0.8682;
                            // a curve shorter than 0.07235 adds none.
                            for (int adet = (int)Math.Round(uzunluk / genis), k = 0; k < adet - genis; k++)
                            {
                                siram2.AddVertexAt(gee, new Autodesk.AutoCAD.Geometry.Point2d(yonCurve.GetPointAtDist(genis * k).X, yonCurve.GetPointAtDist(genis * k).Y), 0, 0, 0);
                                gee++;
                            }
                            kes++;
                        }
                        // Closing the ring repeats the start point of the first chained curve,
                        // which is also the first sample whenever that curve produced any.
                        if (nearestYonDbo.Count > 1)
                        {
                            siram2.AddVertexAt(gee, new Autodesk.AutoCAD.Geometry.Point2d(curve.StartPoint.X, curve.StartPoint.Y), 0, 0, 0);
                        }
                        // siram2 is added to the current space only for the measurements below and
                        // is erased again at the end of this branch.
                        btr2.AppendEntity(siram2);
                        tr.AddNewlyCreatedDBObject(siram2, true);
                        lineT = new Polyline();
                        // Reversing when gileDir.WindingSign reports -1 keeps every resampled
                        // outline in one winding, so the along-curve distances stored below are
                        // measured in a consistent direction.
                        if (gileDir.WindingSign(siram2) == -1)
                        {
                            siram2.ReverseCurve();
                        }
                        // fenike gets the distance along siram2 from its start to the point
                        // nearest sn; Ller gets the full length.
                        fenike[blokNo].Add(siram2.GetDistAtPoint(siram2.GetClosestPointTo(sn, false)));
                        Ller[blokNo].Add(siram2.Length);
                        IntPtr ptrA = IntPtr.Zero;
                        IntPtr ptrB = IntPtr.Zero;
                        line = new Autodesk.AutoCAD.DatabaseServices.Line(new Point3d(orijins[blokNo].X, orijins[blokNo].Y, 0), new Point3d(orijins[blokNo].X, orijins[blokNo].Y - 1, 0));
                        // ExtendThis extends the vertical line through the block origin
                        // indefinitely, so intP3dCol collects every place where that vertical
                        // crosses the outline.
                        line.IntersectWith(siram2, Intersect.ExtendThis, intP3dCol, ptrA, ptrB);
                        // Only with exactly two crossings do emenike (the higher crossing),
                        // atkinson (the lower) and Yonler (the side sign of the start point) get
                        // an entry. Otherwise those three lists get nothing for this call while
                        // fenike and Ller do, so their counts can differ.
                        if (intP3dCol.Count == 2)
                        {
                            if (intP3dCol[0].Y > intP3dCol[1].Y)
                            {
                                emenike[blokNo].Add(siram2.GetDistAtPoint(intP3dCol[0]));
                                atkinson[blokNo].Add(siram2.GetDistAtPoint(intP3dCol[1]));
                                Yonler[blokNo].Add(GetSideSign(intP3dCol[1], intP3dCol[0], siram2.StartPoint));
                            }
                            else
                            {
                                emenike[blokNo].Add(siram2.GetDistAtPoint(intP3dCol[1]));
                                atkinson[blokNo].Add(siram2.GetDistAtPoint(intP3dCol[0]));
                                Yonler[blokNo].Add(GetSideSign(intP3dCol[0], intP3dCol[1], siram2.StartPoint));
                            }
                        }
                        siram1 = null;
                        // Erasing inside the transaction means the resampled outline does not
                        // remain in the drawing after the commit.
                        siram2.Erase();
                    }
                    else
                    {
                        nearestDbo = null;
                    }

                    // yonPts only carries a count: one point when j is 1, two otherwise. Its
                    // coordinates are never read.
                    yonPts = new Point3dCollection();
                    bosPt = new Point3d(0, 0, 0);
                    // Every lightweight polyline in the block definition is measured and labelled.
                    // In the typ < 0 branch, each one simply repeats ft and sn from the section
                    // curves.
                    foreach (ObjectId entId in btr)
                    {
                        if (entId.ObjectClass.DxfName == "LWPOLYLINE")
                        {
                            Autodesk.AutoCAD.DatabaseServices.Polyline polis1 = (Autodesk.AutoCAD.DatabaseServices.Polyline)tr.GetObject(entId, OpenMode.ForWrite);
                            // Copies, not the definition entity itself, are moved by the block
                            // position and then rotated by donmeAcisi about that position, which
                            // puts the outline into drawing coordinates. Block scale is not
                            // applied.
                            Autodesk.AutoCAD.DatabaseServices.Polyline polis = (Autodesk.AutoCAD.DatabaseServices.Polyline)polis1.GetTransformedCopy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(block.Position.GetAsVector()));

                            Autodesk.AutoCAD.DatabaseServices.Polyline polisB = (Autodesk.AutoCAD.DatabaseServices.Polyline)polis1.GetTransformedCopy(Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(block.Position.GetAsVector()));

                            Autodesk.AutoCAD.DatabaseServices.Polyline polisR = (Autodesk.AutoCAD.DatabaseServices.Polyline)polisB.GetTransformedCopy(Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(donmeAcisi, Autodesk.AutoCAD.Geometry.Vector3d.ZAxis, block.Position));
                            IntPtr point3dCollPtr3 = IntPtr.Zero;
                            IntPtr point3dCollPtr4 = IntPtr.Zero;
                            if (typ >= 0)
                            {
                                // sn and distance come from the nearest point on the placed
                                // outline, without extending it.
                                sn = polisR.GetClosestPointTo(pnt, false);
                                distance = polisR.GetClosestPointTo(pnt, false).DistanceTo(pnt);

                                // This is the same vertical through the block origin as in the
                                // other branch. intP3dCol is cleared first because it may still
                                // hold crossings from an earlier polyline.
                                Autodesk.AutoCAD.DatabaseServices.Line line = new Line(new Point3d(orijins[blokNo].X, orijins[blokNo].Y, 0), new Point3d(orijins[blokNo].X, orijins[blokNo].Y - 1, 0));

                                intP3dCol.Clear();
                                line.IntersectWith(polisR, Intersect.ExtendThis, intP3dCol,
                                    point3dCollPtr3, point3dCollPtr4);

                                // Ller is filled before the crossing check, so it gets one entry
                                // per polyline even when emenike, atkinson and Yonler get none.
                                Ller[blokNo].Add(polisR.Length);
                                if (intP3dCol.Count == 2)
                                {
                                    if (intP3dCol[0].Y > intP3dCol[1].Y)
                                    {
                                        emenike[blokNo].Add(polisR.GetDistAtPoint(intP3dCol[0]));
                                        atkinson[blokNo].Add(polisR.GetDistAtPoint(intP3dCol[1]));
                                        Yonler[blokNo].Add(GetSideSign(intP3dCol[1], intP3dCol[0], polisR.StartPoint));
                                    }
                                    else
                                    {
                                        emenike[blokNo].Add(polisR.GetDistAtPoint(intP3dCol[1]));
                                        atkinson[blokNo].Add(polisR.GetDistAtPoint(intP3dCol[0]));
                                        Yonler[blokNo].Add(GetSideSign(intP3dCol[0], intP3dCol[1], polisR.StartPoint));
                                    }
                                }
                                fenike[blokNo].Add(polisR.GetDistAtPoint(sn));
                                try
                                {
                                    // CreateFromCurves builds a region from the single placed
                                    // outline. An empty result and an exception both lead to the
                                    // same warning path.
                                    DBObjectCollection dbc22 = new DBObjectCollection();
                                    dbc22.Add(polisR);
                                    using (DBObjectCollection dbc2 = dbc22)
                                    using (DBObjectCollection dbc_2 = Autodesk.AutoCAD.DatabaseServices.Region.CreateFromCurves(dbc2))
                                    {
                                        // Check whether the Region was created successfully
                                        if (dbc_2 == null || dbc_2.Count == 0)
                                        {
                                            // The failure sets the flag and a Turkish context text
                                            // holding the block index and the textBox1 tolerance,
                                            // prints it, and returns. Leaving the using blocks
                                            // without Commit aborts the transaction, so everything
                                            // drawn by this call is undone, while entries already
                                            // pushed to the per-block lists stay.
                                            _regionInvalidInputDetected = true;
                                            _regionInvalidInputContext = $"Tip kesit Region koleksiyonu boş, kesit no={blokNo}, tolerans={textBox1.Text} m";
                                            ed.WriteMessage($"\nUYARI: {_regionInvalidInputContext}\n");
                                            return;
                                        }

                                        // reg and s3dtmp are disposed when this block ends. With
                                        // sigN 1, the region is first appended to the current
                                        // space and recorded in dsgnReg and slpA.
                                        using (Autodesk.AutoCAD.DatabaseServices.Region reg = (Autodesk.AutoCAD.DatabaseServices.Region)dbc_2[0])
                                        using (Autodesk.AutoCAD.DatabaseServices.Solid3d s3dtmp = new Autodesk.AutoCAD.DatabaseServices.Solid3d())
                                        {
                                            if (sigN == 1)
                                            {
                                                dsgnReg.Add(reg);
                                                Autodesk.AutoCAD.DatabaseServices.BlockTableRecord btr2 =
                                                    (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                                                btr2.AppendEntity(reg);
                                                slpA.Add(reg.Id);
                                                tr.AddNewlyCreatedDBObject(reg, true);
                                            }

                                            // The same thin-extrusion test as in the section
                                            // branch: j is 1 only when pnt lies on the boundary of
                                            // this polyline's region, which decides this
                                            // polyline's label.
                                            s3dtmp.Extrude(reg, 0.00001, 0);
                                            Autodesk.AutoCAD.BoundaryRepresentation.Brep brp = new Autodesk.AutoCAD.BoundaryRepresentation.Brep(s3dtmp);
                                            Autodesk.AutoCAD.BoundaryRepresentation.PointContainment ptc = new Autodesk.AutoCAD.BoundaryRepresentation.PointContainment();
                                            using (Autodesk.AutoCAD.BoundaryRepresentation.BrepEntity BEnt = brp.GetPointContainment(pnt, out ptc))
                                            {
                                                j = ptc.ToString() == "OnBoundary" ? 1 : 0;
                                            }
                                        }
                                    }
                                }
                                catch (Autodesk.AutoCAD.Runtime.Exception exx)
                                {
                                    // AutoCAD runtime exceptions report their ErrorStatus and
                                    // other exceptions their Message; both end the same way as the
                                    // empty-region case.
                                    _regionInvalidInputDetected = true;
                                    _regionInvalidInputContext = $"Tip kesit Region: {exx.ErrorStatus}, kesit no={blokNo}, tolerans={textBox1.Text} m";
                                    ed.WriteMessage($"\nUYARI: {_regionInvalidInputContext}\n");
                                    return;
                                }
                                catch (System.Exception ex)
                                {
                                    _regionInvalidInputDetected = true;
                                    _regionInvalidInputContext = $"Tip kesit Region: {ex.Message}, kesit no={blokNo}, tolerans={textBox1.Text} m";
                                    ed.WriteMessage($"\nUYARI: {_regionInvalidInputContext}\n");
                                    return;
                                }
                            }
                            else
                            {
                                // In the section branch, the distance is the minimum found over
                                // the section curves.
                                distance = ft;
                            }
                            // farkOrj gets one distance for each polyline processed.
                            farkOrj[blokNo].Add(distance);

                            // The leader from pnt to its nearest outline point is flattened to Z 0
                            // and drawn as an open 3D polyline in the farkRenk colour.
                            Autodesk.AutoCAD.Geometry.Point3dCollection koordin = new Point3dCollection();
                            koordin.Add(new Point3d(pnt.X, pnt.Y, 0));
                            koordin.Add(new Point3d(sn.X, sn.Y, 0));

                            Autodesk.AutoCAD.DatabaseServices.BlockTableRecord spaceBtr = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                            Autodesk.AutoCAD.DatabaseServices.Polyline3d pline3d = new Polyline3d(Poly3dType.SimplePoly, koordin, false);
                            pline3d.Color = this.farkRenk;

                            spaceBtr.AppendEntity(pline3d);
                            tr.AddNewlyCreatedDBObject(pline3d, true);
                            IntPtr PtrToPL1 = IntPtr.Zero;
                            IntPtr PtrToPL2 = IntPtr.Zero;
                            try
                            {
                                yonPts.Clear();
                                if (j == 1)
                                {
                                    yonPts.Add(bosPt);
                                }
                                else
                                {
                                    yonPts.Add(bosPt);
                                    yonPts.Add(bosPt);
                                }
                            }
                            catch (NullReferenceException) { }

                            Autodesk.AutoCAD.DatabaseServices.DBText metin = new Autodesk.AutoCAD.DatabaseServices.DBText();
                            metin.SetDatabaseDefaults();

                            // Height and decimal count come from textBox10 and textBox11.
                            // Non-numeric text makes Convert throw, and a decimal count outside
                            // 0..15 makes Math.Round throw; either one leaves the transaction
                            // uncommitted. With distance 0.12345 and 3 decimals the text is 0.123.
                            metin.Height = Convert.ToDouble(textBox10.Text);
                            metin.TextString = Math.Round(distance, Convert.ToInt32(textBox11.Text)).ToString();
                            // Rotation and justification are both derived from the same pnt and sn
                            // pair.
                            metin.Rotation = angler(pnt, sn);
                            // A point on the boundary gets a green (ACI 3) label. Any other
                            // containment result gets a leading minus and red (ACI 1), for example
                            // -0.123.
                            if (yonPts.Count == 1)
                            {
                                metin.Position = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, 0);
                                metin.Justify = direc(pnt, sn);

                                Matrix3d mat = Matrix3d.Identity;
                                // Position is set to the origin and then moved by pnt minus the
                                // origin, so the text ends up at pnt.
                                Vector3d vec = pnt - metin.Position;
                                metin.TransformBy(Matrix3d.Displacement(vec));

                                metin.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 3);

                            }
                            else if (yonPts.Count == 2)
                            {
                                metin.Position = new Autodesk.AutoCAD.Geometry.Point3d(0, 0, 0);
                                metin.Justify = direc(pnt, sn);
                                metin.TextString = "-" + metin.TextString;

                                Matrix3d mat = Matrix3d.Identity;
                                Vector3d vec = pnt - metin.Position;
                                metin.TransformBy(Matrix3d.Displacement(vec));

                                metin.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, 1);
                            }
                            spaceBtr.AppendEntity(metin);
                            tr.AddNewlyCreatedDBObject(metin, true);
                        }
                    }
                    // The commit keeps the leaders, the labels and, with sigN 1, the added
                    // regions; the resampled siram2 was already erased.
                    tr.Commit();
                }
            }
        }
    }
}
