using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;


namespace _valmeTia
{
    internal static class TriEditSurfaceCutLineEngine
    {
        /// <summary>
        /// Intersects each polyline segment with every triangle edge in XY and gives each hit the
        /// surface elevation; output is in segment order, each crossing once (an edge shared by two
        /// triangles or a hit on a vertex is found again).
        /// </summary>
        public static Point3dCollection BuildCutVertices(TinSurface surf, Polyline poly)
        {
            Point3dCollection pts = new Point3dCollection();

            // Bounding box hızlı filtre
            Extents3d ext = poly.GeometricExtents;
            double minX = ext.MinPoint.X, minY = ext.MinPoint.Y;
            double maxX = ext.MaxPoint.X, maxY = ext.MaxPoint.Y;

            TinSurfaceTriangleCollection tris = surf.GetTriangles(false);
            int n = poly.NumberOfVertices;

            for (int i = 0; i < (poly.Closed ? n : n - 1); i++)
            {
                Point3d p1 = poly.GetPoint3dAt(i);
                // The modulo adds the closing segment from the last vertex to the first of a
                // closed polyline.
                Point3d p2 = poly.GetPoint3dAt((i + 1) % n);
                LineSegment2d cutSeg = new LineSegment2d(
                    new Point2d(p1.X, p1.Y),
                    new Point2d(p2.X, p2.Y));

                foreach (TinSurfaceTriangle tri in tris)
                {
                    Point3d a = tri.Vertex1.Location;
                    Point3d b = tri.Vertex2.Location;
                    Point3d c = tri.Vertex3.Location;

                    // BoundingBox filtre
                    if (!TriangleInBox(a, b, c, minX, minY, maxX, maxY)) continue;

                    TestEdge(cutSeg, a, b, surf, pts);
                    TestEdge(cutSeg, b, c, surf, pts);
                    TestEdge(cutSeg, c, a, surf, pts);
                }
            }
            return pts;
        }

        private static bool TriangleInBox(Point3d p1, Point3d p2, Point3d p3,
                                          double minX, double minY, double maxX, double maxY)
        {
            double tMinX = System.Math.Min(p1.X, System.Math.Min(p2.X, p3.X));
            double tMaxX = System.Math.Max(p1.X, System.Math.Max(p2.X, p3.X));
            double tMinY = System.Math.Min(p1.Y, System.Math.Min(p2.Y, p3.Y));
            double tMaxY = System.Math.Max(p1.Y, System.Math.Max(p2.Y, p3.Y));
            return tMaxX >= minX && tMinX <= maxX && tMaxY >= minY && tMinY <= maxY;
        }

        private static void TestEdge(LineSegment2d cutSeg,
                                     Point3d a, Point3d b,
                                     TinSurface surf,
                                     Point3dCollection pts)
        {
            LineSegment2d triSeg = new LineSegment2d(
                new Point2d(a.X, a.Y),
                new Point2d(b.X, b.Y));

            // Collinear overlap or no crossing gives null or an empty array, and nothing is added.
            Point2d[] hits = cutSeg.IntersectWith(triSeg);
            if (hits == null || hits.Length == 0) return;

            foreach (Point2d hp in hits)
            {
                bool seen = false;
                foreach (Point3d q in pts) seen |= new Point2d(q.X, q.Y).GetDistanceTo(hp) < 1e-9;
                if (seen) continue;
                // The elevation is sampled from the surface at the hit point instead of
                // interpolated along the triangle edge.
                double z = surf.FindElevationAtXY(hp.X, hp.Y);
                pts.Add(new Point3d(hp.X, hp.Y, z));
            }
        }
    }
}
