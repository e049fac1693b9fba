/*
 * Measures how far a closed plan polygon reaches from an origin along two directions.
 * ComputeAsymmetricRaySpan casts one ray per direction through RayReach and stores both distances
 * in a Span, failing if either ray meets no edge.
 */
using System;
using System.Collections.Generic;

namespace _valmeTia.SubStructureModulu.Experimental
{
    /// <summary>How far a plan section reaches from the manhole centre along the profile's left and right directions.</summary>
    internal static class ProfileManholeAssemblyProjection
    {
        internal struct PointXY { public PointXY(double x, double y) { X = x; Y = y; } public double X; public double Y; }
        internal struct AxisXY { public AxisXY(double x, double y) { X = x; Y = y; } public double X; public double Y; }
        internal struct Span { public double LeftOffset; public double RightOffset; }

        /// <summary>Distances from the origin to the polygon's edge along each axis ray; false when a ray leaves no edge behind.</summary>
        internal static bool ComputeAsymmetricRaySpan(IList<PointXY> polygon, PointXY origin, AxisXY left, AxisXY right, out Span span)
        {
            span = new Span();
            double l = RayReach(polygon, origin, left), r = RayReach(polygon, origin, right);
            if (double.IsNaN(l) || double.IsNaN(r)) return false;
            span.LeftOffset = l;
            span.RightOffset = r;
            return true;
        }

        private static double RayReach(IList<PointXY> poly, PointXY o, AxisXY axis)
        {
            double len = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y);
            // A zero-length direction or fewer than three vertices gives NaN, which makes the span
            // fail.
            if (len < 1e-12 || poly == null || poly.Count < 3) return double.NaN;
            double dx = axis.X / len, dy = axis.Y / len, best = double.NaN;
            for (int i = 0; i < poly.Count; i++)
            {
                PointXY a = poly[i], b = poly[(i + 1) % poly.Count];
                double ex = b.X - a.X, ey = b.Y - a.Y, den = dx * ey - dy * ex;
                // Edges parallel to the ray are skipped.
                if (Math.Abs(den) < 1e-12) continue;
                double t = ((a.X - o.X) * ey - (a.Y - o.Y) * ex) / den, u = ((a.X - o.X) * dy - (a.Y - o.Y) * dx) / den;
                // t is the distance along the unit ray and u the position on the edge; the
                // farthest hit wins. Example: for a square of ±1 with axis (2,0), edge x=1 gives
                // t=1 and u=0.5, so the reach is 1.
                if (t >= -1e-9 && u >= -1e-9 && u <= 1 + 1e-9 && (double.IsNaN(best) || t > best)) best = Math.Max(0.0, t);
            }
            return best;
        }
    }
}
