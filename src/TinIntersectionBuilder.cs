/*
 * Walks a closed plan outline and, between each pair of consecutive vertices, inserts the points
 * where that edge crosses a TIN triangle edge, then adds the densified outline to model space as a
 * closed lightweight polyline. Build first flattens all triangle edges into one list with their
 * plan boxes. For each outline edge it box-filters that list, intersects the survivors through
 * SegmentIntersection, and merges the sorted hits into one point list through AddUnique. Only X
 * and Y are used, so TIN elevations are dropped. The new entity is added through the caller's
 * transaction, which the caller must commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    public static class TinIntersectionBuilder
    {
        /// <summary>
        /// Distance below which two points count as the same; used as the slack in PointOnSegment
        /// and as the match distance in AddUnique and PointComparer.
        /// </summary>
        private const double TOL = 1e-6;

        /// <summary>
        /// Returns null for a missing surface or outline, fewer than two vertices, or fewer than
        /// three distinct points; otherwise returns the polyline already appended to model space.
        /// </summary>
        public static Polyline Build(
            Transaction tr,
            Database db,
            TinSurface surf,
            Polyline input,
            Editor ed)
        {
            if (surf == null || input == null || input.NumberOfVertices < 2)
                return null;

            List<Point2d> pts = new List<Point2d>();

            TinSurfaceTriangleCollection tris =
                surf.GetTriangles(false);

            // An edge shared by two triangles is added twice, once per triangle, so the same
            // crossing is found twice; the per-edge Distinct below collapses these.
            var edges =
                new List<(Point2d a, Point2d b, Extents2d box)>();

            foreach (TinSurfaceTriangle tri in tris)
            {
                Point2d p1 = To2D(tri.Vertex1.Location);
                Point2d p2 = To2D(tri.Vertex2.Location);
                Point2d p3 = To2D(tri.Vertex3.Location);

                AddEdge(edges, p1, p2);
                AddEdge(edges, p2, p3);
                AddEdge(edges, p3, p1);
            }

            // -------------------------------------------------
            // INPUT EDGE LOOP
            // -------------------------------------------------
            for (int i = 0; i < input.NumberOfVertices; i++)
            {
                Point3d p3a = input.GetPoint3dAt(i);
                // The modulo wraps the last vertex back to the first, so the closing edge is
                // processed whether or not the input is flagged Closed; with two vertices the
                // segment is walked in both directions.
                Point3d p3b =
                    input.GetPoint3dAt((i + 1) % input.NumberOfVertices);

                Point2d a = new Point2d(p3a.X, p3a.Y);
                Point2d b = new Point2d(p3b.X, p3b.Y);

                // This box lets the loop skip TIN edges that cannot reach this outline segment
                // before running the costlier line solve.
                Extents2d inputBox = MakeBox(a, b);

                List<Point2d> hits = new List<Point2d>();

                // sadece ilgili TIN edgeleri test et
                foreach (var e in edges)
                {
                    // bounding box red
                    if (!BoxesOverlap(inputBox, e.box))
                        continue;

                    Point2d ip;
                    if (SegmentIntersection(
                            a, b,
                            e.a, e.b,
                            out ip))
                    {
                        hits.Add(ip);
                    }
                }

                // start point
                AddUnique(pts, a);

                // intersection noktalar?
                hits = hits
                    .Distinct(new PointComparer(TOL))
                    .OrderBy(p => p.GetDistanceTo(a))
                    .ToList();

                // Hits are sorted by distance from a, and since all lie on segment a-b this is
                // travel order: for a=(0,0), b=(10,0), hits at x=7 and x=3 go in as 3 then 7.
                // AddUnique also drops a hit that matches any earlier point, such as a itself when
                // the outline passes exactly through a TIN vertex.
                foreach (Point2d h in hits)
                {
                    AddUnique(pts, h);
                }
            }

            // Fewer than three points cannot enclose an area, e.g. a two-vertex input that crosses
            // no triangle edges.
            if (pts.Count < 3)
                return null;

            // -------------------------------------------------
            // LWPOLYLINE CREATE
            // -------------------------------------------------
            Polyline outPoly = new Polyline();

            for (int i = 0; i < pts.Count; i++)
            {
                // Zero bulge and zero widths give straight, thin segments in the same order as
                // pts.
                outPoly.AddVertexAt(i, pts[i], 0, 0, 0);
            }

            outPoly.Closed = true;

            BlockTable bt =
                tr.GetObject(db.BlockTableId,
                OpenMode.ForRead) as BlockTable;

            BlockTableRecord ms =
                tr.GetObject(
                    bt[BlockTableRecord.ModelSpace],
                    OpenMode.ForWrite)
                as BlockTableRecord;

            // AddNewlyCreatedDBObject with true registers the entity with the transaction, so a
            // commit keeps it and an abort discards it.
            ms.AppendEntity(outPoly);
            tr.AddNewlyCreatedDBObject(
                outPoly,
                true);

            ed.WriteMessage(
                $"\n[INT-FAST] Vertex: {outPoly.NumberOfVertices}");

            return outPoly;
        }

        // =================================================
        // HELPERS
        // =================================================

        private static void AddEdge(
            List<(Point2d a, Point2d b, Extents2d box)> list,
            Point2d a,
            Point2d b)
        {
            // The box is computed once per edge, so the filter does not rebuild it for each
            // outline edge.
            list.Add((a, b, MakeBox(a, b)));
        }

        private static Extents2d MakeBox(
            Point2d a,
            Point2d b)
        {
            // Min and max are taken per axis, so the order of a and b does not matter.
            return new Extents2d(
                new Point2d(
                    Math.Min(a.X, b.X),
                    Math.Min(a.Y, b.Y)),
                new Point2d(
                    Math.Max(a.X, b.X),
                    Math.Max(a.Y, b.Y)));
        }

        private static bool BoxesOverlap(
            Extents2d a,
            Extents2d b)
        {
            // Separating-axis test on X and Y. Boxes that only touch count as overlapping, so a
            // TIN edge ending exactly on the outline segment is still tested.
            return !(
                a.MaxPoint.X < b.MinPoint.X ||
                a.MinPoint.X > b.MaxPoint.X ||
                a.MaxPoint.Y < b.MinPoint.Y ||
                a.MinPoint.Y > b.MaxPoint.Y);
        }

        // =================================================
        // Segment intersection
        // =================================================
        private static bool SegmentIntersection(
            Point2d p1,
            Point2d p2,
            Point2d p3,
            Point2d p4,
            out Point2d ip)
        {
            // Writes each segment's line as A·x + B·y = C and solves both with Cramer's rule:
            // (0,0)-(2,2) and (0,2)-(2,0) give A1=2, B1=-2, C1=0, A2=-2, B2=-2, C2=-4, det=-8, so
            // x=-8/-8=1 and y=-8/-8=1. ip is set first because an out parameter must be assigned
            // on every return path.
            ip = new Point2d();

            double A1 = p2.Y - p1.Y;
            double B1 = p1.X - p2.X;
            double C1 = A1 * p1.X + B1 * p1.Y;

            double A2 = p4.Y - p3.Y;
            double B2 = p3.X - p4.X;
            double C2 = A2 * p3.X + B2 * p3.Y;

            // A near-zero determinant means parallel or collinear lines. These report no hit, so
            // an outline edge lying along a TIN edge adds no points from that edge.
            double det = A1 * B2 - A2 * B1;

            // parallel
            if (Math.Abs(det) < 1e-12)
                return false;

            double x =
                (B2 * C1 - B1 * C2) / det;

            double y =
                (A1 * C2 - A2 * C1) / det;

            ip =
                new Point2d(
                    x,
                    y);

            // The solved point already lies on both infinite lines, so checking that it falls
            // inside each segment's box is enough to place it on both segments.
            if (!PointOnSegment(
                    ip,
                    p1,
                    p2))
                return false;

            if (!PointOnSegment(
                    ip,
                    p3,
                    p4))
                return false;

            return true;
        }

        private static bool PointOnSegment(
            Point2d p,
            Point2d a,
            Point2d b)
        {
            // Bounds are inclusive and widened by TOL, so crossings at segment endpoints survive
            // floating-point error.
            return
                p.X >= Math.Min(a.X, b.X) - TOL &&
                p.X <= Math.Max(a.X, b.X) + TOL &&
                p.Y >= Math.Min(a.Y, b.Y) - TOL &&
                p.Y <= Math.Max(a.Y, b.Y) + TOL;
        }

        private static void AddUnique(
            List<Point2d> pts,
            Point2d p)
        {
            // Scans every accepted point, so a point within TOL of any earlier one is dropped, not
            // only one matching the last; each call costs time linear in the list length.
            foreach (Point2d q in pts)
            {
                if (q.GetDistanceTo(p)
                    < TOL)
                    return;
            }

            pts.Add(p);
        }

        private static Point2d To2D(
            Point3d p)
        {
            // Keeps X and Y and drops Z.
            return new Point2d(
                p.X,
                p.Y);
        }

        // =================================================
        // EQUALITY
        // =================================================
        private class PointComparer :
            IEqualityComparer<Point2d>
        {
            private double _tol;

            public PointComparer(
                double tol)
            {
                _tol = tol;
            }

            public bool Equals(
                Point2d a,
                Point2d b)
            {
                // Points closer than _tol are equal. This is not transitive: with 0, 0.6e-6 and
                // 1.2e-6 the outcome depends on order, and Distinct keeps the first of each group.
                return
                    a.GetDistanceTo(b)
                    < _tol;
            }

            /// <summary>
            /// A tolerance equality cannot have a consistent hash other than a constant, so every
            /// point shares one bucket and Distinct compares each point with Equals.
            /// </summary>
            public int GetHashCode(
                Point2d p)
            {
                return 0;
            }
        }
    }
}
