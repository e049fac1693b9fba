/*
 * Static 2D helpers that flatten a Polyline3d into an XY Polyline, list its vertices as 3D points
 * at a chosen Z, and compute a signed shoelace area and centroid. The centroid is checked with a
 * ray-casting point-in-polygon test and falls back to the extents center. The largest-area picker
 * reuses the same area routine, so each of these treats the polyline's vertices as a closed ring
 * whether or not its Closed flag is set.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

/*
 * Düzlem koordinatlarda (2D) geometri yardımcıları.
 * - Polyline3d → 2D Polyline dönüştürme
 * - (x,y,z=0) noktalar
 * - Alan hesabı (shoelace), centroid
 * - Nokta-içinde-poligon (en büyük alanlı/ dış sınır seçimi için)
 */
namespace _valmeTia
{
    internal static class GeometryEngine
    {
        // Polyline3d -> Polyline (XY)
        public static Polyline Polyline3dTo2d(Polyline3d pl3d, Transaction tr)
        {
            // Each vertex is read through the caller's transaction; Z, bulge and widths are
            // dropped, so arcs become straight segments, and entries that are not PolylineVertex3d
            // are skipped. The returned Polyline is new and not added to any database.
            if (pl3d == null) return null;
            var pline = new Polyline();
            int i = 0;
            foreach (ObjectId id in pl3d)
            {
                var pv = tr.GetObject(id, OpenMode.ForRead) as PolylineVertex3d;
                if (pv == null) continue;
                pline.AddVertexAt(i++, new Point2d(pv.Position.X, pv.Position.Y), 0.0, 0.0, 0.0);
            }
            pline.Closed = pl3d.Closed;
            return pline;
        }

        // 2D Polyline -> Point3dCollection (z opsiyonel)
        public static Point3dCollection ToPoint3dCollectionXY(Polyline pl2d, double z = 0.0)
        {
            var pts = new Point3dCollection();
            if (pl2d == null) return pts;
            for (int i = 0; i < pl2d.NumberOfVertices; i++)
            {
                var p = pl2d.GetPoint2dAt(i);
                pts.Add(new Point3d(p.X, p.Y, z));
            }
            return pts;
        }

        // Shoelace (alan) – işaretli alan: +CCW, -CW
        public static double SignedArea2D(Polyline pl)
        {
            if (pl == null || pl.NumberOfVertices < 3) return 0.0;
            double a = 0.0;
            int n = pl.NumberOfVertices;
            for (int i = 0; i < n; i++)
            {
                var p1 = pl.GetPoint2dAt(i);
                // The modulo wraps the last vertex back to the first, e.g. with n = 4, i = 3 pairs
                // with 0. For the CCW unit square (0,0),(1,0),(1,1),(0,1) the cross terms are 0,
                // 1, 1, 0, so the area is 0.5 * 2 = 1.
                var p2 = pl.GetPoint2dAt((i + 1) % n);
                a += (p1.X * p2.Y - p2.X * p1.Y);
            }
            return 0.5 * a;
        }

        // Ağırlık merkezi (polygon centroid). Hatalıysa BBox merkezi ile geri dön.
        public static Point2d Centroid2D(Polyline pl)
        {
            if (pl == null || pl.NumberOfVertices < 3) return new Point2d(0, 0);

            double A = SignedArea2D(pl);
            double absA = Math.Abs(A);
            // A near-zero area (collinear or repeated points) would make the division by 6A below
            // blow up, so the extents center is used instead.
            if (absA < 1e-12) return BBoxCenter(pl);

            double cx = 0.0, cy = 0.0;
            int n = pl.NumberOfVertices;
            for (int i = 0; i < n; i++)
            {
                var p1 = pl.GetPoint2dAt(i);
                var p2 = pl.GetPoint2dAt((i + 1) % n);
                double cross = (p1.X * p2.Y - p2.X * p1.Y);
                cx += (p1.X + p2.X) * cross;
                cy += (p1.Y + p2.Y) * cross;
            }

            // Dividing by the signed area cancels the sign that the sums take on, so clockwise and
            // counter-clockwise rings give the same point.
            double f = 1.0 / (6.0 * A);
            cx *= f; cy *= f;

            var candidate = new Point2d(cx, cy);
            // For a concave shape such as an L, the area centroid can fall outside the outline,
            // which is why the bounding-box center is returned in that case.
            if (!IsPointInPolygon(pl, candidate))
                return BBoxCenter(pl);
            return candidate;
        }

        // Geometrik genişlik merkezi
        public static Point2d BBoxCenter(Polyline pl)
        {
            var ext = pl.GeometricExtents;
            double cx = (ext.MinPoint.X + ext.MaxPoint.X) * 0.5;
            double cy = (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5;
            return new Point2d(cx, cy);
        }

        // Noktayı poligonun içinde mi? (ray casting)
        public static bool IsPointInPolygon(Polyline poly, Point2d pt)
        {
            if (poly == null || poly.NumberOfVertices < 3) return false;
            bool inside = false;
            int n = poly.NumberOfVertices;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var pi = poly.GetPoint2dAt(i);
                var pj = poly.GetPoint2dAt(j);
                // The edge counts only if it straddles the point's Y, so the division runs only
                // when pi.Y and pj.Y differ. Each crossing to the right of the point toggles the
                // result, making an odd count mean inside.
                bool inter = ((pi.Y > pt.Y) != (pj.Y > pt.Y)) &&
                             (pt.X < (pj.X - pi.X) * (pt.Y - pi.Y) / (pj.Y - pi.Y + 1e-30) + pi.X);
                if (inter) inside = !inside;
            }
            return inside;
        }

        // Verilen sınırlardan en büyük mutlak alanlıyı seçer
        public static Polyline PickLargestArea(IReadOnlyList<Polyline> borders)
        {
            if (borders == null || borders.Count == 0) return null;
            Polyline best = null;
            // Starting at double.MinValue lets the first usable polyline win even with zero area.
            // On ties the earlier one is kept, and null comes back if none has three or more
            // vertices.
            double bestA = double.MinValue;
            foreach (var pl in borders)
            {
                if (pl == null || pl.NumberOfVertices < 3) continue;
                double a = Math.Abs(GeometryEngine.SignedArea2D(pl));
                if (a > bestA) { bestA = a; best = pl; }
            }
            return best;
        }
    }
}
