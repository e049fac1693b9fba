/*
 * Builds the same kind of densified closed outline as TinIntersectionBuilder, but reads the
 * surface triangles again for each outline edge. Triangles whose plan extents miss the outline's
 * overall box are skipped, and each remaining triangle's three edges are tested through CheckEdge.
 * Each edge's hits are de-duplicated by rounding to five decimals, ordered from the edge's start,
 * and appended after that start vertex. RemoveDuplicates then applies the same rounding key to the
 * whole list before the polyline is added through the caller's transaction. VKey separately snaps
 * 3D points to a thousandth grid for equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;

namespace _valmeTia
{
    public static class TinSegmentIntersectionBuilder
    {
        /// <summary>
        /// Slack used by PointOnSegment; it is coarser than the five-decimal rounding used for
        /// duplicates.
        /// </summary>
        private const double TOL = 0.0001;

        /// <summary>
        /// Returns null for a missing surface or outline, or when fewer than three points remain
        /// before or after duplicate removal.
        /// </summary>
        public static Polyline Build(
            Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Database db,
            Autodesk.Civil.DatabaseServices.TinSurface surf,
            Polyline userPoly,
            Editor ed)
        {
            if (surf == null || userPoly == null)
                return null;

            List<Point2d> intersectionPoints = new List<Point2d>();

            // Plan extents of the whole outline prefilter triangles; a triangle enters only if its
            // own plan extents overlap the box.
            var box = userPoly.GeometricExtents;

            // Counts per-edge hits before RemoveDuplicates, so the reported number can include
            // points that are later dropped.
            int intersectionVertexCount = 0;

            for (int i = 0; i < userPoly.NumberOfVertices; i++)
            {
                Point3d pA = userPoly.GetPoint3dAt(i);
                // The modulo wraps the last vertex to the first, so the closing edge is always
                // included.
                Point3d pB = userPoly.GetPoint3dAt((i + 1) % userPoly.NumberOfVertices);

                Point2d A2D = new Point2d(pA.X, pA.Y);
                Point2d B2D = new Point2d(pB.X, pB.Y);

                List<Point2d> intersectionsOnEdge = new List<Point2d>();

                // The filter uses the whole outline's extents rather than this edge's, so every
                // triangle near the outline is tested against every edge.
                foreach (var tri in surf.GetTriangles(false))
                {
                    if (!TriangleInBBox(tri, box)) continue;

                    CheckEdge(A2D, B2D, tri.Vertex1.Location, tri.Vertex2.Location, intersectionsOnEdge);
                    CheckEdge(A2D, B2D, tri.Vertex2.Location, tri.Vertex3.Location, intersectionsOnEdge);
                    CheckEdge(A2D, B2D, tri.Vertex3.Location, tri.Vertex1.Location, intersectionsOnEdge);
                }

                // Duplicate temizliği (yuvarlama ile)
                intersectionsOnEdge = intersectionsOnEdge
                    .GroupBy(p => $"{Math.Round(p.X, 5)}_{Math.Round(p.Y, 5)}")
                    .Select(g => g.First())
                    .ToList();

                // All hits lie on A2D-B2D, so their distance from A2D gives their order along the
                // edge.
                intersectionsOnEdge = intersectionsOnEdge.OrderBy(p => p.GetDistanceTo(A2D)).ToList();

                // The start vertex is added unconditionally; any repeats are removed by the global
                // pass.
                intersectionPoints.Add(A2D);
                foreach (var p in intersectionsOnEdge)
                {
                    intersectionPoints.Add(p);
                    intersectionVertexCount++;
                }
            }

            if (intersectionPoints.Count < 3)
                return null;

            // Points that share X and Y to five decimals are grouped and the first of each is
            // kept, preserving vertex order. Points just across a rounding boundary stay separate,
            // e.g. 1.000004 becomes 1.00000 but 1.000006 becomes 1.00001.
            intersectionPoints = RemoveDuplicates(intersectionPoints);

            if (intersectionPoints.Count < 3)
                return null;

            Polyline outPoly = new Polyline();

            for (int i = 0; i < intersectionPoints.Count; i++)
            {
                outPoly.AddVertexAt(i, intersectionPoints[i], 0, 0, 0);
            }
            outPoly.Closed = true;

            // Ekle
            BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

            ms.AppendEntity(outPoly);
            tr.AddNewlyCreatedDBObject(outPoly, true);

            ed.WriteMessage($"\n[TIN-INT] Intersection vertex: {intersectionVertexCount}");
            return outPoly;
        }

        // -------------------------------
        // Segment-triangle edge intersection
        // -------------------------------
        private static void CheckEdge(Point2d A, Point2d B,
                                      Point3d v1, Point3d v2,
                                      List<Point2d> hits)
        {
            // TIN vertex elevations are dropped, so the test is purely in plan.
            Point2d t1 = new Point2d(v1.X, v1.Y);
            Point2d t2 = new Point2d(v2.X, v2.Y);

            if (SegmentIntersection(A, B, t1, t2, out Point2d ip))
            {
                hits.Add(ip);
            }
        }

        private static bool SegmentIntersection(Point2d p1, Point2d p2, Point2d p3, Point2d p4, out Point2d ip)
        {
            ip = new Point2d();

            double A1 = p2.Y - p1.Y;
            double B1 = p1.X - p2.X;
            double C1 = A1 * p1.X + B1 * p1.Y;

            double A2 = p4.Y - p3.Y;
            double B2 = p3.X - p4.X;
            double C2 = A2 * p3.X + B2 * p3.Y;

            double det = A1 * B2 - A2 * B1;
            // Parallel or collinear edges give no hit. The determinant has units of length
            // squared, so this threshold acts differently at different coordinate scales.
            if (Math.Abs(det) < 1e-9) return false; // paralel

            double x = (B2 * C1 - B1 * C2) / det;
            double y = (A1 * C2 - A2 * C1) / det;
            ip = new Point2d(x, y);

            if (!PointOnSegment(ip, p1, p2)) return false;
            if (!PointOnSegment(ip, p3, p4)) return false;

            return true;
        }

        private static bool PointOnSegment(Point2d p, Point2d a, Point2d b)
        {
            double minX = Math.Min(a.X, b.X) - TOL;
            double maxX = Math.Max(a.X, b.X) + TOL;
            double minY = Math.Min(a.Y, b.Y) - TOL;
            double maxY = Math.Max(a.Y, b.Y) + TOL;
            return p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY;
        }

        /// <summary>
        /// A triangle is kept when its plan extents overlap the outline's box, even if all its
        /// vertices lie outside the box.
        /// </summary>
        private static bool TriangleInBBox(Autodesk.Civil.DatabaseServices.TinSurfaceTriangle tri, Extents3d box)
        {
            // Bounds are inclusive and compare X and Y only; the box's Z range is ignored.
            Point3d v1 = tri.Vertex1.Location, v2 = tri.Vertex2.Location, v3 = tri.Vertex3.Location;
            return Math.Max(v1.X, Math.Max(v2.X, v3.X)) >= box.MinPoint.X &&
                   Math.Min(v1.X, Math.Min(v2.X, v3.X)) <= box.MaxPoint.X &&
                   Math.Max(v1.Y, Math.Max(v2.Y, v3.Y)) >= box.MinPoint.Y &&
                   Math.Min(v1.Y, Math.Min(v2.Y, v3.Y)) <= box.MaxPoint.Y;
        }

        /// <summary>
        /// Inclusive plan-only test; Z is ignored.
        /// </summary>
        private static bool PointInBBox(Point3d p, Extents3d box)
        {
            return p.X >= box.MinPoint.X && p.X <= box.MaxPoint.X &&
                   p.Y >= box.MinPoint.Y && p.Y <= box.MaxPoint.Y;
        }

        private static List<Point2d> RemoveDuplicates(List<Point2d> pts)
        {
            // The string key is used only for grouping, so the culture-dependent number format
            // does not change which points match.
            return pts.GroupBy(p => $"{Math.Round(p.X, 5)}_{Math.Round(p.Y, 5)}")
                      .Select(g => g.First())
                      .ToList();
        }
    }

    /// <summary>
    /// Snaps a point to integer thousandths for exact equality. The cast truncates toward zero, so
    /// 1.2345 and 1.2349 both give 1234, while -0.0005 and 0.0005 both give 0, which makes the cell
    /// around zero twice as wide.
    /// </summary>
    internal struct VKey : IEquatable<VKey>
    {
        public long X;
        public long Y;
        public long Z;

        public VKey(Point3d p)
        {
            X = (long)(p.X * 1000);
            Y = (long)(p.Y * 1000);
            Z = (long)(p.Z * 1000);
        }

        public bool Equals(VKey other)
            => X == other.X &&
               Y == other.Y &&
               Z == other.Z;

        /// <summary>
        /// Shifting Y and Z before the XOR mixes the components; collisions only cost speed,
        /// because Equals makes the final decision.
        /// </summary>
        public override int GetHashCode()
            => unchecked((int)(X ^ (Y << 1) ^ (Z << 2)));
    }
}
