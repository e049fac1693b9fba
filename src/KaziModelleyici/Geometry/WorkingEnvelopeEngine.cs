/*
 * Builds an outer working boundary for an excavation group and stores it on the model. Build grows
 * each bottom zone's plan boundary by the working space with AutoCAD offset curves.
 * BuildFromExplicitBoundaries takes the plan loops from the group's source feature lines instead.
 * Both paths then unite overlapping loops through Region boolean operations and lift every plan
 * vertex to 3D using the bottom elevation of the nearest zone edge. The rings are sorted by plan
 * area, largest first, and stored with a copy of the largest one and a diagnostic line. Temporary
 * polylines, regions and exploded parts are disposed inside the helpers that create them.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.KaziModelleyici.Geometry
{
    public sealed class WorkingEnvelopeEngine
    {
        /// <summary>
        /// Requires a non-null model and settings and at least one bottom zone. It throws
        /// InvalidOperationException when no zone yields a loop, the union is empty, or no 3D ring
        /// survives. On success it overwrites CleanWorkingBoundaries and CleanWorkingBoundary.
        /// </summary>
        public void Build(ExcavationGroupModel model, ExcavationSettings settings)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (model.BottomZones == null || model.BottomZones.Count == 0)
                throw new InvalidOperationException("Çalışma zarfı için lower-envelope taban zonu bulunamadı.");

            // A negative working space is clamped to zero, so it behaves like no offset rather
            // than shrinking the zones.
            double work = Math.Max(0.0, settings.WorkingSpace);
            var offsetLoops = new List<List<Point2d>>();

            foreach (ExcavationPlanZone zone in model.BottomZones)
            {
                // Zones with fewer than three boundary points cannot form a polygon and are
                // skipped silently; if every zone is skipped, the check after the loop throws.
                if (zone.Boundary == null || zone.Boundary.Count < 3) continue;

                // İş payı SIFIRSA offset uygulanamaz — orijinal sınır kullanılır.
                var expanded = work <= settings.PlanIntersectionTolerance
                    ? new List<Point2d>(zone.Boundary)
                    : OffsetClosed(zone.Boundary, work, settings.PlanIntersectionTolerance);
                if (expanded.Count < 3) continue;
                offsetLoops.Add(expanded);
            }

            if (offsetLoops.Count == 0)
                throw new InvalidOperationException("Çalışma payı offset'i üretilemedi.");

            // Komşu zonlar offset'ler nedeniyle çakışır — tek dış sınır için birleştir.
            List<List<Point2d>> merged = UnionBoundaries(offsetLoops, settings.PlanIntersectionTolerance);
            if (merged.Count == 0)
                throw new InvalidOperationException("Birleşik çalışma dış sınırı okunamadı.");

            var rings3d = new List<List<Point3d>>();
            foreach (List<Point2d> loop in merged)
            {
                if (loop == null || loop.Count < 3) continue;
                var ring = new List<Point3d>();
                foreach (Point2d p in loop)
                    ring.Add(new Point3d(p.X, p.Y,
                        ResolveLowestNearestZ(p, model.BottomZones, settings.ElevationTolerance)));
                if (ring.Count >= 3) rings3d.Add(ring);
            }

            if (rings3d.Count == 0)
                throw new InvalidOperationException("Çalışma dış sınırı halkaları 3B olarak çözümlenemedi.");

            // Alana göre büyükten küçüğe — en büyük dış sınır ilk sırada.
            rings3d.Sort((a, b) => Math.Abs(SignedArea3d(b)).CompareTo(Math.Abs(SignedArea3d(a))));

            model.CleanWorkingBoundaries = rings3d;
            // The largest ring is copied into a new list, so later edits to CleanWorkingBoundary
            // do not change the list held in CleanWorkingBoundaries.
            model.CleanWorkingBoundary = new List<Point3d>(rings3d[0]);

            int totalPts = 0;
            foreach (var r in rings3d) totalPts += r.Count;
            // Zones counts every bottom zone, including skipped ones, while OffsetZones counts
            // only the zones that produced a loop.
            model.Diagnostics.Add("WORKING_ENVELOPE_OK | Zones=" + model.BottomZones.Count + " | OffsetZones=" + offsetLoops.Count + " | Rings=" + rings3d.Count + " | Pts=" + totalPts);
        }

        /// <summary>
        /// Uses the group's source feature lines directly as the plan outline, with no
        /// working-space offset. Bottom zones are still required because they supply every vertex's
        /// Z.
        /// </summary>
        public void BuildFromExplicitBoundaries(ExcavationGroupModel model, ExcavationInteractionGroup group, ExcavationSettings settings)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (group == null) throw new ArgumentNullException(nameof(group));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (model.BottomZones == null || model.BottomZones.Count == 0)
                throw new InvalidOperationException("Explicit çalışma zarfı için lower-envelope zonu bulunamadı.");

            var loops = new List<List<Point2d>>();
            foreach (ExcavationSourceFeatureLine source in group.Sources)
            {
                if (source == null || source.Vertices == null || source.Vertices.Count < 3) continue;
                var pts = new List<Point2d>();
                foreach (Point3d v in source.Vertices)
                {
                    var p = new Point2d(v.X, v.Y);
                    // Consecutive vertices closer than the merge tolerance (never below 1e-8)
                    // collapse to the first one, and the sources' own Z values are dropped.
                    if (pts.Count == 0 || pts[pts.Count - 1].GetDistanceTo(p) > Math.Max(settings.VertexMergeTolerance, 1e-8))
                        pts.Add(p);
                }
                // A closing vertex that repeats the first is removed so the loop is stored open.
                // For example, a square given as 5 vertices, with the last equal to the first,
                // keeps 4.
                if (pts.Count > 2 && pts[0].GetDistanceTo(pts[pts.Count - 1]) <= Math.Max(settings.VertexMergeTolerance, 1e-8))
                    pts.RemoveAt(pts.Count - 1);
                if (pts.Count >= 3) loops.Add(pts);
            }
            if (loops.Count == 0)
                throw new InvalidOperationException("Explicit çalışma sınırı kaynağı bulunamadı.");

            List<List<Point2d>> merged = UnionBoundaries(loops, settings.PlanIntersectionTolerance);
            if (merged.Count == 0)
                throw new InvalidOperationException("Explicit birleşik çalışma dış sınırı üretilemedi.");

            var rings3d = new List<List<Point3d>>();
            foreach (List<Point2d> loop in merged)
            {
                // This is a second clipping pass on loops UnionBoundaries already clipped, with
                // the tolerance floored at 1e-8.
                var clipped = ClipSelfIntersections(loop, Math.Max(settings.PlanIntersectionTolerance, 1e-8));
                if (clipped == null || clipped.Count < 3) continue;
                var ring = new List<Point3d>(clipped.Count);
                foreach (Point2d p in clipped)
                    ring.Add(new Point3d(p.X, p.Y, ResolveLowestNearestZ(p, model.BottomZones, settings.ElevationTolerance)));
                if (ring.Count >= 3) rings3d.Add(ring);
            }
            if (rings3d.Count == 0)
                throw new InvalidOperationException("Explicit çalışma dış sınırı 3B çözümlenemedi.");
            rings3d.Sort((a, b) => Math.Abs(SignedArea3d(b)).CompareTo(Math.Abs(SignedArea3d(a))));
            model.CleanWorkingBoundaries = rings3d;
            model.CleanWorkingBoundary = new List<Point3d>(rings3d[0]);
            int totalPts = 0;
            foreach (var r in rings3d) totalPts += r.Count;
            // Sources counts every source in the group, including those skipped for having fewer
            // than three usable vertices.
            model.Diagnostics.Add("WORKING_EXPLICIT_OK | Sources=" + group.Sources.Count + " | Rings=" + rings3d.Count + " | Pts=" + totalPts);
        }

        /// <summary>
        /// The sign that moves an offset outward depends on the polyline's winding, so both
        /// +distance and -distance are tried. The closed result with the largest area is kept, and
        /// it must exceed the original area by more than tol². An inward offset therefore never
        /// wins, and if neither side grows the loop, this throws.
        /// </summary>
        private static List<Point2d> OffsetClosed(IList<Point2d> loop, double distance, double tol)
        {
            using (var pl = new Polyline(loop.Count))
            {
                for (int i = 0; i < loop.Count; i++) pl.AddVertexAt(i, loop[i], 0, 0, 0);
                pl.Closed = true;
                double originalArea = Math.Abs(SignedArea(loop));
                List<Point2d> best = null;
                double bestArea = originalArea;
                foreach (double side in new[] { distance, -distance })
                {
                    DBObjectCollection offsets = null;
                    try
                    {
                        // GetOffsetCurves can return several curves. Each closed polyline with
                        // three or more vertices is clipped of self-crossings before its area is
                        // compared.
                        offsets = pl.GetOffsetCurves(side);
                        if (offsets == null) continue;
                        foreach (DBObject obj in offsets)
                        {
                            var result = obj as Polyline;
                            if (result == null || !result.Closed || result.NumberOfVertices < 3) continue;
                            var pts = new List<Point2d>();
                            for (int i = 0; i < result.NumberOfVertices; i++) pts.Add(result.GetPoint2dAt(i));
                            pts = ClipSelfIntersections(pts, tol);
                            double area = Math.Abs(SignedArea(pts));
                            if (pts.Count >= 3 && area > bestArea + tol * tol)
                            {
                                best = pts;
                                bestArea = area;
                            }
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    {
                        // Bu taraf için offset başarısız — diğer tarafı dene.
                    }
                    finally
                    {
                        // The offset curves are only read for their points, so every returned
                        // object is disposed, whether or not it was chosen.
                        if (offsets != null)
                            foreach (DBObject obj in offsets) obj.Dispose();
                    }
                }
                if (best == null)
                    throw new InvalidOperationException("Bir taban zonunun dış çalışma offset'i üretilemedi.");
                return best;
            }
        }

        /// <summary>
        /// Repeatedly finds the first crossing of two non-adjacent edges, splits the ring at the
        /// crossing point into two loops, and keeps the loop with the larger absolute area,
        /// discarding the smaller lobe. After each split the scan restarts, for at most 64 splits.
        /// Near-duplicate vertices are removed before the scan and after every split.
        /// </summary>
        private static List<Point2d> ClipSelfIntersections(List<Point2d> source, double tol)
        {
            var work = RemoveNearDuplicates(source, Math.Max(tol, 1e-8));
            for (int guard = 0; guard < 64; guard++)
            {
                bool changed = false;
                int n = work.Count;
                for (int i = 0; i < n && !changed; i++)
                {
                    Point2d a0 = work[i];
                    Point2d a1 = work[(i + 1) % n];
                    for (int j = i + 2; j < n; j++)
                    {
                        // Skips the pair where edge j's end wraps around to edge i's start (the
                        // last edge against the first), because adjacent edges always share a
                        // vertex.
                        if ((j + 1) % n == i) continue;
                        Point2d b0 = work[j];
                        Point2d b1 = work[(j + 1) % n];
                        if (!TrySegmentIntersection(a0, a1, b0, b1, tol, out Point2d hit)) continue;
                        var splitA = new List<Point2d> { hit };
                        // splitA takes vertices i+1 through j and splitB takes j+1 through i,
                        // wrapping around. For example, with n=6, i=0 and j=3: splitA is
                        // hit,1,2,3,hit and splitB is hit,4,5,0,hit.
                        for (int k = (i + 1) % n; k != (j + 1) % n; k = (k + 1) % n) splitA.Add(work[k]);
                        splitA.Add(hit);
                        var splitB = new List<Point2d> { hit };
                        for (int k = (j + 1) % n; k != (i + 1) % n; k = (k + 1) % n) splitB.Add(work[k]);
                        splitB.Add(hit);
                        // The repeated closing hit point is dropped so each split stays an open
                        // list like its input.
                        if (splitA.Count > 1 && splitA[0].GetDistanceTo(splitA[splitA.Count - 1]) <= tol)
                            splitA.RemoveAt(splitA.Count - 1);
                        if (splitB.Count > 1 && splitB[0].GetDistanceTo(splitB[splitB.Count - 1]) <= tol)
                            splitB.RemoveAt(splitB.Count - 1);
                        work = Math.Abs(SignedArea(splitA)) >= Math.Abs(SignedArea(splitB)) ? splitA : splitB;
                        work = RemoveNearDuplicates(work, Math.Max(tol, 1e-8));
                        changed = true;
                        break;
                    }
                }
                if (!changed) break;
            }
            return work;
        }

        /// <summary>
        /// Turns each loop into a Region and unites two regions only when their intersection area
        /// exceeds max(1e-12, tol²), so loops that merely touch stay separate. The first pass
        /// merges each new loop into the first accumulated region it overlaps. The second pass
        /// repeats pairwise checks, because a union can make two earlier regions overlap. Each
        /// region is then exploded back into loops, which are clipped, filtered by area and sorted
        /// largest first.
        /// </summary>
        private static List<List<Point2d>> UnionBoundaries(IList<List<Point2d>> loops, double tol)
        {
            var accumulated = new List<Region>();
            try
            {
                foreach (List<Point2d> loop in loops)
                {
                    Region next = CreateRegion(loop);
                    bool merged = false;
                    for (int i = 0; i < accumulated.Count; i++)
                    {
                        // Kopyalar üzerinde kesişim denenir; çakışma varsa asıl region'lar birleştirilir.
                        var cand = accumulated[i].Clone() as Region;
                        // The overlap test runs on clones because BoolIntersect rewrites the
                        // region it is called on; the real regions are united only once overlap is
                        // confirmed.
                        var unionCand = next.Clone() as Region;
                        if (cand == null || unionCand == null) { cand?.Dispose(); unionCand?.Dispose(); continue; }
                        try
                        {
                            double beforeUnion = Math.Abs(cand.Area);
                            double operandArea = Math.Abs(unionCand.Area);
                            cand.BooleanOperation(BooleanOperationType.BoolIntersect, unionCand);
                            double afterUnion = 0;
                            // Reading Area can throw on an empty intersection, and that case
                            // counts as no overlap.
                            try { afterUnion = Math.Abs(cand.Area); } catch { afterUnion = 0; }
                            if (afterUnion > Math.Max(1e-12, tol * tol))
                            {
                                accumulated[i].BooleanOperation(BooleanOperationType.BoolUnite, next);
                                merged = true;
                                break;
                            }
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                        finally { cand.Dispose(); unionCand.Dispose(); }
                    }
                    // When next has been united into an accumulated region, it is no longer needed
                    // and is disposed; otherwise the list takes ownership of it.
                    if (merged) next.Dispose();
                    else accumulated.Add(next);
                }

                bool changed = true;
                int guard = 0;
                // Each merge restarts the scan, because removing index j shifts the later regions;
                // the number of rounds is capped at 32.
                while (changed && guard++ < 32)
                {
                    changed = false;
                    for (int i = 0; i < accumulated.Count && !changed; i++)
                    {
                        for (int j = i + 1; j < accumulated.Count; j++)
                        {
                            var cand = accumulated[i].Clone() as Region;
                            var unionCand = accumulated[j].Clone() as Region;
                            if (cand == null || unionCand == null) { cand?.Dispose(); unionCand?.Dispose(); continue; }
                            try
                            {
                                cand.BooleanOperation(BooleanOperationType.BoolIntersect, unionCand);
                                double aa = 0;
                                try { aa = Math.Abs(cand.Area); } catch { aa = 0; }
                                if (aa > Math.Max(1e-12, tol * tol))
                                {
                                    accumulated[i].BooleanOperation(BooleanOperationType.BoolUnite, accumulated[j]);
                                    // accumulated[i] now covers region j's area, so j is disposed
                                    // and removed.
                                    accumulated[j].Dispose();
                                    accumulated.RemoveAt(j);
                                    changed = true;
                                    break;
                                }
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
                            finally { cand.Dispose(); unionCand.Dispose(); }
                        }
                    }
                }

                var result = new List<List<Point2d>>();
                foreach (Region region in accumulated)
                {
                    // Every boundary loop of a united region comes back as its own loop. All loops
                    // from all regions are pooled and then sorted together by area.
                    List<List<Point2d>> extracted = ExtractAllLoops(region, tol);
                    foreach (List<Point2d> loop in extracted)
                    {
                        List<Point2d> clipped = ClipSelfIntersections(loop, tol);
                        if (clipped.Count >= 3 && Math.Abs(SignedArea(clipped)) > Math.Max(1e-12, tol * tol)) result.Add(clipped);
                    }
                }
                result.Sort((a, b) => Math.Abs(SignedArea(b)).CompareTo(Math.Abs(SignedArea(a))));
                return result;
            }
            finally
            {
                foreach (Region region in accumulated) region.Dispose();
            }
        }

        /// <summary>
        /// Checks every edge of every zone, including the closing edge, finds the point on that
        /// edge nearest to p, and evaluates that zone's bottom elevation there. The nearest edge
        /// wins. When two squared distances tie within 1e-12, the lower Z replaces the current one
        /// only if it is lower by more than zTol. Throws when no zone has any boundary edge.
        /// </summary>
        private static double ResolveLowestNearestZ(Point2d p, IList<ExcavationPlanZone> zones, double zTol)
        {
            double bestDistanceSq = double.MaxValue;
            double bestZ = 0;
            bool found = false;
            foreach (ExcavationPlanZone zone in zones)
            {
                if (zone.Boundary == null) continue;
                for (int i = 0; i < zone.Boundary.Count; i++)
                {
                    Point2d a = zone.Boundary[i];
                    Point2d b = zone.Boundary[(i + 1) % zone.Boundary.Count];
                    double distanceSq = DistanceSquaredToSegment(p, a, b, out double t);
                    var nearest = new Point2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
                    double z = zone.BottomElevationResolver(nearest);
                    if (!found || distanceSq < bestDistanceSq - 1e-12)
                    {
                        found = true;
                        bestDistanceSq = distanceSq;
                        bestZ = z;
                    }
                    else if (Math.Abs(distanceSq - bestDistanceSq) <= 1e-12 && z < bestZ - zTol)
                    {
                        bestZ = z;
                    }
                }
            }
            if (!found) throw new InvalidOperationException("Çalışma sınırı Z değeri çözümlenemedi.");
            return bestZ;
        }

        /// <summary>
        /// Projects p onto line ab and clamps t to [0,1], so the distance is to the segment. A
        /// degenerate segment (squared length ≤ 1e-20) gives the distance to a with t=0. For
        /// example, with a=(0,0), b=(10,0) and p=(12,3), t=1.2 is clamped to 1, the nearest point
        /// is (10,0), and the result is 13.
        /// </summary>
        private static double DistanceSquaredToSegment(Point2d p, Point2d a, Point2d b, out double t)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            if (len2 <= 1e-20) { t = 0; return p.GetDistanceTo(a) * p.GetDistanceTo(a); }
            t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            t = Math.Max(0, Math.Min(1, t));
            double dxp = p.X - (a.X + dx * t);
            double dyp = p.Y - (a.Y + dy * t);
            return dxp * dxp + dyp * dyp;
        }

        /// <summary>
        /// Solves a + t1(b−a) = c + t2(d−c) using cross products. A |den| ≤ tol counts as parallel;
        /// den is not normalised, so this tolerance scales with the segment lengths. Only interior
        /// crossings with t1 and t2 in (tol, 1−tol) count, so meeting at endpoints is not reported.
        /// For example, a=(0,0), b=(2,2), c=(0,2), d=(2,0) give den=-8, t1=t2=0.5 and hit=(1,1).
        /// </summary>
        private static bool TrySegmentIntersection(Point2d a, Point2d b, Point2d c, Point2d d, double tol, out Point2d hit)
        {
            hit = Point2d.Origin;
            double r1 = b.X - a.X, s1 = b.Y - a.Y, r2 = d.X - c.X, s2 = d.Y - c.Y;
            double den = r1 * s2 - s1 * r2;
            if (Math.Abs(den) <= tol) return false;
            double q1 = c.X - a.X, q2 = c.Y - a.Y;
            double t1 = (q1 * s2 - q2 * r2) / den;
            double t2 = (q1 * s1 - q2 * r1) / den;
            if (t1 <= tol || t1 >= 1 - tol || t2 <= tol || t2 >= 1 - tol) return false;
            hit = new Point2d(a.X + t1 * r1, a.Y + t1 * s1);
            return true;
        }

        /// <summary>
        /// Builds a closed polyline from the points, passes a clone of it to
        /// Region.CreateFromCurves, and disposes the curve collection. It returns the first region
        /// and disposes any others, so the caller owns the result. Throws when no region is
        /// created.
        /// </summary>
        private static Region CreateRegion(IList<Point2d> pts)
        {
            using (var pl = new Polyline(pts.Count))
            {
                for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, pts[i], 0, 0, 0);
                pl.Closed = true;
                var curves = new DBObjectCollection();
                curves.Add(pl.Clone() as DBObject);
                DBObjectCollection regions = null;
                try
                {
                    regions = Region.CreateFromCurves(curves);
                }
                finally
                {
                    foreach (DBObject obj in curves) obj?.Dispose();
                }
                if (regions == null || regions.Count == 0) throw new InvalidOperationException("Çalışma Region üretilemedi.");
                var result = regions[0] as Region;
                for (int i = 1; i < regions.Count; i++) regions[i].Dispose();
                return result;
            }
        }

        /// <summary>
        /// Explodes the region into curves and flattens each one into straight segments. It then
        /// chains the segments into loops by matching endpoints within joinTol, max(1e-7, 20·tol),
        /// reversing a segment when its end rather than its start meets the current point. Each
        /// still-unused segment seeds a new loop, and curved parts are sampled with a chord of at
        /// least 0.01 or 100·tol.
        /// </summary>
        private static List<List<Point2d>> ExtractAllLoops(Region region, double tol)
        {
            var parts = new DBObjectCollection();
            region.Explode(parts);
            try
            {
                var edges = new List<Tuple<Point2d, Point2d>>();
                foreach (DBObject obj in parts)
                {
                    if (!(obj is Curve c)) continue;
                    AppendCurveSegments(edges, c, Math.Max(0.01, tol * 100.0));
                }

                var used = new bool[edges.Count];
                var loops = new List<List<Point2d>>();
                double joinTol = Math.Max(1e-7, tol * 20.0);

                for (int seed = 0; seed < edges.Count; seed++)
                {
                    if (used[seed]) continue;
                    used[seed] = true;
                    var loop = new List<Point2d> { edges[seed].Item1, edges[seed].Item2 };
                    Point2d start = edges[seed].Item1;
                    Point2d current = edges[seed].Item2;
                    int guard = 0;
                    // The guard caps the walk at the edge count plus 10. When no unused edge
                    // touches the current point, the chain stops open and is still kept if its
                    // area passes the filter.
                    while (current.GetDistanceTo(start) > joinTol && guard++ < edges.Count + 10)
                    {
                        int nextIndex = -1;
                        bool reverse = false;
                        for (int i = 0; i < edges.Count; i++)
                        {
                            if (used[i]) continue;
                            if (edges[i].Item1.GetDistanceTo(current) <= joinTol) { nextIndex = i; break; }
                            if (edges[i].Item2.GetDistanceTo(current) <= joinTol) { nextIndex = i; reverse = true; break; }
                        }
                        if (nextIndex < 0) break;
                        used[nextIndex] = true;
                        current = reverse ? edges[nextIndex].Item1 : edges[nextIndex].Item2;
                        loop.Add(current);
                    }
                    // Drops the end point when the walk returned to its start, so the loop is
                    // stored open; a closed triangle walks to 4 points before this.
                    if (loop.Count >= 4 && loop[loop.Count - 1].GetDistanceTo(loop[0]) <= joinTol) loop.RemoveAt(loop.Count - 1);
                    loop = RemoveNearDuplicates(loop, joinTol);
                    if (loop.Count >= 3 && Math.Abs(SignedArea(loop)) > Math.Max(1e-12, tol * tol)) loops.Add(loop);
                }

                return loops;
            }
            finally
            {
                foreach (DBObject obj in parts) obj.Dispose();
            }
        }

        /// <summary>
        /// Adds a Line as one edge. Any other curve is cut into ceil(max(chord, length) / chord)
        /// equal parameter steps, clamped to 2..512; with chord 0.01, an arc of length 1 gives 100
        /// segments and one of length 10 gives 512. When the length cannot be measured, the
        /// start-to-end distance is used, and then the chord.
        /// </summary>
        private static void AppendCurveSegments(List<Tuple<Point2d, Point2d>> edges, Curve c, double chord)
        {
            var line = c as Line;
            if (line != null)
            {
                edges.Add(Tuple.Create(new Point2d(line.StartPoint.X, line.StartPoint.Y), new Point2d(line.EndPoint.X, line.EndPoint.Y)));
                return;
            }

            double dist;
            try
            {
                dist = c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam);
            }
            catch
            {
                try { dist = c.StartPoint.DistanceTo(c.EndPoint); } catch { dist = chord; }
            }
            int segs = Math.Max(2, Math.Min(512, (int)Math.Ceiling(Math.Max(chord, dist) / Math.Max(chord, 0.01))));
            Point3d prev;
            try { prev = c.StartPoint; }
            catch { return; }
            for (int i = 1; i <= segs; i++)
            {
                double p = c.StartParam + (c.EndParam - c.StartParam) * (i / (double)segs);
                Point3d next;
                // A sample point that fails is skipped, and the next good sample joins back to the
                // last good point.
                try { next = c.GetPointAtParameter(p); }
                catch { continue; }
                var a = new Point2d(prev.X, prev.Y);
                var b = new Point2d(next.X, next.Y);
                if (a.GetDistanceTo(b) > 1e-10) edges.Add(Tuple.Create(a, b));
                prev = next;
            }
        }

        /// <summary>
        /// Compares each point only with the last point kept, so the first and last points of a
        /// closed list are never compared with each other.
        /// </summary>
        private static List<Point2d> RemoveNearDuplicates(List<Point2d> pts, double tol)
        {
            var result = new List<Point2d>();
            foreach (Point2d p in pts)
                if (result.Count == 0 || result[result.Count - 1].GetDistanceTo(p) > tol) result.Add(p);
            return result;
        }

        /// <summary>
        /// Uses the shoelace sum, wrapping from the last point to the first; the result is positive
        /// for counterclockwise order. For example, (0,0),(1,0),(1,1),(0,1) gives a sum of 2 and an
        /// area of 1.
        /// </summary>
        private static double SignedArea(IList<Point2d> pts)
        {
            double sum = 0;
            if (pts == null) return 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point2d a = pts[i], b = pts[(i + 1) % pts.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return 0.5 * sum;
        }

        /// <summary>
        /// Uses the same shoelace sum on the X and Y of 3D points and ignores Z, so it gives the
        /// plan area.
        /// </summary>
        private static double SignedArea3d(IList<Point3d> pts)
        {
            double sum = 0;
            if (pts == null) return 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point3d a = pts[i], b = pts[(i + 1) % pts.Count];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return 0.5 * sum;
        }
    }
}
