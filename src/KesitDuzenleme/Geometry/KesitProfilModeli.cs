using System;
using System.Collections.Generic;

namespace _valmeTia.KesitDuzenleme.Geometry
{
    /// <summary>One point of a cross-section profile: offset from the axis and elevation.</summary>
    public sealed class KesitNoktasi
    {
        public KesitNoktasi(double offset, double elevation)
        {
            Offset = offset;
            Elevation = elevation;
        }

        public double Offset { get; set; }
        public double Elevation { get; set; }
    }

    /// <summary>A section profile of one source surface at one station, points sorted by offset.</summary>
    public sealed class KesitProfilModeli
    {
        public KesitProfilModeli()
        {
            Noktalar = new List<KesitNoktasi>();
            SourceIndex = -1;
        }

        public List<KesitNoktasi> Noktalar { get; private set; }
        public int SourceIndex { get; set; }
        public string SourceKey { get; set; }
        public string SourceName { get; set; }
        public double Station { get; set; }
        public bool IsSynthetic { get; set; }
    }

    /// <summary>Intersections of section profiles: elevation at an offset and a ray against a profile.</summary>
    public sealed class KesitKesisimServisi
    {
        public bool TryInterpolateElevation(KesitProfilModeli profile, double offset, double tolerance, out double elevation)
        {
            elevation = 0.0;
            if (profile == null || profile.Noktalar.Count == 0) return false;
            List<KesitNoktasi> p = profile.Noktalar;
            for (int i = 0; i < p.Count; i++)
            {
                if (Math.Abs(p[i].Offset - offset) <= tolerance) { elevation = p[i].Elevation; return true; }
                if (i == 0) continue;
                double a = Math.Min(p[i - 1].Offset, p[i].Offset), b = Math.Max(p[i - 1].Offset, p[i].Offset);
                if (offset < a || offset > b || b - a <= tolerance) continue;
                double t = (offset - p[i - 1].Offset) / (p[i].Offset - p[i - 1].Offset);
                elevation = p[i - 1].Elevation + t * (p[i].Elevation - p[i - 1].Elevation);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Casts a ray from start toward increasing (direction 1) or decreasing (-1) offset with the given slope
        /// (rise per unit of horizontal distance) and returns the nearest crossing with the profile.
        /// </summary>
        public bool TryRayPolylineIntersection(KesitNoktasi start, int direction, double slope, KesitProfilModeli profile,
            double tolerance, out KesitNoktasi hit, out double horizontalDistance)
        {
            hit = null;
            horizontalDistance = double.MaxValue;
            if (start == null || profile == null || profile.Noktalar.Count < 2) return false;
            List<KesitNoktasi> p = profile.Noktalar;
            for (int i = 1; i < p.Count; i++)
            {
                // Ray: z = start.Elevation + slope * d, offset = start.Offset + direction * d, d >= 0.
                double o1 = p[i - 1].Offset, z1 = p[i - 1].Elevation, o2 = p[i].Offset, z2 = p[i].Elevation;
                double d1 = (o1 - start.Offset) * direction, d2 = (o2 - start.Offset) * direction;
                double f1 = z1 - (start.Elevation + slope * d1), f2 = z2 - (start.Elevation + slope * d2);
                double t;
                if (Math.Abs(f1 - f2) < 1e-12)
                {
                    if (Math.Abs(f1) > tolerance) continue;
                    t = d1 <= d2 ? 0.0 : 1.0;
                }
                else
                {
                    if (f1 * f2 > 0.0 && Math.Abs(f1) > tolerance && Math.Abs(f2) > tolerance) continue;
                    t = Math.Max(0.0, Math.Min(1.0, f1 / (f1 - f2)));
                }
                double d = d1 + t * (d2 - d1);
                if (d < -tolerance || d >= horizontalDistance) continue;
                horizontalDistance = Math.Max(0.0, d);
                hit = new KesitNoktasi(o1 + t * (o2 - o1), z1 + t * (z2 - z1));
            }
            return hit != null;
        }
    }
}
