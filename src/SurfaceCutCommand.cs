/*
 * Two AutoCAD/Civil 3D commands. SOLIDPLANBOUNDARY flattens a picked 3D solid's edges onto Z=0,
 * unites the regions they enclose and traces the result as one closed lightweight polyline in the
 * current space. CUTSURFREF builds a volume surface between a reference and a target TIN and takes
 * its near-zero contours as the lines where the two surfaces meet. It copies the target into a new
 * TIN and hides each contour loop where the reference is above (ABOVE) or below (BELOW) the
 * target. Temporary contours and surfaces are erased before the single commit, and an early return
 * leaves the transaction uncommitted.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;

using AcGeometry = Autodesk.AutoCAD.Geometry;
using AcBrep = Autodesk.AutoCAD.BoundaryRepresentation;

namespace _valmeTia
{
    /// <summary>
    /// Holds no instance state; the only shared value is the elevation tolerance used by
    /// CUTSURFREF.
    /// </summary>
    public class SurfaceCutCommand
    {
        /// <summary>
        /// Dead band for the elevation difference at a loop's sample point: with |target -
        /// reference| up to 1e-4, the loop is neither above nor below, so no hole is made.
        /// </summary>
        private const double TOL = 1e-4;

        // ---------------------------------------------------------
        // COMMAND 1 : SOLIDPLANBOUNDARY
        // ---------------------------------------------------------
        [CommandMethod("SOLIDPLANBOUNDARY")]
        public void SolidPlanBoundary()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            PromptEntityOptions peo = new PromptEntityOptions("\n3D Solid seç:");
            peo.SetRejectMessage("\nSadece 3D Solid seç.");
            // The filter lets the editor accept only Solid3d, so the cast on reading the object
            // expects a solid.
            peo.AddAllowedClass(typeof(Solid3d), true);

            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Solid3d sol = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Solid3d;

                // The solid's boundary representation is read only to get its topological edges;
                // the solid itself is not changed.
                AcBrep.Brep brep = new AcBrep.Brep(sol);
                DBObjectCollection lines = new DBObjectCollection();

                using (var edgeEnum = brep.Edges.GetEnumerator())
                {
                    while (edgeEnum.MoveNext())
                    {
                        AcBrep.Edge e = edgeEnum.Current;
                        AcGeometry.Curve3d c3 = e.Curve;
                        // An edge without an underlying curve adds nothing to the outline.
                        if (c3 == null) continue;

                        Point3d p1 = c3.StartPoint;
                        Point3d p2 = c3.EndPoint;

                        // Only the edge's endpoints are kept and Z is set to 0, so a curved edge
                        // becomes one straight chord in plan.
                        Line line = new Line(
                            new Point3d(p1.X, p1.Y, 0),
                            new Point3d(p2.X, p2.Y, 0));

                        lines.Add(line);
                    }
                }

                if (lines.Count == 0)
                {
                    ed.WriteMessage("\nProjeksiyon başarısız.");
                    return;
                }

                // Regions form only from closed loops in the flattened lines, so the outcome rests
                // on those chords joining up end to end.
                DBObjectCollection regions = Region.CreateFromCurves(lines);
                if (regions.Count == 0)
                {
                    ed.WriteMessage("\nRegion oluşturulamadı.");
                    return;
                }

                Region main = regions[0] as Region;
                // Each further region is united into the first, so overlapping plan faces end up
                // as one region.
                for (int i = 1; i < regions.Count; i++)
                {
                    Region r = regions[i] as Region;
                    main.BooleanOperation(BooleanOperationType.BoolUnite, r);
                }

                DBObjectCollection exploded = new DBObjectCollection();
                // Exploding the united region yields its boundary curves; anything that is not a
                // Curve is skipped below.
                main.Explode(exploded);

                // The polyline goes into whichever space is current, model or paper.
                BlockTableRecord ms =
                    (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                // The exploded curves follow the outline one after another, so they make one polyline.
                Polyline pl = new Polyline();
                int idx = 0;

                foreach (DBObject b in exploded)
                {
                    Autodesk.AutoCAD.DatabaseServices.Curve bc = b as Autodesk.AutoCAD.DatabaseServices.Curve;
                    if (bc == null) continue;

                    double s = bc.StartParam;
                    double e = bc.EndParam;
                    // With n = 100, k exploded curves give 100·k + 1 vertices; for example, two
                    // curves give 101 + 100 = 201.
                    int n = 100;

                    // Each exploded curve is sampled at 101 evenly spaced parameters, both ends
                    // included (a later curve's start is the previous curve's end, so it is taken
                    // once). Arcs become chords, and a straight segment gets 101 vertices in a row.
                    for (int i = idx == 0 ? 0 : 1; i <= n; i++)
                    {
                        // Example: for s = 0, e = 10 and i = 50, t = 0 + 10·50/100 = 5, the
                        // parameter midpoint.
                        double t = s + (e - s) * i / n;
                        Point3d p = bc.GetPointAtParameter(t);
                        pl.AddVertexAt(idx++, new Point2d(p.X, p.Y), 0, 0, 0);
                    }
                }

                // The last sample matches the start point, so closing adds a zero-length segment
                // there.
                pl.Closed = true;

                ms.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);

                tr.Commit();
            }

            ed.WriteMessage("\nPlan outer boundary üretildi.");
        }

        // ---------------------------------------------------------
        // COMMAND 2 : CUTSURFREF
        // ---------------------------------------------------------
        [CommandMethod("CUTSURFREF")]
        public void CutSurfaceByReference()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            Database db = doc.Database;

            PromptEntityOptions peoRef =
                new PromptEntityOptions("\nReferans TinSurface seçin:");
            peoRef.SetRejectMessage("\nSadece TinSurface seçebilirsiniz.");
            peoRef.AddAllowedClass(typeof(TinSurface), true);

            PromptEntityResult perRef = ed.GetEntity(peoRef);
            if (perRef.Status != PromptStatus.OK) return;

            PromptEntityOptions peoTarget =
                new PromptEntityOptions("\nİşlem görecek TinSurface seçin:");
            peoTarget.SetRejectMessage("\nSadece TinSurface seçebilirsiniz.");
            peoTarget.AddAllowedClass(typeof(TinSurface), true);

            PromptEntityResult perTarget = ed.GetEntity(peoTarget);
            if (perTarget.Status != PromptStatus.OK) return;

            // ABOVE / BELOW prompt
            PromptKeywordOptions pko =
                new PromptKeywordOptions("\nHangisi kalsın? [ABOVE/BELOW]");
            pko.Keywords.Add("ABOVE");
            pko.Keywords.Add("BELOW");
            pko.AllowNone = false;

            PromptResult pr = ed.GetKeywords(pko);
            if (pr.Status != PromptStatus.OK) return;

            // Any result other than "ABOVE" (that is, BELOW) sets this to false.
            bool keepAbove = pr.StringResult == "ABOVE";

            // The document stays locked for the whole transaction, including the surface creation
            // and the erasing.
            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    TinSurface surfRef =
                        tr.GetObject(perRef.ObjectId, OpenMode.ForRead) as TinSurface;

                    TinSurface surfTarget =
                        tr.GetObject(perTarget.ObjectId, OpenMode.ForRead) as TinSurface;

                    // If a surface cannot be read, the method returns before anything is created,
                    // and the transaction is disposed without a commit.
                    if (surfRef == null || surfTarget == null)
                    {
                        ed.WriteMessage("\nSurface okunamadı.");
                        return;
                    }

                    // Volume difference surface (REF - TARGET)
                    ObjectId volId = TinVolumeSurface.Create(
                        "TMP_VOL_" + DateTime.Now.ToString("HHmmssfff"),
                        surfRef.ObjectId,
                        surfTarget.ObjectId);

                    TinVolumeSurface vol =
                        tr.GetObject(volId, OpenMode.ForWrite) as TinVolumeSurface;

                    // The volume surface is rebuilt before it is pasted, so the copy gets its
                    // computed triangles.
                    vol.Rebuild();

                    // Convert volume to TIN surface
                    ObjectId tinId = TinSurface.Create(
                        db,
                        "TMP_SURF_" + DateTime.Now.ToString("HHmmssfff"));

                    TinSurface tinVol =
                        tr.GetObject(tinId, OpenMode.ForWrite) as TinSurface;

                    // Contours are taken from an ordinary TIN holding the volume surface's data,
                    // not from the volume surface itself.
                    tinVol.PasteSurface(volId);

                    // Contours are asked for just above zero elevation difference, with eps as a
                    // small nudge either way.
                    double zero = 0.00001;
                    double eps = 0.000001;

                    ObjectIdCollection contours =
                        tinVol.ExtractContoursAt(zero);

                    // Tries are made in turn at 0.00001, then 0.000011, then 0.000009, stopping at
                    // the first level that returns contours.
                    if (contours == null || contours.Count == 0)
                        contours = tinVol.ExtractContoursAt(zero + eps);

                    if (contours == null || contours.Count == 0)
                        contours = tinVol.ExtractContoursAt(zero - eps);

                    if (contours == null || contours.Count == 0)
                    {
                        // This exit skips Commit, so nothing from this transaction is kept.
                        ed.WriteMessage("\n0 kontur bulunamadı.");
                        return;
                    }

                    // Create NEW surface (keep original unchanged)
                    ObjectId cutId = TinSurface.Create(
                        db,
                        surfTarget.Name + (keepAbove ? "_ABOVE" : "_BELOW"));

                    TinSurface cutSurface =
                        tr.GetObject(cutId, OpenMode.ForWrite) as TinSurface;

                    // The target's data is pasted into the new surface, so the hide boundaries
                    // added below change only the copy.
                    cutSurface.PasteSurface(surfTarget.ObjectId);

                    // Holes
                    foreach (ObjectId oid in contours)
                    {
                        Polyline loop = tr.GetObject(oid, OpenMode.ForWrite) as Polyline;
                        // A contour that reaches the surface edge is open; the boundary made from it
                        // closes from its end straight back to its start.
                        if (loop == null) continue;

                        // Hole merkez
                        Extents3d ex = loop.GeometricExtents;
                        // The sample point for the whole loop lies inside it, also when the loop is
                        // concave: on the line across the middle of its extents, halfway between
                        // the first two places where the loop (closed back to its start) crosses it.
                        double midY = (ex.MinPoint.Y + ex.MaxPoint.Y) / 2.0;
                        var xs = new List<double>();
                        // j trails i, and its first pair is (0, last), so the closing segment from
                        // the last vertex back to the first is tested too.
                        for (int i = 0, j = loop.NumberOfVertices - 1; i < loop.NumberOfVertices; j = i++)
                        {
                            Point3d a = loop.GetPoint3dAt(i), b = loop.GetPoint3dAt(j);
                            // An edge counts only when its ends lie strictly on opposite sides of
                            // midY, so b.Y - a.Y is never zero in the division.
                            if ((a.Y > midY) != (b.Y > midY))
                                xs.Add(a.X + (midY - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                        }
                        // A loop with no height encloses nothing.
                        if (xs.Count < 2) { loop.Erase(); continue; }
                        xs.Sort();
                        // Example: for the square (0,0),(4,0),(4,2),(0,2), midY is 1, the
                        // crossings sort to [0, 4], and the sample point is (2, 1).
                        Point3d mid = new Point3d((xs[0] + xs[1]) / 2.0, midY, 0.0);

                        // Both elevations are read at the same XY point, so the loop is classed by
                        // which surface is higher there.
                        double zRef =
                            surfRef.FindElevationAtXY(mid.X, mid.Y);

                        double zTarget =
                            surfTarget.FindElevationAtXY(mid.X, mid.Y);

                        // Hangisi hole olsun?
                        // Eğer ABOVE seçildiyse → REF daha yüksek olan taraf hole olmalı
                        // Eğer BELOW seçildiyse → REF daha düşük olan taraf hole olmalı


                        double diff = zTarget - zRef; // TARGET - REF

                        // Example: zRef = 10 and zTarget = 9.5 give diff = -0.5, so the reference
                        // is higher; with ABOVE this loop becomes a hole, and with BELOW it does
                        // not.
                        bool isRefLower = diff > TOL;
                        bool isRefHigher = diff < -TOL;

                        bool shouldHole =
                            keepAbove ? isRefHigher : isRefLower;

                        if (shouldHole)
                        {
                            Point3dCollection pts = new Point3dCollection();
                            for (int i = 0; i < loop.NumberOfVertices; i++)
                                pts.Add(loop.GetPoint3dAt(i));

                            // The loop's vertices become a Hide boundary on the copy, with a
                            // mid-ordinate distance of 1.0 and the non-destructive option turned
                            // on.
                            cutSurface.BoundariesDefinition
                                .AddBoundaries(
                                    pts,
                                    1.0,
                                    SurfaceBoundaryType.Hide,
                                    true);
                        }

                        // Every contour that is read is erased, hole or not.
                        loop.Erase(); // temp kontur temizliği
                    }

                    // Cleanup
                    tinVol.Erase();
                    // The pasted contour TIN is erased before the volume surface it was built
                    // from; both are temporary.
                    vol.Erase();

                    // The copy is rebuilt once, after all hide boundaries are added, and then the
                    // transaction is committed.
                    cutSurface.Rebuild();
                    tr.Commit();
                }
            }

            // This message appears only after the commit succeeds; the early returns skip it.
            ed.WriteMessage("\nYeni surface oluşturuldu.");
        }
    }
}
