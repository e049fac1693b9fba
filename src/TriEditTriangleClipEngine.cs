/*
 * Finds where the segments of a polyline outline cross the triangle edges of a TIN surface and
 * returns those crossing points at terrain elevation. BuildCutVertices pairs every outline segment
 * with every triangle edge. TestEdge intersects each pair in plan (XY only) and lifts each hit to
 * the surface elevation. RemoveDuplicates then collapses hits that repeat.
 */
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System.Windows.Forms;

namespace _valmeTia
{
    static class TriEditTriangleClipEngine
    {
        public static Point3dCollection BuildCutVertices(TinSurface surf, Polyline poly)
        {
            Point3dCollection result = new Point3dCollection();
            TinSurfaceTriangleCollection triColl = surf.GetTriangles(false);

            int count = poly.NumberOfVertices;

            // poligon kenarları
            for (int i = 0; i < count; i++)
            {
                Point3d p1 = poly.GetPoint3dAt(i);
                // The modulo wraps the last vertex back to vertex 0, so the closing segment is
                // tested even when the polyline is not flagged closed. A polyline with no vertices
                // skips the loop and yields an empty collection.
                Point3d p2 = poly.GetPoint3dAt((i + 1) % count);

                LineSegment2d cutSeg = new LineSegment2d(
                    new Point2d(p1.X, p1.Y),
                    new Point2d(p2.X, p2.Y)
                );

                // üçgen kenarları
                foreach (TinSurfaceTriangle tri in triColl)
                {
                    Point3d a = tri.Vertex1.Location;
                    Point3d b = tri.Vertex2.Location;
                    Point3d c = tri.Vertex3.Location;

                    // Neighbouring triangles share edges, so the same crossing is usually found
                    // once per triangle; RemoveDuplicates removes these repeats.
                    TestEdge(cutSeg, a, b, surf, result);
                    TestEdge(cutSeg, b, c, surf, result);
                    TestEdge(cutSeg, c, a, surf, result);
                }
            }

            return RemoveDuplicates(result);
        }

        static void TestEdge(
            LineSegment2d cut,
            Point3d a,
            Point3d b,
            TinSurface surf,
            Point3dCollection result)
        {
            LineSegment2d s2 = new LineSegment2d(
                new Point2d(a.X, a.Y),
                new Point2d(b.X, b.Y)
            );

            Point2d[] ints = cut.IntersectWith(s2);

            if (ints == null || ints.Length == 0)
                return;

            foreach (var ip in ints)
            {
                // 🔥 Surface'daki terrain yükseklik değerini bul
                double z = surf.FindElevationAtXY(ip.X, ip.Y);

                result.Add(new Point3d(ip.X, ip.Y, z));
            }
        }

        static Point3dCollection RemoveDuplicates(Point3dCollection pts)
        {
            Point3dCollection temp = new Point3dCollection();
            // A point is dropped when its 3D distance to an already kept point is under 0.001; for
            // example, (10.0005,5,2) after (10,5,2) is 0.0005 away and is skipped. The first
            // occurrence wins and input order is kept.
            double tol = 0.001;

            foreach (Point3d p in pts)
            {
                bool found = false;

                foreach (Point3d q in temp)
                {
                    if (p.DistanceTo(q) < tol)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    temp.Add(p);
            }

            return temp;
        }
    }
}
