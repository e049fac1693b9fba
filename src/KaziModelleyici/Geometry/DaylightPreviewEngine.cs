/*
 * Replaces `model.DaylightBoundaries` with one boundary per usable working ring. `Build` walks
 * each ring and calls `Sample` at every corner and at the interval along each edge. `Sample` finds
 * where the slope surface meets the terrain by stepping outward and then bisecting. It records the
 * ray, the raw point and the cut, fill and failure counters on the boundary. `ClipFolds` then
 * removes self-crossing loops from the raw outline. A terrain callback that returns null marks a
 * point where no terrain is available.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.KaziModelleyici.Geometry
{
    /// <summary>
    /// From each clean working ring, rays go outward (perpendicular to the ring, along the bisector at its
    /// corners) at the daylight sample interval. Where the terrain is above the ring the ray climbs at the cut
    /// slope, otherwise it falls at the fill slope, until it meets the terrain within the maximum daylight
    /// distance. The ray ends form the raw daylight outline; its self-crossing folds are cut out for the clean one.
    /// </summary>
    public sealed class DaylightPreviewEngine
    {
        public void Build(ExcavationGroupModel model, ExcavationSettings settings, Func<double, double, double?> terrainElevation)
        {
            // Cleared first so that repeated builds do not accumulate boundaries.
            model.DaylightBoundaries.Clear();
            // Falls back to the single clean boundary when the ring list is null or empty.
            var rings = model.CleanWorkingBoundaries != null && model.CleanWorkingBoundaries.Count > 0
                ? model.CleanWorkingBoundaries
                : new List<List<Point3d>> { model.CleanWorkingBoundary };
            for (int r = 0; r < rings.Count; r++)
            {
                var ring = rings[r];
                // Skipped rings still use up their index r, so WorkingRingIndex matches the
                // position in the list.
                if (ring == null || ring.Count < 3) continue;
                var boundary = new ExcavationDaylightBoundary { WorkingRingIndex = r };
                // `Outward` turns the edge direction clockwise, which points outside a
                // counterclockwise ring (positive area). For example, edge (0,0)→(1,0) of a
                // counterclockwise square gives (0,−1). A clockwise ring flips the sign.
                double sign = SignedArea(ring) >= 0 ? 1.0 : -1.0;
                double step = Math.Max(0.01, settings.DaylightSampleInterval);
                for (int i = 0; i < ring.Count; i++)
                {
                    Point3d a = ring[i], b = ring[(i + 1) % ring.Count];
                    Vector2d na = Outward(ring[(i + ring.Count - 1) % ring.Count], a, sign), nb = Outward(a, b, sign);
                    Vector2d corner = na + nb;
                    // If the two edge normals cancel, as at a reversing spike, the next edge's
                    // normal is used.
                    corner = corner.Length < 1e-9 ? nb : corner.GetNormal();
                    Sample(boundary, a, corner, settings, terrainElevation);
                    double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                    // Interior samples stop half a step short of b, which is sampled as the next
                    // corner. With len 10 and step 3, samples fall at 3 and 6, then b at 10.
                    for (double d = step; d < len - step * 0.5; d += step)
                        Sample(boundary, a + (b - a) * (d / len), nb, settings, terrainElevation);
                }
                boundary.CleanPoints = ClipFolds(boundary.RawPoints, out int clips);
                boundary.SelfIntersectionClipCount = clips;
                model.DaylightBoundaries.Add(boundary);
            }
        }

        private static Vector2d Outward(Point3d a, Point3d b, double sign)
        {
            var d = new Vector2d(b.X - a.X, b.Y - a.Y).GetNormal();
            return new Vector2d(d.Y, -d.X) * sign;
        }

        private static void Sample(ExcavationDaylightBoundary boundary, Point3d start, Vector2d dir, ExcavationSettings settings, Func<double, double, double?> terrain)
        {
            double? t0 = terrain(start.X, start.Y);
            if (!t0.HasValue) { boundary.FailedSamples++; return; }
            // Cut when the terrain is at or above the ring point, fill otherwise; the ratio is
            // floored to avoid division by zero.
            bool cut = t0.Value >= start.Z;
            double hv = Math.Max(0.000001, cut ? settings.CutHorizontalPerVertical : settings.FillHorizontalPerVertical);
            // Positive while the slope surface has not yet reached the terrain.
            Func<double, double?> gap = d =>
            {
                double? t = terrain(start.X + dir.X * d, start.Y + dir.Y * d);
                if (!t.HasValue) return null;
                // With hv 1.5 and d 3, the slope rises (cut) or falls (fill) by 2.
                double z = start.Z + (cut ? d : -d) / hv;
                return cut ? t.Value - z : z - t.Value;
            };
            // The march step is max/200 clamped to 0.05–0.5; for example, max 40 gives 0.2. With
            // max 0 the loop never runs.
            double max = Math.Max(0.0, settings.MaxDaylightDistance), h = Math.Max(0.05, Math.Min(0.5, max / 200.0));
            double lo = 0, hi = -1;
            for (double d = h; d <= max + 1e-9; d += h)
            {
                double? g = gap(d);
                // Missing terrain ends the march; unless a crossing was already found, the sample
                // fails.
                if (!g.HasValue) break;
                if (g.Value <= 0) { hi = d; break; }
                lo = d;
            }
            // At distance 0 the gap can only be ≤ 0 when the terrain equals the ring level
            // exactly, which gives a zero-length ray.
            if (hi < 0 && gap(0).GetValueOrDefault(1) <= 0) hi = 0;
            if (hi < 0) { boundary.FailedSamples++; return; }
            // Bisects between `lo` (gap > 0) and `hi` (met); a midpoint with missing terrain
            // counts as met. From a bracket of 0.2, about 18 halvings bring it below 1e-6.
            for (int k = 0; k < 30 && hi - lo > 1e-6; k++)
            {
                double m = (lo + hi) / 2;
                if (gap(m).GetValueOrDefault(-1) > 0) lo = m; else hi = m;
            }
            // The end point lies on the slope surface at distance `hi`, not on the sampled
            // terrain.
            var end = new Point3d(start.X + dir.X * hi, start.Y + dir.Y * hi, start.Z + (cut ? hi : -hi) / hv);
            boundary.Rays.Add(new ExcavationDaylightRay { Start = start, End = end, IsCut = cut, Distance = hi, HorizontalPerVertical = hv });
            boundary.RawPoints.Add(end);
            if (cut) boundary.CutSamples++; else boundary.FillSamples++;
            boundary.MaxReach = Math.Max(boundary.MaxReach, hi);
        }

        /// <summary>Cuts out each loop that the closed outline makes where it crosses itself, keeping the longer side.</summary>
        private static List<Point3d> ClipFolds(List<Point3d> raw, out int clips)
        {
            // Works on a copy, so RawPoints stays unclipped.
            var pts = new List<Point3d>(raw);
            clips = 0;
            // Restarts the scan after each clip, and stops at three points or fewer, or after 1000
            // clips.
            for (bool changed = true; changed && pts.Count > 3 && clips < 1000;)
            {
                changed = false;
                int n = pts.Count;
                for (int i = 0; i < n && !changed; i++)
                    for (int j = i + 2; j < n && !changed; j++)
                    {
                        // Skips the closing edge against the first edge, because the two share a
                        // vertex.
                        if (i == 0 && j == n - 1) continue;
                        if (!Cross(pts[i], pts[(i + 1) % n], pts[j], pts[(j + 1) % n], out Point3d x)) continue;
                        // For n = 10, i = 2 and j = 5, the inner loop is points 3–5 and the outer
                        // is 6–9 then 0–2; the one with more points is kept, here the outer. The
                        // crossing point is appended to close the cut.
                        var inner = pts.GetRange(i + 1, j - i);
                        var outer = new List<Point3d>();
                        for (int k = j + 1; k < n; k++) outer.Add(pts[k]);
                        for (int k = 0; k <= i; k++) outer.Add(pts[k]);
                        pts = outer.Count >= inner.Count ? outer : inner;
                        pts.Add(x);
                        clips++; changed = true;
                    }
            }
            return pts;
        }

        /// <summary>
        /// Two segments cross only strictly inside both, within 1e-9, so touching at end points
        /// does not count; parallel segments never cross.
        /// </summary>
        private static bool Cross(Point3d a, Point3d b, Point3d c, Point3d d, out Point3d x)
        {
            x = a;
            double rx = b.X - a.X, ry = b.Y - a.Y, sx = d.X - c.X, sy = d.Y - c.Y, den = rx * sy - ry * sx;
            if (Math.Abs(den) < 1e-12) return false;
            double t = ((c.X - a.X) * sy - (c.Y - a.Y) * sx) / den, u = ((c.X - a.X) * ry - (c.Y - a.Y) * rx) / den;
            if (t <= 1e-9 || t >= 1 - 1e-9 || u <= 1e-9 || u >= 1 - 1e-9) return false;
            x = a + (b - a) * t;
            return true;
        }

        private static double SignedArea(IList<Point3d> pts)
        {
            double s = 0;
            for (int i = 0; i < pts.Count; i++) { var p = pts[i]; var q = pts[(i + 1) % pts.Count]; s += p.X * q.Y - q.X * p.Y; }
            return s / 2;
        }
    }
}
