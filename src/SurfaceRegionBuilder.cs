using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// Cuts overlap outlines into closed pieces along zero-difference contours; all matching is
    /// planar (X/Y only) and within a caller-given tolerance.
    /// </summary>
    internal static class SurfaceRegionBuilder
    {
        /// <summary>
        /// Splits all overlap candidates by all zero contours, one cutter after another.
        /// Regions that a cutter does not split are kept as they are.
        /// </summary>
        public static List<Polyline> SplitAllOverlapsByZeroContours(
            List<Polyline> overlapPolys,
            List<Polyline> zeroContours,
            double tol)
        {
            if (overlapPolys == null) throw new ArgumentNullException(nameof(overlapPolys));
            if (zeroContours == null) throw new ArgumentNullException(nameof(zeroContours));

            // Start: all overlap candidates become "current region set"
            var result = new List<Polyline>(overlapPolys.Where(p => p != null));

            // Apply each cutter sequentially
            foreach (var cutter in zeroContours)
            {
                if (cutter == null || cutter.NumberOfVertices < 2) continue;

                // Each cutter builds a fresh region list, so pieces made by one cutter are offered
                // to every later cutter.
                var next = new List<Polyline>();

                foreach (var region in result)
                {
                    if (region == null || region.NumberOfVertices < 3)
                        continue;

                    // Regions are forced closed in place, which modifies the caller's polylines.
                    if (!region.Closed) region.Closed = true;

                    // A single touch point cannot separate a region, so at least two distinct
                    // crossings are needed before attempting a split.
                    if (!IntersectsAtLeastTwoPoints(region, cutter, tol))
                    {
                        // Not split by this cutter; keep it (it may be split by the next cutter)
                        next.Add(region);
                        continue;
                    }

                    // Always split into both sides (no side selection)
                    var pieces = SplitRegionByCutterIterative(region, cutter, tol);

                    // If something goes wrong and we get nothing, keep the original piece
                    if (pieces == null || pieces.Count == 0)
                        next.Add(region);
                    else
                        next.AddRange(pieces);
                }

                // Null regions and regions with fewer than three vertices are dropped here, not
                // carried forward.
                result = next;
            }

            return result;
        }

        /// <summary>
        /// Split one region by one cutter until it can't be split anymore.
        /// Pieces that can no longer be split are returned as they are.
        /// </summary>
        private static List<Polyline> SplitRegionByCutterIterative(
            Polyline region,
            Polyline cutter,
            double tol)
        {
            var output = new List<Polyline>();
            var queue = new Queue<Polyline>();
            var usedChords = new List<Polyline>();
            queue.Enqueue(region);
            // The ends of chords already cut: each piece touches the cutter there, which is no new crossing.
            var cutEnds = new List<Point2d>();

            while (queue.Count > 0)
            {
                var r = queue.Dequeue();
                // A piece too small to be a polygon is discarded rather than returned.
                if (r == null || r.NumberOfVertices < 3) continue;
                if (!r.Closed) r.Closed = true;

                // 2 distinct intersection points?
                var pts = GetUniqueIntersections2D(r, cutter, tol);
                // Points lying on a stretch already used as a chord are boundary of the pieces, not
                // new crossings.
                pts = pts.Where(p => !usedChords.Any(c => Enumerable.Range(0, c.NumberOfVertices - 1)
                    .Any(i => IsPointOnSegment2D(p, c.GetPoint2dAt(i), c.GetPoint2dAt(i + 1), tol)))).ToList();
                pts.RemoveAll(p => cutEnds.Exists(e => e.GetDistanceTo(p) <= tol));
                // Fewer than two crossings means this cutter no longer separates the piece, which
                // ends the loop for it.
                if (pts.Count < 2)
                {
                    // Can't split anymore -> keep this piece
                    output.Add(r);
                    continue;
                }

                // Order along cutter
                var ordered = pts
                    .Select(p => new { P = p, T = GetCutterParam(cutter, p, tol) })
                    .OrderBy(x => x.T)
                    .ToList();

                // Only the first consecutive pair of crossings whose stretch runs inside the piece is
                // used; further crossings are handled when the resulting pieces are dequeued again.
                int k = 0;
                while (k + 1 < ordered.Count &&
                       !IsInside2D(r, cutter.GetPointAtParameter((ordered[k].T + ordered[k + 1].T) / 2)))
                    k++;
                if (k + 1 >= ordered.Count)
                {
                    output.Add(r);
                    continue;
                }
                var p1 = ordered[k].P;
                var p2 = ordered[k + 1].P;

                // Extract chord on cutter between p1/p2 (open polyline)
                var chord = ExtractChordOnCutter(cutter, p1, p2, tol);
                // Without a usable chord the piece is kept whole instead of risking a malformed
                // split.
                if (chord == null || chord.NumberOfVertices < 2)
                {
                    output.Add(r);
                    continue;
                }

                try
                {
                    // Both halves go back on the queue, so a cutter crossing the region four times
                    // yields three or more pieces over several passes.
                    var (partA, partB) = SplitPolygonByChord(r, chord, p1, p2, tol);
                    cutEnds.Add(p1);
                    cutEnds.Add(p2);

                    // Repeat until cutter can't split anymore
                    queue.Enqueue(partA);
                    queue.Enqueue(partB);
                    usedChords.Add(chord);
                }
                catch
                {
                    // If split fails, keep the original piece
                    output.Add(r);
                }
            }

            return output;
        }

        // ----------------- intersection helpers -----------------

        private static bool IntersectsAtLeastTwoPoints(Polyline region, Polyline cutter, double tol)
        {
            var pts = GetUniqueIntersections2D(region, cutter, tol);
            return pts.Count >= 2;
        }

        private static bool IsInside2D(Polyline pl, Point3d q)
        {
            bool inside = false;
            int n = pl.NumberOfVertices;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = pl.GetPoint2dAt(i);
                var b = pl.GetPoint2dAt(j);
                if ((a.Y > q.Y) != (b.Y > q.Y) &&
                    q.X < (b.X - a.X) * (q.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Crossings closer than tol are merged; e.g. with tol 1e-4, points 5e-5 apart count as
        /// one, so a cutter passing exactly through a vertex does not report a false pair.
        /// </summary>
        private static List<Point2d> GetUniqueIntersections2D(Polyline region, Polyline cutter, double tol)
        {
            var pts3 = new Point3dCollection();
            region.IntersectWith(
                cutter,
                Intersect.OnBothOperands,
                pts3,
                IntPtr.Zero,
                IntPtr.Zero);

            var unique = new List<Point2d>();
            foreach (Point3d p3 in pts3)
            {
                var p = new Point2d(p3.X, p3.Y);

                bool dup = false;
                foreach (var u in unique)
                {
                    if (p.GetDistanceTo(u) <= tol) { dup = true; break; }
                }
                if (!dup) unique.Add(p);
            }

            return unique;
        }

        /// <summary>
        /// Falls back from parameter to distance, then to 0, so sorting never throws; a mix of
        /// fallback values can misorder points.
        /// </summary>
        private static double GetCutterParam(Polyline cutter, Point2d p, double tol)
        {
            var p3 = new Point3d(p.X, p.Y, 0);
            var closest = cutter.GetClosestPointTo(p3, false);

            try { return cutter.GetParameterAtPoint(closest); }
            catch
            {
                try { return cutter.GetDistAtPoint(closest); }
                catch { return 0.0; }
            }
        }

        /// <summary>
        /// Creates an OPEN polyline representing the cutter chord between p1 and p2.
        /// It includes intermediate vertices of the raw zero contour between endpoints (and forces endpoints p1/p2).
        /// </summary>
        private static Polyline ExtractChordOnCutter(Polyline cutter, Point2d p1, Point2d p2, double tol)
        {
            // Projecting onto the cutter first keeps the later parameter lookups on the curve even
            // when the intersection points lie slightly off it.
            var pr1 = cutter.GetClosestPointTo(new Point3d(p1.X, p1.Y, 0), false);
            var pr2 = cutter.GetClosestPointTo(new Point3d(p2.X, p2.Y, 0), false);

            double t1, t2;
            try
            {
                t1 = cutter.GetParameterAtPoint(pr1);
                t2 = cutter.GetParameterAtPoint(pr2);
            }
            catch
            {
                return null;
            }

            // Parameters are swapped so the chord always runs in increasing cutter direction, with
            // pr1 as its start.
            if (t2 < t1)
            {
                var ttmp = t2; t2 = t1; t1 = ttmp;
                var prtmp = pr2; pr2 = pr1; pr1 = prtmp;
            }

            var open = new Polyline();
            int oi = 0;

            // Force first endpoint
            open.AddVertexAt(oi++, new Point2d(pr1.X, pr1.Y), 0, 0, 0);

            // Add intermediate raw vertices between params
            for (int i = 0; i < cutter.NumberOfVertices; i++)
            {
                var v2 = cutter.GetPoint2dAt(i);
                var v3 = new Point3d(v2.X, v2.Y, 0);

                var vpr = cutter.GetClosestPointTo(v3, false);
                double tv = cutter.GetParameterAtPoint(vpr);

                // Raw vertices within tol of either endpoint parameter are skipped so they do not
                // duplicate the forced endpoints.
                if (tv > t1 + tol && tv < t2 - tol)
                {
                    var pt2 = cutter.GetPoint2dAt(i);
                    open.AddVertexAt(oi++, pt2, 0, 0, 0);
                }
            }

            // Force last endpoint
            open.AddVertexAt(oi++, new Point2d(pr2.X, pr2.Y), 0, 0, 0);

            open.Closed = false;

            return open;
        }

        /// <summary>
        /// Split a closed polygon into 2 closed polygons using a chord polyline (open).
        /// </summary>
        public static (Polyline partA, Polyline partB) SplitPolygonByChord(
            Polyline polygon,
            Polyline chord,
            Point2d p1,
            Point2d p2,
            double tol)
        {
            if (polygon == null) throw new ArgumentNullException(nameof(polygon));
            if (chord == null) throw new ArgumentNullException(nameof(chord));
            // The loop arithmetic relies on the last vertex wrapping to the first.
            if (!polygon.Closed) throw new InvalidOperationException("Polygon must be closed.");

            var loop = GetPolygonPoints(polygon);

            // Crossings normally fall mid-edge, so they are inserted as real vertices before the
            // loop is split at them.
            loop = InsertPointOnClosedLoop(loop, p1, tol);
            loop = InsertPointOnClosedLoop(loop, p2, tol);

            int i1 = FindIndex(loop, p1, tol);
            int i2 = FindIndex(loop, p2, tol);

            // Equal indices mean p1 and p2 fall within tol of the same vertex, which cannot
            // produce two pieces.
            if (i1 < 0 || i2 < 0 || i1 == i2)
                throw new InvalidOperationException("Could not locate p1/p2 on polygon loop.");

            // The two chains share p1 and p2 as end vertices and together cover the whole boundary
            // once.
            var chain12 = ExtractChain(loop, i1, i2);
            var chain21 = ExtractChain(loop, i2, i1);

            var chordPts = GetChordPointsEnsured(chord, p1, p2, tol);

            var partA = BuildClosed(chain12, Reverse(chordPts));
            // The second piece walks the boundary from p2 to p1, so it takes the chord in its own
            // p1-to-p2 direction to close correctly.
            var partB = BuildClosed(chain21, chordPts);

            return (partA, partB);
        }

        private static List<Point2d> GetPolygonPoints(Polyline pl)
        {
            var pts = new List<Point2d>(pl.NumberOfVertices);
            for (int i = 0; i < pl.NumberOfVertices; i++)
                pts.Add(pl.GetPoint2dAt(i));
            return pts;
        }

        private static int FindIndex(List<Point2d> pts, Point2d p, double tol)
        {
            for (int i = 0; i < pts.Count; i++)
                if (pts[i].GetDistanceTo(p) <= tol) return i;
            return -1;
        }

        /// <summary>
        /// Extract chain from startIdx to endIdx following increasing index (wrapping) until reaching endIdx.
        /// </summary>
        private static List<Point2d> ExtractChain(List<Point2d> loop, int startIdx, int endIdx)
        {
            // Terminates only because endIdx is a valid index reached by stepping through every
            // index modulo n.
            var chain = new List<Point2d>();
            int n = loop.Count;

            int i = startIdx;
            while (true)
            {
                chain.Add(loop[i]);
                if (i == endIdx) break;
                i = (i + 1) % n;
            }

            return chain;
        }

        private static Polyline BuildClosed(List<Point2d> chain, List<Point2d> chord)
        {
            var pl = new Polyline();
            int idx = 0;

            // Add chain
            foreach (var p in chain)
                pl.AddVertexAt(idx++, p, 0, 0, 0);

            // Add chord points, skipping duplicates of last chain point
            foreach (var p in chord)
            {
                // The chord starts at the chain's last point, so that exact duplicate is skipped;
                // the chord's far end may still duplicate the first chain vertex.
                if (idx > 0)
                {
                    var last = pl.GetPoint2dAt(idx - 1);
                    if (last.GetDistanceTo(p) < 1e-12)
                        continue;
                }
                pl.AddVertexAt(idx++, p, 0, 0, 0);
            }

            pl.Closed = true;
            return pl;
        }

        private static List<Point2d> GetChordPointsEnsured(Polyline chord, Point2d p1, Point2d p2, double tol)
        {
            var pts = new List<Point2d>();
            for (int i = 0; i < chord.NumberOfVertices; i++)
                pts.Add(chord.GetPoint2dAt(i));

            if (pts.Count >= 2)
            {
                // If order is reversed, flip chord
                if (pts[0].GetDistanceTo(p1) > tol && pts[0].GetDistanceTo(p2) <= tol)
                    pts.Reverse();
            }

            if (pts.Count == 0) return pts;

            // Endpoints are guaranteed to meet the boundary so each piece closes through p1 and
            // p2.
            if (pts[0].GetDistanceTo(p1) > tol) pts.Insert(0, p1);
            if (pts[pts.Count - 1].GetDistanceTo(p2) > tol) pts.Add(p2);

            return pts;
        }

        private static List<Point2d> Reverse(List<Point2d> list)
        {
            var r = new List<Point2d>(list);
            r.Reverse();
            return r;
        }

        // ----------------- closed loop edge insertion -----------------

        private static List<Point2d> InsertPointOnClosedLoop(List<Point2d> loop, Point2d p, double tol)
        {
            // If already a vertex, fine
            foreach (var q in loop)
                if (q.GetDistanceTo(p) <= tol) return loop;

            int n = loop.Count;

            for (int i = 0; i < n; i++)
            {
                var a = loop[i];
                var b = loop[(i + 1) % n];

                if (!IsPointOnSegment2D(p, a, b, tol))
                    continue;

                // A point within tol of an edge end is treated as already present rather than
                // inserted as a near-duplicate.
                if (p.GetDistanceTo(a) <= tol || p.GetDistanceTo(b) <= tol)
                    return loop;

                var newLoop = new List<Point2d>(loop.Count + 1);
                for (int j = 0; j <= i; j++) newLoop.Add(loop[j]);
                newLoop.Add(p);
                for (int j = i + 1; j < loop.Count; j++) newLoop.Add(loop[j]);

                return newLoop;
            }

            // A point matching no vertex or edge leaves the loop unchanged, which makes FindIndex
            // fail in the caller.
            return loop;
        }

        private static bool IsPointOnSegment2D(Point2d p, Point2d a, Point2d b, double tol)
        {
            double minX = Math.Min(a.X, b.X) - tol;
            double maxX = Math.Max(a.X, b.X) + tol;
            double minY = Math.Min(a.Y, b.Y) - tol;
            double maxY = Math.Max(a.Y, b.Y) + tol;

            if (p.X < minX || p.X > maxX || p.Y < minY || p.Y > maxY)
                return false;

            Vector2d v = b - a;
            Vector2d w = p - a;

            double cross = w.X * v.Y - w.Y * v.X;
            // The cross product is not normalised, so the lateral tolerance scales with edge
            // length: an edge of length 10 accepts points about tol/10 off the line.
            if (Math.Abs(cross) > tol) return false;

            double dot = w.DotProduct(v);
            if (dot < -tol) return false;

            double len2 = v.LengthSqrd;
            // Dot lies in [0, |v|²] for points between a and b; the tolerance here is in squared
            // units.
            if (dot > len2 + tol) return false;

            return true;
        }
    }
}
