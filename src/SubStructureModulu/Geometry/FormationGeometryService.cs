/*
 * Plan-view polygon tools for excavation outlines. Area and offsetting delegate to
 * ExcavationFormationGeometryService; the rest read only X and Y, and carry or interpolate Z on
 * the points they make. Rings close implicitly, with the last vertex joining the first by index
 * wrap-around, so a repeated closing vertex adds a zero-length edge. ConvexHull and
 * ClipOpenPolylineOutsidePolygon build on RemoveNearDuplicates, Cross, the inside and boundary
 * tests and TryIntersect, and SegmentDistanceService reuses DistancePointToSegment2D.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.SubStructureModulu.Domain;

namespace _valmeTia.SubStructureModulu.Geometry
{
    /// <summary>Plan (XY) polygon helpers of the excavation formation; Z is carried along where a point is kept.</summary>
    public static class FormationGeometryService
    {
        public static double SignedArea(IList<InfraPoint3> pts) => ExcavationFormationGeometryService.SignedArea(pts);

        public static InfraPoint3 Centroid(IList<InfraPoint3> pts)
        {
            // Null or empty input gives the origin. Otherwise the result is the plain vertex
            // average, so densifying one edge pulls it toward that edge.
            if (pts == null || pts.Count == 0) return new InfraPoint3(0, 0, 0);
            return new InfraPoint3(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
        }

        /// <summary>Counter-clockwise hull (monotone chain); points closer than tol count as one.</summary>
        public static List<InfraPoint3> ConvexHull(IList<InfraPoint3> pts, double tol)
        {
            // RemoveNearDuplicates compares only neighbours in this X-then-Y order, so close
            // points merge only when the sort leaves them adjacent.
            var p = RemoveNearDuplicates(pts.OrderBy(a => a.X).ThenBy(a => a.Y).ToList(), tol);
            // Fewer than three distinct points come back sorted, not as a hull.
            if (p.Count < 3) return p;
            var hull = new List<InfraPoint3>();
            // Pass 0 builds the lower chain left to right and pass 1 the upper chain right to
            // left. A turn with Cross <= 0 is popped, so collinear points are left out. Each pass
            // drops its last point because that point begins the other chain.
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (var pt in pass == 0 ? p : Enumerable.Reverse(p))
                {
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], pt) <= 0) hull.RemoveAt(hull.Count - 1);
                    hull.Add(pt);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }

        /// <summary>Adds points along each edge of a closed ring so that no gap is longer than maxSpacing.</summary>
        public static List<InfraPoint3> DensifyClosed(IList<InfraPoint3> ring, double maxSpacing)
        {
            var result = new List<InfraPoint3>();
            for (int i = 0; i < ring.Count; i++)
            {
                var a = ring[i]; var b = ring[(i + 1) % ring.Count];
                // Example: an edge 2.5 long with maxSpacing 1 gives n = 3 and points at 0, 1/3 and
                // 2/3 of it. The end vertex is added as the next edge's start, so no vertex
                // repeats. A zero-length edge still yields its start point.
                int n = Math.Max(1, (int)Math.Ceiling(a.Distance2DTo(b) / maxSpacing));
                for (int k = 0; k < n; k++)
                    result.Add(new InfraPoint3(a.X + (b.X - a.X) * k / n, a.Y + (b.Y - a.Y) * k / n, a.Z + (b.Z - a.Z) * k / n));
            }
            return result;
        }

        /// <summary>The ring grown outwards by distance (mitred corners), all points at elevation z.</summary>
        public static List<InfraPoint3> OffsetPolygon(IList<InfraPoint3> ring, double distance, double z)
            => ExcavationFormationGeometryService.OffsetClosedPolygon(ring, Math.Max(0.0, distance)).Select(p => new InfraPoint3(p.X, p.Y, z)).ToList();

        /// <summary>
        /// Even-odd ray test toward +X. A point on an edge may fall either way, so callers pair
        /// this with IsPointOnPolygonBoundary.
        /// </summary>
        public static bool PointInPolygon(InfraPoint3 p, IList<InfraPoint3> ring)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y) &&
                    p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
            return inside;
        }

        public static bool IsPointOnPolygonBoundary(InfraPoint3 p, IList<InfraPoint3> ring, double tol)
        {
            for (int i = 0; i < ring.Count; i++)
                if (DistancePointToSegment2D(p, ring[i], ring[(i + 1) % ring.Count], out _) <= tol) return true;
            return false;
        }

        /// <summary>Plan distance from p to segment ab; t is the position of the nearest point along ab (0..1).</summary>
        public static double DistancePointToSegment2D(InfraPoint3 p, InfraPoint3 a, InfraPoint3 b, out double t)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
            // t is clamped to the segment; a degenerate segment gives t = 0 and the distance to a.
            t = len2 <= 1e-18 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            double qx = a.X + t * dx - p.X, qy = a.Y + t * dy - p.Y;
            return Math.Sqrt(qx * qx + qy * qy);
        }

        /// <summary>The pieces of an open polyline that lie outside the ring (cut where the line crosses the ring).</summary>
        public static List<List<InfraPoint3>> ClipOpenPolylineOutsidePolygon(IList<InfraPoint3> line, IList<InfraPoint3> ring, double tol)
        {
            var pieces = new List<List<InfraPoint3>>();
            List<InfraPoint3> current = null;
            for (int i = 0; i < line.Count; i++)
            {
                var a = line[i];
                // Points within tol of the ring's edge count as outside.
                bool aOut = !PointInPolygon(a, ring) || IsPointOnPolygonBoundary(a, ring, tol);
                // An outside point starts or extends the open piece unless it lies within tol of
                // that piece's last point.
                if (aOut) { if (current == null) { current = new List<InfraPoint3>(); pieces.Add(current); } if (current.Count == 0 || current[current.Count - 1].Distance2DTo(a) > tol) current.Add(a); }
                if (i == line.Count - 1) break;
                var b = line[i + 1];
                var cuts = new List<double>();
                for (int k = 0; k < ring.Count; k++)
                    if (TryIntersect(a, b, ring[k], ring[(k + 1) % ring.Count], out double s)) cuts.Add(s);
                // Crossings are sorted along ab. Each one closes the open outside piece, or starts
                // a new piece at the crossing if none is open.
                cuts.Sort();
                foreach (double s in cuts)
                {
                    var c = new InfraPoint3(a.X + (b.X - a.X) * s, a.Y + (b.Y - a.Y) * s, a.Z + (b.Z - a.Z) * s);
                    if (current != null) { current.Add(c); current = null; }
                    else { current = new List<InfraPoint3> { c }; pieces.Add(current); }
                }
                bool bOut = !PointInPolygon(b, ring) || IsPointOnPolygonBoundary(b, ring, tol);
                // Reaching an inside point ends any open piece.
                if (!bOut) current = null;
            }
            // Pieces with a single point are dropped.
            return pieces.Where(x => x.Count >= 2).ToList();
        }

        public static List<InfraPoint3> RemoveNearDuplicates(IList<InfraPoint3> pts, double tol)
        {
            var result = new List<InfraPoint3>();
            foreach (var p in pts)
                if (result.Count == 0 || result[result.Count - 1].Distance2DTo(p) > tol) result.Add(p);
            // A last point within tol of the first is dropped as the ring's closing repeat.
            if (result.Count > 1 && result[0].Distance2DTo(result[result.Count - 1]) <= tol) result.RemoveAt(result.Count - 1);
            return result;
        }

        private static double Cross(InfraPoint3 o, InfraPoint3 a, InfraPoint3 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        private static bool TryIntersect(InfraPoint3 a, InfraPoint3 b, InfraPoint3 c, InfraPoint3 d, out double s)
        {
            s = 0;
            double rx = b.X - a.X, ry = b.Y - a.Y, qx = d.X - c.X, qy = d.Y - c.Y;
            double den = rx * qy - ry * qx;
            if (Math.Abs(den) < 1e-12) return false;
            s = ((c.X - a.X) * qy - (c.Y - a.Y) * qx) / den;
            double u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / den;
            // s must lie strictly inside the segment, so crossings at its end points are left to
            // the vertex tests; u may touch the ring edge's ends.
            return s > 1e-9 && s < 1 - 1e-9 && u >= 0 && u <= 1;
        }
    }

    /// <summary>Shortest plan distance between two segments.</summary>
    public static class SegmentDistanceService
    {
        public static double Distance2D(InfraPoint3 a0, InfraPoint3 a1, InfraPoint3 b0, InfraPoint3 b1)
        {
            double ax = a1.X - a0.X, ay = a1.Y - a0.Y, bx = b1.X - b0.X, by = b1.Y - b0.Y;
            double den = ax * by - ay * bx;
            // Crossing segments are at distance 0. Otherwise, including the parallel case, the
            // result is the least of the four end-point-to-segment distances.
            if (Math.Abs(den) > 1e-12)
            {
                double s = ((b0.X - a0.X) * by - (b0.Y - a0.Y) * bx) / den, u = ((b0.X - a0.X) * ay - (b0.Y - a0.Y) * ax) / den;
                if (s >= 0 && s <= 1 && u >= 0 && u <= 1) return 0.0;
            }
            return Math.Min(Math.Min(FormationGeometryService.DistancePointToSegment2D(a0, b0, b1, out _), FormationGeometryService.DistancePointToSegment2D(a1, b0, b1, out _)),
                            Math.Min(FormationGeometryService.DistancePointToSegment2D(b0, a0, a1, out _), FormationGeometryService.DistancePointToSegment2D(b1, a0, a1, out _)));
        }
    }
}
