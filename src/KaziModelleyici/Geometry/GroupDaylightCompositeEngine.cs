/*
 * Merges the complete daylight rings of an excavation group into one plan outline, drapes it onto
 * the terrain, and keeps only the daylight rays that end on that outline and pass a set of
 * geometric filters. Build copies each usable ring into a 2D loop and hands the loops to
 * UnionBoundaries, which turns them into AutoCAD regions, unites the overlapping ones and explodes
 * the result back into point loops. Every composite loop then takes Z values from the terrain
 * callback. Rays whose end lies near a composite loop go to PruneCompositeRays, which rejects them
 * by containment, working-boundary crossings, bottom zones and mutual crossings. Build clears and
 * refills the model's composite collections and appends summary lines to model.Diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.KaziModelleyici.Geometry
{
    /// <summary>
    /// Kazı grubu modelindeki tamamlanmış günışığı ringlerini birleştirir ve
    /// birleşik dış sınırda biten günışığı hatlarını süzer.
    /// </summary>
    public sealed class GroupDaylightCompositeEngine
    {
        /// <summary>
        /// Recomputes the composite boundaries and rays from scratch on every call.
        /// terrainElevation maps a plan X,Y to a Z, or to null where no terrain value exists. A
        /// null model.DaylightBoundaries is treated like an empty one.
        /// </summary>
        public void Build(
            ExcavationGroupModel model,
            ExcavationSettings settings,
            Func<double, double, double?> terrainElevation)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (settings == null) throw new ArgumentNullException("settings");
            if (terrainElevation == null) throw new ArgumentNullException("terrainElevation");

            // Both collections are cleared before any early return, so a run with no usable rings
            // leaves them empty rather than holding results from an earlier run.
            model.CompositeDaylightBoundaries.Clear();
            model.CompositeDaylightRays.Clear();

            var sourceLoops = new List<List<Point2d>>();
            int completeRings = 0;
            int rawRays = 0;

            if (model.DaylightBoundaries != null)
            {
                foreach (var rigid in model.DaylightBoundaries)
                {
                    if (rigid == null) continue;
                    // Rays are counted for every non-null ring, including incomplete ones, so
                    // RawRays and InternalRaysRemoved refer to all source rays, not only those of
                    // merged rings.
                    if (rigid.Rays != null) rawRays += rigid.Rays.Count;
                    // Incomplete rings, and rings with fewer than three clean points, cannot
                    // enclose an area. They are skipped here, although their rays were already
                    // counted above.
                    if (!rigid.IsComplete || rigid.CleanPoints == null || rigid.CleanPoints.Count < 3) continue;

                    var loop = new List<Point2d>();
                    foreach (var pt in rigid.CleanPoints)
                        loop.Add(new Point2d(pt.X, pt.Y));

                    // The area threshold is the squared plan tolerance, with a floor of 1e-12.
                    // Example: with a tolerance of 0.001 the threshold is 1e-6, so a sliver of
                    // area 5e-7 is dropped. Taking the absolute value makes clockwise and
                    // counter-clockwise rings equal.
                    if (Math.Abs(SignedArea(loop)) <= Math.Max(1e-12, settings.PlanIntersectionTolerance * settings.PlanIntersectionTolerance))
                        continue;

                    sourceLoops.Add(loop);
                    completeRings++;
                }
            }

            if (sourceLoops.Count == 0)
            {
                model.Diagnostics.Add("DAYLIGHT_GROUP_COMPOSITE_SKIP | CompleteSourceRings=0");
                return;
            }

            // Returns loops sorted by absolute area, largest first. The result can be empty if no
            // region could be built from the inputs.
            var loops = UnionBoundaries(sourceLoops, settings.PlanIntersectionTolerance);
            foreach (var loop in loops)
            {
                if (loop == null || loop.Count < 3) continue;
                var uv = new List<Point3d>();
                bool ok = true;
                foreach (var p in loop)
                {
                    // A loop is kept only when every vertex has an elevation. A single null
                    // discards the whole loop, so partly draped loops are never stored.
                    double? z = terrainElevation(p.X, p.Y);
                    if (!z.HasValue)
                    {
                        ok = false;
                        break;
                    }
                    uv.Add(new Point3d(p.X, p.Y, z.Value));
                }
                if (ok && uv.Count >= 3)
                    model.CompositeDaylightBoundaries.Add(uv);
            }

            // The endpoint tolerance is 1000 times the plan tolerance, with a floor of 0.002.
            // Example: a tolerance of 1e-5 gives 0.01, while a tolerance of 1e-6 gives 0.001,
            // which is raised to 0.002.
            double outerEndpointTolerance = Math.Max(0.002, settings.PlanIntersectionTolerance * 1000.0);
            var endpointCandidates = new List<ExcavationDaylightRay>();
            // When no composite boundary survived draping there are no candidates, and
            // PruneCompositeRays then returns an empty list.
            if (model.DaylightBoundaries != null && model.CompositeDaylightBoundaries.Count > 0)
            {
                foreach (var rigid in model.DaylightBoundaries)
                {
                    if (rigid == null || rigid.Rays == null) continue;
                    foreach (var ray in rigid.Rays)
                    {
                        // Sadece birleşik dış sınırın üstünde biten ray'ler aday olur.
                        if (DistanceToAnyCompositeBoundary(ray.End, model.CompositeDaylightBoundaries) <= outerEndpointTolerance)
                            endpointCandidates.Add(ray);
                    }
                }
            }

            int outsideRejected;
            int workingRejected;
            int crossingRejected;
            int bottomRejected;
            var activeRays = PruneCompositeRays(
                endpointCandidates,
                model,
                settings,
                out outsideRejected,
                out workingRejected,
                out bottomRejected,
                out crossingRejected);
            model.CompositeDaylightRays.AddRange(activeRays);

            model.Diagnostics.Add(
                "DAYLIGHT_GROUP_RAY_PRUNE | EndpointCandidates=" + endpointCandidates.Count.ToString() +
                " | OutsideComposite=" + outsideRejected.ToString() +
                " | WorkingCross=" + workingRejected.ToString() +
                " | BottomCross=" + bottomRejected.ToString() +
                " | RayCross=" + crossingRejected.ToString() +
                " | Active=" + model.CompositeDaylightRays.Count.ToString());

            // Clamped at zero. This counts every source ray that did not become active, whether it
            // ended inside the outline or was rejected by a filter. Example: 40 raw rays and 12
            // active rays give 28.
            int internalRemoved = Math.Max(0, rawRays - model.CompositeDaylightRays.Count);
            model.Diagnostics.Add("DAYLIGHT_GROUP_COMPOSITE_OK | SourceRings=" + completeRings.ToString() +
                                  " | CompositeRings=" + model.CompositeDaylightBoundaries.Count.ToString() +
                                  " | RawRays=" + rawRays.ToString() +
                                  " | ActiveOuterRays=" + model.CompositeDaylightRays.Count.ToString() +
                                  " | InternalRaysRemoved=" + internalRemoved.ToString());
        }

        /// <summary>
        /// Aday günışığı hatlarını süzer. Bir hat:
        /// 1) birleşik günışığı ringlerinin içinde kalmalı,
        /// 2) başlangıç noktası dışında çalışma sınırlarını kesmemeli,
        /// 3) dip bölgelerinin içinden geçmemeli,
        /// 4) diğer günışığı hatlarıyla kesişmemelidir.
        /// </summary>
        private static List<ExcavationDaylightRay> PruneCompositeRays(
            IList<ExcavationDaylightRay> candidates,
            ExcavationGroupModel model,
            ExcavationSettings settings,
            out int outsideRejected,
            out int workingRejected,
            out int bottomRejected,
            out int crossingRejected)
        {
            outsideRejected = 0;
            workingRejected = 0;
            bottomRejected = 0;
            crossingRejected = 0;

            var active = new List<ExcavationDaylightRay>();
            if (candidates == null) return active;

            // tol is 20 times the plan tolerance, with a floor of 1e-7. It is used for short-ray,
            // boundary-distance and parallel tests.
            double tol = Math.Max(1e-7, settings.PlanIntersectionTolerance * 20.0);
            // The sample step is a quarter of DaylightSampleInterval, clamped to the range 0.1 to
            // 0.5. Example: an interval of 1.0 gives 0.25, and an interval of 4.0 gives 1.0, which
            // is cut to 0.5.
            double sample = Math.Max(0.1, Math.Min(0.5, settings.DaylightSampleInterval * 0.25));
            // The start zone is half the sample step, with a floor of 0.02. Contacts within it are
            // treated as the ray's own start.
            double startIgnore = Math.Max(0.02, sample * 0.5);

            // Mikro ray'ler atlanır; birleşik sınırdan çıkan, çalışma sınırını kesen
            // ya da dip bölgesinden geçen ray'ler elenir.
            foreach (var ray in candidates)
            {
                if (ray == null) continue;
                // Rays no longer than tol in plan are dropped silently and add to none of the
                // reject counters.
                if (PlanDistance(ray.Start, ray.End) <= tol) continue;

                // The filters run in a fixed order and the first one that fails decides the
                // outcome. Each rejected ray therefore adds to exactly one counter.
                if (!RayStaysInsideComposite(ray, model.CompositeDaylightBoundaries, sample, tol))
                {
                    outsideRejected++;
                    continue;
                }

                if (CrossesAnyWorkingBoundaryAwayFromStart(ray, model.CleanWorkingBoundaries, startIgnore, tol))
                {
                    workingRejected++;
                    continue;
                }

                if (RayPassesThroughBottomZone(ray, model.BottomZones, sample, startIgnore, tol))
                {
                    bottomRejected++;
                    continue;
                }

                active.Add(ray);
            }

            // Farklı günışığı hatları kesişiyorsa biri elenir: boyları eşitse ikincisi,
            // değilse daha uzun olanı.
            var removed = new bool[active.Count];
            // Each pass removes at most one ray and then restarts the scan from i = 0, because the
            // !changed condition ends the outer loop. The pass limit therefore caps crossing
            // removals at 16, and any crossings left after that stay in the result.
            bool changed = true;
            int pass = 0;
            while (changed && pass++ < 16)
            {
                changed = false;
                for (int i = 0; i < active.Count && !changed; i++)
                {
                    if (removed[i]) continue;
                    for (int j = i + 1; j < active.Count; j++)
                    {
                        if (removed[j]) continue;
                        Point2d hit; double ta, tb;
                        if (!TryProperRayIntersection(active[i], active[j], tol, out hit, out ta, out tb))
                            continue;

                        double lenA = PlanDistance(active[i].Start, active[i].End);
                        double lenB = PlanDistance(active[j].Start, active[j].End);
                        int reject;
                        // Lengths within tol count as equal, and then j, the later ray in
                        // candidate order, is rejected. Example: lengths 5.0 and 3.0 reject i;
                        // lengths 4.0 and 4.0 reject j.
                        if (Math.Abs(lenA - lenB) <= tol) reject = j;
                        else reject = (lenA > lenB) ? i : j;
                        removed[reject] = true;
                        crossingRejected++;
                        changed = true;
                        break;
                    }
                }
            }

            // Survivors keep candidate order, which follows the order of DaylightBoundaries and of
            // each ring's Rays.
            var final = new List<ExcavationDaylightRay>();
            for (int i = 0; i < active.Count; i++)
                if (!removed[i]) final.Add(active[i]);

            return final;
        }

        /// <summary>
        /// Only interior samples at t = i/n for i from 1 to n-1 are tested; the endpoints are not.
        /// n is the plan length divided by the step (at least 0.05), rounded up, with a minimum of
        /// 2. Example: length 2.0 with step 0.25 gives n = 8 and tests seven points from t = 0.125
        /// to 0.875. A very short ray tests only its midpoint.
        /// </summary>
        private static bool RayStaysInsideComposite(ExcavationDaylightRay ray, IList<List<Point3d>> compositeRings, double sample, double tol)
        {
            double len = PlanDistance(ray.Start, ray.End);
            int n = Math.Max(2, (int)Math.Ceiling(len / Math.Max(0.05, sample)));
            for (int i = 1; i < n; i++)
            {
                double t = (double)i / (double)n;
                var p = new Point2d(
                    ray.Start.X + (ray.End.X - ray.Start.X) * t,
                    ray.Start.Y + (ray.End.Y - ray.Start.Y) * t);
                if (!PointInCompositeEvenOdd(p, compositeRings, tol))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Each ring is treated as closed, so the last vertex joins the first. A hit within
        /// startIgnore of the ray start, or at the ray end (t at least 0.999999), is ignored. Any
        /// other hit returns true at once. A null ring list returns false.
        /// </summary>
        private static bool CrossesAnyWorkingBoundaryAwayFromStart(
            ExcavationDaylightRay ray,
            IList<List<Point3d>> rings,
            double startIgnore,
            double tol)
        {
            if (rings == null) return false;
            var a = new Point2d(ray.Start.X, ray.Start.Y);
            var b = new Point2d(ray.End.X, ray.End.Y);
            foreach (var ring in rings)
            {
                if (ring == null || ring.Count < 2) continue;
                for (int i = 0; i < ring.Count; i++)
                {
                    var p1 = ring[i];
                    var p2 = ring[(i + 1) % ring.Count];
                    var c = new Point2d(p1.X, p1.Y);
                    var d = new Point2d(p2.X, p2.Y);
                    Point2d hit;
                    double t, u;
                    if (!TrySegmentIntersectionInclusive(a, b, c, d, tol, out hit, out t, out u))
                        continue;

                    // The hit is given the start's Z, so only the plan distance from the start
                    // matters.
                    double dist = PlanDistance(ray.Start, new Point3d(hit.X, hit.Y, ray.Start.Z));
                    if (dist <= startIgnore) continue;   // başlangıç noktasındaki temas
                    if (t >= 0.999999) continue;         // ray çalışma sınırında bitiyor
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same interior sampling as RayStaysInsideComposite, but skips samples whose
        /// distance along the ray is within startIgnore. Returns true at the first sample that lies
        /// strictly inside any zone with at least three boundary points. Points on a zone edge
        /// (within tol) do not count.
        /// </summary>
        private static bool RayPassesThroughBottomZone(
            ExcavationDaylightRay ray,
            IList<ExcavationPlanZone> zones,
            double sample,
            double startIgnore,
            double tol)
        {
            if (zones == null || zones.Count == 0) return false;
            double len = PlanDistance(ray.Start, ray.End);
            int n = Math.Max(2, (int)Math.Ceiling(len / Math.Max(0.05, sample)));
            for (int i = 1; i < n; i++)
            {
                double t = (double)i / (double)n;
                double along = len * t;
                if (along <= startIgnore) continue;
                var p = new Point2d(
                    ray.Start.X + (ray.End.X - ray.Start.X) * t,
                    ray.Start.Y + (ray.End.Y - ray.Start.Y) * t);

                foreach (var zone in zones)
                {
                    if (zone == null || zone.Boundary == null || zone.Boundary.Count < 3) continue;
                    if (PointInPolygonStrict(p, zone.Boundary, tol))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A point within 4*tol of any ring's edge counts as inside at once. Otherwise the rings
        /// that strictly contain it are counted, and an odd count means inside. Example: a point
        /// inside an outer ring and also inside a hole ring gives a count of 2, so it is outside.
        /// Each call rebuilds the 2D rings, once per sample point.
        /// </summary>
        private static bool PointInCompositeEvenOdd(Point2d p, IList<List<Point3d>> rings, double tol)
        {
            if (rings == null || rings.Count == 0) return false;
            int inside = 0;
            foreach (var ring in rings)
            {
                if (ring == null || ring.Count < 3) continue;
                var poly = new List<Point2d>(ring.Count);
                foreach (var pt in ring) poly.Add(new Point2d(pt.X, pt.Y));
                if (DistanceToPolygonBoundary(p, poly) <= tol * 4.0) return true;
                if (PointInPolygonStrict(p, poly, tol)) inside++;
            }
            return (inside % 2) == 1;
        }

        /// <summary>
        /// Points within tol of the boundary return false before the crossing test. Otherwise the
        /// test casts a ray toward +X and toggles for each edge that straddles the horizontal line
        /// through p and meets it to the right of p.
        /// </summary>
        private static bool PointInPolygonStrict(Point2d p, IList<Point2d> poly, double tol)
        {
            if (poly == null || poly.Count < 3) return false;
            if (DistanceToPolygonBoundary(p, poly) <= tol) return false; // sınır içeri sayılmaz
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var pi = poly[i]; var pj = poly[j];
                bool yi = pi.Y > p.Y;
                bool yj = pj.Y > p.Y;
                if (yi == yj) continue;
                double x = (pj.X - pi.X) * (p.Y - pi.Y) / ((pj.Y - pi.Y) == 0.0 ? 1e-30 : (pj.Y - pi.Y)) + pi.X;
                if (p.X < x) inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Treats the polygon as closed. A null or empty polygon returns double.MaxValue, which
        /// fails any tolerance comparison.
        /// </summary>
        private static double DistanceToPolygonBoundary(Point2d p, IList<Point2d> poly)
        {
            double min = double.MaxValue;
            if (poly == null) return min;
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Count];
                double d = DistancePointToSegment(p, a, b);
                if (d < min) min = d;
            }
            return min;
        }

        /// <summary>
        /// Projects p onto the segment and clamps the parameter to [0, 1]. Example: for a = (0,0)
        /// and b = (4,0), p = (2,1) gives t = 0.5 and distance 1, and p = (6,0) gives t = 1.5,
        /// clamped to 1, and distance 2. A segment with squared length at most 1e-20 falls back to
        /// the distance to a.
        /// </summary>
        private static double DistancePointToSegment(Point2d p, Point2d a, Point2d b)
        {
            double vx = b.X - a.X;
            double vy = b.Y - a.Y;
            double len2 = vx * vx + vy * vy;
            if (len2 <= 1e-20) return p.GetDistanceTo(a);
            double t = ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2;
            t = Math.Max(0.0, Math.Min(1.0, t));
            var h = new Point2d(a.X + vx * t, a.Y + vy * t);
            return p.GetDistanceTo(h);
        }

        /// <summary>
        /// Both parameters must lie strictly between 0.0001 and 0.9999. Rays that share an endpoint
        /// or only touch at an end therefore do not count as crossing.
        /// </summary>
        private static bool TryProperRayIntersection(
            ExcavationDaylightRay aRay,
            ExcavationDaylightRay bRay,
            double tol,
            out Point2d hit,
            out double ta,
            out double tb)
        {
            return TrySegmentIntersectionInclusive(
                new Point2d(aRay.Start.X, aRay.Start.Y),
                new Point2d(aRay.End.X, aRay.End.Y),
                new Point2d(bRay.Start.X, bRay.Start.Y),
                new Point2d(bRay.End.X, bRay.End.Y),
                tol,
                out hit,
                out ta,
                out tb) && ta > 0.0001 && ta < 0.9999 && tb > 0.0001 && tb < 0.9999;
        }

        /// <summary>
        /// Solves a + t*r = c + u*s with 2D cross products, where t runs along ab and u along cd.
        /// Example: a = (0,0), b = (2,0), c = (1,-1), d = (1,1) give den = 4 and t = u = 0.5, so
        /// the hit is (1,0). The parallel test compares the unnormalised den with tol, so it
        /// depends on segment lengths. Parameters up to tol outside [0, 1] are accepted.
        /// </summary>
        private static bool TrySegmentIntersectionInclusive(
            Point2d a, Point2d b, Point2d c, Point2d d,
            double tol,
            out Point2d hit, out double t, out double u)
        {
            hit = new Point2d();
            t = u = 0.0;
            var r = b - a;
            var s = d - c;
            double den = r.X * s.Y - r.Y * s.X;
            if (Math.Abs(den) <= tol) return false;
            var q = c - a;
            t = (q.X * s.Y - q.Y * s.X) / den;
            u = (q.X * r.Y - q.Y * r.X) / den;
            if (t < -tol || t > 1.0 + tol || u < -tol || u > 1.0 + tol) return false;
            hit = a + r * t;
            return true;
        }

        /// <summary>
        /// Ignores Z; all filtering in this class works in plan.
        /// </summary>
        private static double PlanDistance(Point3d a, Point3d b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Rings are treated as closed. If no ring has two or more points the result is
        /// double.MaxValue, so no ray end qualifies.
        /// </summary>
        private static double DistanceToAnyCompositeBoundary(Point3d p, IList<List<Point3d>> rings)
        {
            double min = double.MaxValue;
            foreach (var ring in rings)
            {
                if (ring == null || ring.Count < 2) continue;
                for (int i = 0; i < ring.Count; i++)
                {
                    var a = ring[i];
                    var b = ring[(i + 1) % ring.Count];
                    double d = DistanceToSegmentXY(p, a, b);
                    if (d < min) min = d;
                }
            }
            return min;
        }

        /// <summary>
        /// Same clamped projection as DistancePointToSegment, but on the X and Y of Point3d values,
        /// with Z ignored.
        /// </summary>
        private static double DistanceToSegmentXY(Point3d p, Point3d a, Point3d b)
        {
            double vx = b.X - a.X;
            double vy = b.Y - a.Y;
            double len2 = vx * vx + vy * vy;
            if (len2 <= 1e-20)
            {
                double dx0 = p.X - a.X;
                double dy0 = p.Y - a.Y;
                return Math.Sqrt(dx0 * dx0 + dy0 * dy0);
            }
            double t = ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2;
            t = Math.Max(0.0, Math.Min(1.0, t));
            double hx = a.X + vx * t, hy = a.Y + vy * t;
            double dx = p.X - hx;
            double dy = p.Y - hy;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// The first phase builds a region for each loop and skips loops whose region creation
        /// throws. Each new region is united into the first stored region that it overlaps by more
        /// than tol squared; otherwise it is stored on its own. Overlap is measured on clones, so
        /// the intersection test leaves the stored regions unchanged. Regions that only touch stay
        /// separate. The returned loops are plain point lists, so disposing the regions in the
        /// finally block does not affect them.
        /// </summary>
        private static List<List<Point2d>> UnionBoundaries(IList<List<Point2d>> loops, double tol)
        {
            var regions = new List<Region>();
            try
            {
                foreach (var loop in loops)
                {
                    Region region = null;
                    try { region = CreateRegion(loop); }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { region = null; }
                    catch (InvalidOperationException) { region = null; }
                    if (region == null) continue;

                    bool merged = false;
                    for (int i = 0; i < regions.Count; i++)
                    {
                        var test = regions[i].Clone() as Region;
                        var b = region.Clone() as Region;
                        if (test == null || b == null)
                        {
                            if (test != null) test.Dispose();
                            if (b != null) b.Dispose();
                            continue;
                        }
                        try
                        {
                            test.BooleanOperation(BooleanOperationType.BoolIntersect, b);
                            double overlap = 0.0;
                            // If the area cannot be read, the overlap is taken as zero and that
                            // pair is not merged.
                            try { overlap = Math.Abs(test.Area); } catch { overlap = 0.0; }
                            if (overlap > Math.Max(1e-12, tol * tol))
                            {
                                regions[i].BooleanOperation(BooleanOperationType.BoolUnite, region);
                                merged = true;
                                break;
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception)
                        {
                            // Touching / degenerate contact: ayrı ring olarak tut.
                        }
                        finally
                        {
                            test.Dispose();
                            b.Dispose();
                        }
                    }
                    // A merged region's area now lives in regions[i], so its own object is
                    // disposed. Otherwise the list takes ownership and the finally block disposes
                    // it.
                    if (merged) region.Dispose();
                    else regions.Add(region);
                }

                // The second phase repeats pairwise merges, because a region that grew in the
                // first phase may now overlap a region stored before it. Each pass merges at most
                // one pair and then rescans from i = 0, for at most 64 passes.
                bool changed = true;
                int guard = 0;
                while (changed && guard++ < 64)
                {
                    changed = false;
                    for (int i = 0; i < regions.Count && !changed; i++)
                    {
                        for (int j = i + 1; j < regions.Count; j++)
                        {
                            var test = regions[i].Clone() as Region;
                            var other = regions[j].Clone() as Region;
                            if (test == null || other == null)
                            {
                                if (test != null) test.Dispose();
                                if (other != null) other.Dispose();
                                continue;
                            }
                            try
                            {
                                test.BooleanOperation(BooleanOperationType.BoolIntersect, other);
                                double overlap = 0.0;
                                try { overlap = Math.Abs(test.Area); } catch { overlap = 0.0; }
                                if (overlap > Math.Max(1e-12, tol * tol))
                                {
                                    regions[i].BooleanOperation(BooleanOperationType.BoolUnite, regions[j]);
                                    // regions[j] has been united into regions[i], so it is
                                    // disposed and removed before the rescan.
                                    regions[j].Dispose();
                                    regions.RemoveAt(j);
                                    changed = true;
                                    break;
                                }
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception)
                            {
                            }
                            finally
                            {
                                test.Dispose();
                                other.Dispose();
                            }
                        }
                    }
                }

                var extracted = new List<List<Point2d>>();
                foreach (var region in regions)
                {
                    foreach (var loop in ExtractAllLoops(region, tol))
                    {
                        // Points closer than 20*tol (at least 1e-7) are collapsed. Loops with
                        // fewer than three points, or with area at most tol squared, are dropped.
                        var clean = RemoveNearDuplicates(loop, Math.Max(1e-7, tol * 20.0));
                        if (clean.Count >= 3 && Math.Abs(SignedArea(clean)) > Math.Max(1e-12, tol * tol))
                            extracted.Add(clean);
                    }
                }

                // Sorts in descending order of absolute area. Example: areas 50, 200 and 10 come
                // out as 200, 50 and 10. Outer loops and hole loops are not told apart here.
                extracted.Sort(delegate(List<Point2d> a, List<Point2d> b) {
                    return Math.Abs(SignedArea(b)).CompareTo(Math.Abs(SignedArea(a)));
                });
                return extracted;
            }
            finally
            {
                foreach (var r in regions) r.Dispose();
            }
        }

        /// <summary>
        /// Builds a closed polyline with straight edges and zero width from the points. A clone of
        /// it goes into the collection for Region.CreateFromCurves, and the using block disposes
        /// the original. Only the first region produced is returned and any extra ones are
        /// disposed. When no region results, an InvalidOperationException is thrown, which
        /// UnionBoundaries catches.
        /// </summary>
        private static Region CreateRegion(IList<Point2d> pts)
        {
            using (var pl = new Polyline(pts.Count))
            {
                for (int i = 0; i < pts.Count; i++)
                    pl.AddVertexAt(i, pts[i], 0.0, 0.0, 0.0);
                pl.Closed = true;

                var objs = new DBObjectCollection();
                var objClone = pl.Clone() as DBObject;
                if (objClone != null) objs.Add(objClone);

                DBObjectCollection regs = null;
                try { regs = Region.CreateFromCurves(objs); }
                finally
                {
                    // The curve clones are only inputs to region creation, so they are disposed
                    // whether or not creation succeeded.
                    foreach (DBObject o in objs) if (o != null) o.Dispose();
                }
                if (regs == null || regs.Count == 0) throw new InvalidOperationException("Daylight Region üretilemedi.");
                var first = regs[0] as Region;
                for (int k = 1; k < regs.Count; k++) if (regs[k] != null) regs[k].Dispose();
                return first;
            }
        }

        /// <summary>
        /// Explodes the region into curves and turns each curve into straight edges. Rings are then
        /// chained greedily: each step takes the first unused edge with either end within eps of
        /// the current point, reversing the edge when its second end matched. A chain stops when it
        /// returns to its first point, when no edge matches, or after edges.Count + 10 steps. Rings
        /// are kept by point count and area alone.
        /// </summary>
        private static List<List<Point2d>> ExtractAllLoops(Region region, double tol)
        {
            var exploded = new DBObjectCollection();
            region.Explode(exploded);
            try
            {
                var edges = new List<Tuple<Point2d, Point2d>>();
                foreach (DBObject obj in exploded)
                {
                    var c = obj as Curve;
                    if (c == null) continue;
                    // The chord length for curved edges is 100*tol, with a floor of 0.01.
                    AppendCurveSegments(edges, c, Math.Max(0.01, tol * 100.0));
                }

                var used = new bool[edges.Count];
                var result = new List<List<Point2d>>();
                double eps = Math.Max(1e-7, tol * 20.0);

                for (int start = 0; start < edges.Count; start++)
                {
                    if (used[start]) continue;
                    used[start] = true;
                    var ring = new List<Point2d> { edges[start].Item1, edges[start].Item2 };
                    var first = edges[start].Item1;
                    var current = edges[start].Item2;
                    int guard = 0;

                    while (current.GetDistanceTo(first) > eps && guard++ < edges.Count + 10)
                    {
                        int next = -1;
                        bool reverse = false;
                        for (int i = 0; i < edges.Count; i++)
                        {
                            if (used[i]) continue;
                            if (edges[i].Item1.GetDistanceTo(current) <= eps)
                            {
                                next = i;
                                reverse = false;
                                break;
                            }
                            if (edges[i].Item2.GetDistanceTo(current) <= eps)
                            {
                                next = i;
                                reverse = true;
                                break;
                            }
                        }
                        if (next < 0) break;
                        used[next] = true;
                        current = reverse ? edges[next].Item1 : edges[next].Item2;
                        ring.Add(current);
                    }

                    // With four or more points, a last point that repeats the first is removed so
                    // the ring is stored without a closing duplicate.
                    if (ring.Count >= 4 && ring[ring.Count - 1].GetDistanceTo(ring[0]) <= eps)
                        ring.RemoveAt(ring.Count - 1);
                    ring = RemoveNearDuplicates(ring, eps);
                    if (ring.Count >= 3 && Math.Abs(SignedArea(ring)) > Math.Max(1e-12, tol * tol))
                        result.Add(ring);
                }
                return result;
            }
            finally
            {
                foreach (DBObject obj in exploded) if (obj != null) obj.Dispose();
            }
        }

        /// <summary>
        /// A Line becomes one edge. Any other curve is cut into n equal parameter steps, where n is
        /// its length divided by the chord length, rounded up and clamped to the range 2 to 512.
        /// Example: length 1.0 with chord 0.01 gives 100 segments, and length 10 gives 1000, which
        /// is cut to 512. If the length cannot be read, the endpoint distance is used, and then the
        /// chord. If the start point cannot be read, no edges are added.
        /// </summary>
        private static void AppendCurveSegments(List<Tuple<Point2d, Point2d>> edges, Curve c, double chord)
        {
            var line = c as Line;
            if (line != null)
            {
                edges.Add(Tuple.Create(
                    new Point2d(line.StartPoint.X, line.StartPoint.Y),
                    new Point2d(line.EndPoint.X, line.EndPoint.Y)));
                return;
            }

            double len = chord;
            try { len = c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam); }
            catch
            {
                try { len = c.StartPoint.DistanceTo(c.EndPoint); }
                catch { len = chord; }
            }
            int n = Math.Max(2, Math.Min(512, (int)Math.Ceiling(Math.Max(chord, len) / Math.Max(chord, 0.01))));

            Point3d prev;
            try { prev = c.StartPoint; }
            catch { return; }

            for (int i = 1; i <= n; i++)
            {
                double prm = c.StartParam + (c.EndParam - c.StartParam) * ((double)i / (double)n);
                Point3d p;
                // A parameter whose point cannot be read is skipped, so the next edge runs from
                // the last good point.
                try { p = c.GetPointAtParameter(prm); }
                catch { continue; }
                var a = new Point2d(prev.X, prev.Y);
                var b = new Point2d(p.X, p.Y);
                if (a.GetDistanceTo(b) > 1e-10) edges.Add(Tuple.Create(a, b));
                prev = p;
            }
        }

        /// <summary>
        /// Drops each point within tol of the last kept point, then drops a last point within tol
        /// of the first when more than two remain. Example: with tol 1e-4, the points (0,0),
        /// (0,0.00001), (1,0), (1,1), (0,0) become (0,0), (1,0), (1,1).
        /// </summary>
        private static List<Point2d> RemoveNearDuplicates(IList<Point2d> pts, double tol)
        {
            var list = new List<Point2d>();
            foreach (var p in pts)
            {
                if (list.Count == 0 || list[list.Count - 1].GetDistanceTo(p) > tol)
                    list.Add(p);
            }
            if (list.Count > 2 && list[0].GetDistanceTo(list[list.Count - 1]) <= tol)
                list.RemoveAt(list.Count - 1);
            return list;
        }

        /// <summary>
        /// Shoelace sum over the closed ring: positive for counter-clockwise order in standard X-Y
        /// axes, and 0 for fewer than three points. Example: (0,0), (1,0), (1,1), (0,1) give the
        /// terms 0, 1, 1, 0, so the area is 0.5 × 2 = 1.
        /// </summary>
        private static double SignedArea(IList<Point2d> pts)
        {
            double s = 0.0;
            if (pts == null || pts.Count < 3) return 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                s += a.X * b.Y - b.X * a.Y;
            }
            return 0.5 * s;
        }
    }
}
