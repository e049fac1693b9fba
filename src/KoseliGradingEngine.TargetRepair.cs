/*
 * Fits grading geometry to a finished target outline. It scores candidate target rings and strips
 * backtracking spikes from target paths. It trims or erases corner feature lines, surface tie
 * lines and surface edge lines so that they stop at the target, and it moves daylight points onto
 * indexed corner clips. It also groups tie lines into overlap families keyed by source segment and
 * cross grade, then joins the ray ends of neighbouring rays in each family with 3D breaklines. The
 * repair and prune methods open entities for write in the caller's transaction, erase or rewrite
 * them, and rebuild the result's id lists so that they hold only the survivors; the shared plan
 * helpers use X and Y only, while the plane intersection works in 3D.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    internal static partial class KoseliGradingEngine
    {
        /// <summary>
        /// Ranks a candidate ring with a base of its absolute area plus two large bonuses: 1e12
        /// when its winding sign matches the source and 1e11 when its size falls in the expected
        /// band. Below 1e11 square units, orientation therefore outranks the size band, and the
        /// size band outranks raw area. Example: source area -100 with expectedOutside, and a ring
        /// of area -95 gives 95 + 1e12 + 1e11.
        /// </summary>
        private static double ScoreTargetRing(List<Point3d> ring, double absArea, double sourceArea, double sourceAbs, bool expectedOutside)
        {
            // Null rings and rings with fewer than 3 points score negative infinity, so they rank
            // below any real ring.
            if (ring == null || ring.Count < 3) return double.NegativeInfinity;

            double a = SignedArea(ring);
            double score = absArea;

            // Math.Sign returns 0 for a zero area, so a degenerate ring only gets the orientation
            // bonus when the source is also zero.
            if (Math.Sign(a) == Math.Sign(sourceArea))
                score += 1e12;

            if (expectedOutside)
            {
                // An outside target may shrink by up to 10% of the source and still earn the band
                // bonus; an inside target may grow by up to 10%.
                if (absArea >= sourceAbs * 0.90)
                    score += 1e11;
            }
            else
            {
                if (absArea <= sourceAbs * 1.10)
                    score += 1e11;
            }

            return score;
        }

        /// <summary>
        /// Removes vertices where the path turns straight back on itself, and vertices whose
        /// segment to either neighbour has near-zero length. The path is cleaned before and after
        /// the loop.
        /// </summary>
        private static List<Point3d> RemoveBacktrackingTargetSpikes(List<Point3d> points, bool closed)
        {
            List<Point3d> result = CleanClippedPath(points, closed);
            if (result.Count < (closed ? 3 : 2)) return result;

            // Each pass removes at most one vertex and then rescans from the start, because
            // removal shifts indices and changes the neighbours. The guard caps the work at 100
            // passes.
            bool removed = true;
            int guard = 0;

            while (removed && guard++ < 100)
            {
                removed = false;

                int n = result.Count;
                // Closed rings test every vertex with wrap-around neighbours. Open paths skip both
                // endpoints, so the modulo never wraps for them.
                int startIndex = closed ? 0 : 1;
                int endExclusive = closed ? n : n - 1;

                for (int i = startIndex; i < endExclusive; i++)
                {
                    int prev = (i - 1 + n) % n;
                    int next = (i + 1) % n;

                    Point3d a = result[prev];
                    Point3d p = result[i];
                    Point3d b = result[next];

                    double d1x = p.X - a.X;
                    double d1y = p.Y - a.Y;
                    double d2x = b.X - p.X;
                    double d2y = b.Y - p.Y;

                    double l1 = Math.Sqrt(d1x * d1x + d1y * d1y);
                    double l2 = Math.Sqrt(d2x * d2x + d2y * d2y);

                    if (l1 < 1e-8 || l2 < 1e-8)
                    {
                        result.RemoveAt(i);
                        removed = true;
                        break;
                    }

                    // This is the cosine of the turn between the incoming and outgoing directions;
                    // -1 means an exact reversal.
                    double dot = (d1x * d2x + d1y * d2y) / (l1 * l2);

                    // Strong 180° return: previous and next points nearly coincide in plan.
                    // This is the classic daylight spike bumping backwards.
                    if (dot < -0.995 && HorizontalDistance(a, b) < Math.Max(0.05, 0.08 * (l1 + l2)))
                    {
                        result.RemoveAt(i);
                        removed = true;
                        break;
                    }
                }
            }

            return CleanClippedPath(result, closed);
        }

        /// <summary>
        /// Appends a point unless it lies within 1e-6 in 3D of the current last point. Only the
        /// last point is compared, so repeats that are not adjacent are still added.
        /// </summary>
        private static void AddPointIfDifferent(List<Point3d> list, Point3d p)
        {
            if (list == null) return;
            if (list.Count == 0 || list[list.Count - 1].DistanceTo(p) > 1e-6)
                list.Add(p);
        }

        /// <summary>
        /// Compares two paths point by point, in order, with a 3D tolerance of 1e-5. The same list,
        /// or two nulls, compare equal; the same points in a different order or with a different
        /// start do not.
        /// </summary>
        private static bool PathsEquivalent(List<Point3d> a, List<Point3d> b)
        {
            if (object.ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (a[i].DistanceTo(b[i]) > 1e-5) return false;
            return true;
        }

        /// <summary>
        /// Keeps corner feature lines consistent with the final target. A connector that crosses
        /// the target before its end is replaced by a two-point line from its start to the first
        /// crossing, on the same layer and style. A connector with no crossing survives only if its
        /// end lies on the target. The result's id list and count are then rebuilt from the
        /// survivors.
        /// </summary>
        private static void RepairCornerFeatureLinesToFinalTarget(Transaction tr, Database db, KoseliGradingResult result,
            List<Point3d> target, bool closed)
        {
            // If any argument check fails, the existing ids and count are left unchanged.
            if (result == null || target == null || target.Count < 2 || result.CornerFeatureLineIds == null) return;

            var repairedIds = new List<ObjectId>();
            foreach (ObjectId id in result.CornerFeatureLineIds)
            {
                if (id.IsNull || !id.IsValid) continue;
                try
                {
                    // The true argument opens erased objects too, so the IsErased test that
                    // follows is what filters them out.
                    var fl = tr.GetObject(id, OpenMode.ForWrite, true) as FeatureLine;
                    if (fl == null || fl.IsErased) continue;
                    // Only the first and last points are used. Any intermediate vertices of the
                    // original line are dropped when it is rebuilt.
                    Point3dCollection pts = fl.GetPoints(FeatureLinePointType.AllPoints);
                    if (pts == null || pts.Count < 2)
                    {
                        fl.Erase();
                        continue;
                    }

                    Point3d p0 = pts[0];
                    Point3d p1 = pts[pts.Count - 1];

                    // v1.30:
                    // Do NOT delete the whole high/low mini-surface connector just because
                    // its original endpoints were already moved by grading. Civil 3D Build
                    // Toposurface correctly flags a null-area triangle when either
                    // endpoint already sits on the other mini-surface edge.
                    //
                    // Trim any piece outside the generated finished target back to the
                    // first finished-edge intersection, preserving the existing overlap.
                    if (TryFirstConnectorTargetIntersection(p0, p1, target, closed, out Point3d hit, out double hitT))
                    {
                        // A crossing at the very end of the connector needs no trim. Any earlier
                        // crossing rebuilds the line rather than editing it, so the new ObjectId
                        // takes the place of the old one in the list.
                        if (hitT < 0.99999)
                        {
                            // The layer and style are read before Erase so that the replacement
                            // keeps them.
                            ObjectId layerId = fl.LayerId;
                            ObjectId styleId = fl.StyleId;
                            Point3d trimmedEnd = Interpolate(p0, p1, hitT);

                            fl.Erase();
                            var trimmed = new List<Point3d> { p0, trimmedEnd };
                            ObjectId newFl = CreateFeatureLineFromPoints(tr, db, trimmed, false, layerId, styleId);
                            repairedIds.Add(newFl);
                        }
                        else if (PointIsOnPath2D(p1, target, closed, 0.04))
                        {
                            // Already inside/on overlap. Keep it, because that is where
                            // Civil 3D needs a breakline for the mini-surface build.
                            repairedIds.Add(id);
                        }
                        else
                        {
                            // A connector whose only crossing is at its end is kept whether or not
                            // that end passes the 0.04 on-path test.
                            repairedIds.Add(id);
                        }
                    }
                    else
                    {
                        // A connector that never crosses the target is kept only if its end lies
                        // within 0.04 of the target in plan; otherwise it is erased.
                        if (PointIsOnPath2D(p1, target, closed, 0.04))
                        {
                            repairedIds.Add(id);
                            continue;
                        }

                        fl.Erase();
                    }
                }
                catch
                {
                    // Keep going; report count will show residual problems.
                }
            }

            // Ids that threw an exception were never added to repairedIds, so they drop out of
            // tracking even if their entity still exists.
            result.CornerFeatureLineIds.Clear();
            result.CornerFeatureLineIds.AddRange(repairedIds);
            result.CornerFeatureLineCount = repairedIds.Count;
        }


        /// <summary>
        /// Finds the crossing between the connector start→end and the target's edges that lies
        /// nearest to the start. t is the fraction along the connector and s the fraction along the
        /// target edge. A crossing at t≈0 is skipped, so a connector that starts on the boundary
        /// reports its next crossing instead.
        /// </summary>
        private static bool TryFirstConnectorTargetIntersection(Point3d start, Point3d end, List<Point3d> target, bool closed,
            out Point3d hit, out double tHit)
        {
            hit = Point3d.Origin;
            tHit = double.MaxValue;

            // On a closed target the loop also tests the closing edge from the last point back to
            // the first.
            int n = closed ? target.Count : target.Count - 1;
            for (int i = 0; i < n; i++)
            {
                Point3d b0 = target[i];
                Point3d b1 = target[(i + 1) % target.Count];
                if (TryLineIntersection2D(start, end, b0, b1, out Point3d p, out double t, out double s))
                {
                    // Small tolerances let crossings exactly at the connector's end, or at either
                    // end of a target edge, count.
                    if (t > 1e-6 && t <= 1.000001 && s >= -1e-6 && s <= 1.000001)
                    {
                        // Use the first positive crossing. For a finished-edge connector,
                        // the opening should be at the first generated boundary crossing.
                        if (t < tHit)
                        {
                            tHit = Math.Max(0.0, Math.Min(1.0, t));
                            hit = p;
                        }
                    }
                }
            }

            // double.MaxValue marks that no crossing was found. Any accepted t is clamped into
            // 0..1.
            return tHit < double.MaxValue;
        }


        /// <summary>
        /// True when the plan distance from p to any segment of the path is within tol. Each
        /// segment uses its clamped projection, and Z is ignored. Example: p=(5,0.03) against
        /// (0,0)-(10,0) gives t=0.5 and a squared distance of 0.0009, which is within 0.04²=0.0016.
        /// </summary>
        private static bool PointIsOnPath2D(Point3d p, List<Point3d> path, bool closed, double tol)
        {
            if (path == null || path.Count < 2) return false;
            int n = closed ? path.Count : path.Count - 1;
            double tol2 = tol * tol;
            for (int i = 0; i < n; i++)
            {
                Point3d a = path[i];
                Point3d b = path[(i + 1) % path.Count];
                double vx = b.X - a.X;
                double vy = b.Y - a.Y;
                double len2 = vx * vx + vy * vy;
                // Zero-length segments are skipped to avoid dividing by zero.
                if (len2 < 1e-12) continue;
                double t = ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2;
                if (t < 0.0) t = 0.0;
                if (t > 1.0) t = 1.0;
                double qx = a.X + t * vx;
                double qy = a.Y + t * vy;
                double dx = p.X - qx;
                double dy = p.Y - qy;
                if (dx * dx + dy * dy <= tol2) return true;
            }
            return false;
        }

        /// <summary>
        /// Trims each tie line in place at its first crossing of the target, keeping its start
        /// point. Lines with no crossing are kept only if their end lies on the target, and are
        /// erased otherwise. The id list is rebuilt from the kept lines.
        /// </summary>
        private static void RepairSurfaceTieLinesToFinalTarget(Transaction tr, KoseliGradingResult result, List<Point3d> target, bool closed)
        {
            if (result == null || result.SurfaceTieLineIds == null || target == null || target.Count < 2) return;

            var kept = new List<ObjectId>();
            foreach (ObjectId id in result.SurfaceTieLineIds)
            {
                if (id.IsNull || !id.IsValid) continue;
                try
                {
                    var line = tr.GetObject(id, OpenMode.ForWrite, true) as Line;
                    if (line == null || line.IsErased) continue;

                    // Surface tie lines are only structure/texture. Their visible ends should
                    // never extend outside the final grading polygon. v1.23 keeps the outside
                    // portion but Civil 3D Build Toposurface rejects lines crossing edges.
                    // So trim any outside section back at the first finished-edge intersection.
                    if (TryFirstConnectorTargetIntersection(line.StartPoint, line.EndPoint, target, closed,
                        out Point3d hit, out double hitT))
                    {
                        // The EndPoint is moved rather than the line recreated, so the ObjectId
                        // stays valid and is kept.
                        if (hitT < 0.99999)
                            line.EndPoint = Interpolate(line.StartPoint, line.EndPoint, hitT);

                        kept.Add(id);
                    }
                    else
                    {
                        // This line is fully outside the final target, or only touches it.
                        // Keeping it creates 0 m build artefacts.
                        if (PointIsOnPath2D(line.EndPoint, target, closed, 0.04))
                            kept.Add(id);
                        else
                            line.Erase();
                    }
                }
                catch { }
            }

            // Ids that were null, erased, not a Line, or that threw an exception are left out of
            // the rebuilt list.
            result.SurfaceTieLineIds.Clear();
            result.SurfaceTieLineIds.AddRange(kept);
        }

        /// <summary>
        /// Keeps an edge line only if both of its ends lie within 0.05 of the target in plan, and
        /// erases every other edge line. Lines that CreateLocalFaceEdgeBreaklines adds to the same
        /// list go through this test too if this runs after it.
        /// </summary>
        private static void PruneSurfaceEdgeLinesToFinalTarget(Transaction tr, KoseliGradingResult result, List<Point3d> target, bool closed)
        {
            if (result == null || result.SurfaceEdgeLineIds == null || target == null || target.Count < 2) return;

            var kept = new List<ObjectId>();
            foreach (ObjectId id in result.SurfaceEdgeLineIds)
            {
                if (id.IsNull || !id.IsValid) continue;
                try
                {
                    var line = tr.GetObject(id, OpenMode.ForWrite, true) as Line;
                    if (line == null || line.IsErased) continue;

                    // Keep only local near-corner return segments. A long guessed diagonal can
                    // land inside the slopes and create the giant bump seen on test shapes.
                    bool startOnTarget = PointIsOnPath2D(line.StartPoint, target, closed, 0.05);
                    bool endOnTarget = PointIsOnPath2D(line.EndPoint, target, closed, 0.05);

                    if (startOnTarget && endOnTarget)
                        kept.Add(id);
                    else
                        line.Erase();
                }
                catch { }
            }

            result.SurfaceEdgeLineIds.Clear();
            result.SurfaceEdgeLineIds.AddRange(kept);
        }


        /// <summary>
        /// Overwrites target points by index with the clipped positions. Out-of-range keys are
        /// ignored, and because each key is distinct the order of iteration does not matter.
        /// </summary>
        private static void ApplyIndexedCornerClips(List<Point3d> targetPoints, Dictionary<int, Point3d> clips)
        {
            if (targetPoints == null || clips == null) return;
            foreach (var kv in clips)
            {
                if (kv.Key < 0 || kv.Key >= targetPoints.Count) continue;
                targetPoints[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Each clip key is a source vertex index. The first corner pair whose Source lies within
        /// 0.06 of that vertex in plan is chosen, and the daylight point nearest to that pair's
        /// current Daylight is replaced by the clip.
        /// </summary>
        private static void ApplySurfaceCornerClips(List<Point3d> daylight, List<CornerPair> cornerPairs,
            List<Point3d> sourceVertices, Dictionary<int, Point3d> clips)
        {
            if (daylight == null || cornerPairs == null || sourceVertices == null || clips == null) return;
            foreach (var kv in clips)
            {
                if (kv.Key < 0 || kv.Key >= sourceVertices.Count) continue;
                Point3d src = sourceVertices[kv.Key];
                CornerPair best = null;
                foreach (CornerPair pair in cornerPairs)
                {
                    // The first match wins, so two pairs within 0.06 of the same vertex resolve in
                    // list order.
                    if (HorizontalDistance(pair.Source, src) <= 0.06)
                    {
                        best = pair;
                        break;
                    }
                }
                if (best == null) continue;
                int bestIndex = -1;
                double bestDist = double.MaxValue;
                for (int i = 0; i < daylight.Count; i++)
                {
                    double d = HorizontalDistance(daylight[i], best.Daylight);
                    if (d < bestDist) { bestDist = d; bestIndex = i; }
                }
                if (bestIndex >= 0) daylight[bestIndex] = kv.Value;
                // The pair's Daylight is updated even when the daylight list is empty, so later
                // lookups follow the clipped point.
                best.Daylight = kv.Value;
            }
        }


        /// <summary>
        /// Joins the end points of neighbouring rays in each family with 3D lines on the internal
        /// breakline layer, and returns how many lines were created. It relies on
        /// BuildOverlapFamilies having sorted the rays by station, so that neighbours in the list
        /// are neighbours along the source edge.
        /// </summary>
        private static int CreateLocalFaceEdgeBreaklines(Transaction tr, Database db, List<GradingOverlapFamily> families, KoseliGradingResult result)
        {
            if (result == null || families == null || families.Count == 0) return 0;

            ObjectId internalLayer = EnsureInternalBreaklineLayer(tr, db);
            // CanonicalSegmentKey is shared across all families, so the same segment is created
            // only once even when two families produce it.
            var made = new HashSet<string>(StringComparer.Ordinal);
            int added = 0;

            foreach (GradingOverlapFamily family in families)
            {
                if (family.Rays == null || family.Rays.Count < 2) continue;

                for (int i = 0; i < family.Rays.Count - 1; i++)
                {
                    Point3d a = family.Rays[i].End;
                    Point3d b = family.Rays[i + 1].End;
                    if (a.DistanceTo(b) < 1e-5) continue;

                    string key = CanonicalSegmentKey(a, b);
                    if (!made.Add(key)) continue;

                    ObjectId lineId = Append3DLine(tr, db, a, b, internalLayer);
                    // result.SurfaceEdgeLineIds is used here without a null check, so it must
                    // exist before this method runs.
                    result.SurfaceEdgeLineIds.Add(lineId);
                    added++;
                }
            }

            return added;
        }

        /// <summary>
        /// Groups tie lines into families, one per source segment and rounded cross grade. It
        /// stores the plane each family spans and sorts its rays by station along the segment.
        /// Lines that are erased, shorter than 1e-6 in plan, not within 0.05 of a source segment,
        /// or collinear with that segment are skipped.
        /// </summary>
        private static List<GradingOverlapFamily> BuildOverlapFamilies(Transaction tr, List<Point3d> sourceVertices, bool closed,
            List<ObjectId> tieLineIds)
        {
            var families = new List<GradingOverlapFamily>();
            var byKey = new Dictionary<string, GradingOverlapFamily>(StringComparer.Ordinal);

            foreach (ObjectId id in tieLineIds)
            {
                if (id.IsNull || !id.IsValid) continue;

                Line line = null;
                try { line = tr.GetObject(id, OpenMode.ForRead, true) as Line; }
                catch { line = null; }
                if (line == null || line.IsErased) continue;

                Point3d a = line.StartPoint;
                Point3d b = line.EndPoint;
                double len = HorizontalDistance(a, b);
                if (len < 1e-6) continue;

                int segmentIndex;
                double station;
                // The start of the line must lie within 0.05 of a source segment. The end point is
                // used only to break ties between equally close segments.
                if (!TryFindSourceSegmentForPoint(sourceVertices, closed, a, b, out segmentIndex, out station))
                    continue;

                Point3d s0 = sourceVertices[segmentIndex];
                Point3d s1 = sourceVertices[(segmentIndex + 1) % sourceVertices.Count];
                double sx = s1.X - s0.X;
                double sy = s1.Y - s0.Y;
                double slen = Math.Sqrt(sx * sx + sy * sy);
                if (slen < 1e-9) continue;

                // The Z component is rise per horizontal unit, so the vector is not of unit
                // length; only the direction of the cross product matters.
                Vector3d sourceDir = new Vector3d(sx / slen, sy / slen, (s1.Z - s0.Z) / slen);
                Vector3d rayDir = new Vector3d(b.X - a.X, b.Y - a.Y, b.Z - a.Z);
                Vector3d normal = sourceDir.CrossProduct(rayDir);
                if (normal.Length < 1e-9) continue;

                // The mapping from source segment -> final ray may rotate/taper across
                // the corner. Use the compound grade/cross ratio as the stable key so
                // one line on a far edge does not masquerade as the whole overlap set.
                double crossGrade = (b.Z - a.Z) / len;
                // Example: segment 2 with a rise of -1.5 over 3 horizontal units gives a cross
                // grade of -0.5 and the key "2|-0.5000". Grades that differ only beyond 4 decimals
                // share a family.
                string key = segmentIndex.ToString(CultureInfo.InvariantCulture) + "|" +
                    Math.Round(crossGrade, 4).ToString("0.0000", CultureInfo.InvariantCulture);

                GradingOverlapFamily fam;
                if (!byKey.TryGetValue(key, out fam))
                {
                    fam = new GradingOverlapFamily();
                    fam.SegmentIndex = segmentIndex;
                    fam.CrossGrade = crossGrade;
                    // This normal comes from the family's first ray and is provisional; the loop
                    // below may replace it with the normal from the most perpendicular ray.
                    fam.Normal = normal.GetNormal();
                    fam.PlanePoint = a;
                    byKey.Add(key, fam);
                    families.Add(fam);
                }

                GradingOverlapRay ray = new GradingOverlapRay();
                ray.Id = id;
                ray.Start = a;
                ray.End = b;
                ray.SegmentIndex = segmentIndex;
                ray.Station = station;
                ray.CrossGrade = crossGrade;
                fam.Rays.Add(ray);
            }

            foreach (GradingOverlapFamily fam in families)
            {
                // Sorting by station puts the rays in order along the source segment, which both
                // the footprint and CreateLocalFaceEdgeBreaklines depend on.
                fam.Rays.Sort(delegate(GradingOverlapRay x, GradingOverlapRay y) { return x.Station.CompareTo(y.Station); });
                if (fam.Rays.Count > 0)
                {
                    Point3d s0 = sourceVertices[fam.SegmentIndex];
                    Point3d s1 = sourceVertices[(fam.SegmentIndex + 1) % sourceVertices.Count];
                    double sx = s1.X - s0.X;
                    double sy = s1.Y - s0.Y;
                    double slen = Math.Sqrt(sx * sx + sy * sy);
                    if (slen > 1e-9)
                    {
                        double ux = sx / slen;
                        double uy = sy / slen;
                        GradingOverlapRay best = fam.Rays[0];
                        double bestAlign = double.MaxValue;
                        foreach (GradingOverlapRay ray in fam.Rays)
                        {
                            double dx2 = ray.End.X - ray.Start.X;
                            double dy2 = ray.End.Y - ray.Start.Y;
                            double l2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
                            if (l2 < 1e-9) continue;

                            // Use the ray most perpendicular to the source edge as the
                            // geometric anchor for this overlap family. This prevents a
                            // random outside return line from deciding the anchor plane.
                            double align = Math.Abs(ux * (dx2 / l2) + uy * (dy2 / l2));
                            // A smaller absolute cosine means a ray closer to perpendicular. On a
                            // tie, the earlier ray by station is kept.
                            if (align < bestAlign) { bestAlign = align; best = ray; }
                        }

                        Vector3d sourceDir2 = new Vector3d(ux, uy, (s1.Z - s0.Z) / slen);
                        Vector3d rayDir2 = new Vector3d(best.End.X - best.Start.X, best.End.Y - best.Start.Y, best.End.Z - best.Start.Z);
                        Vector3d normal2 = sourceDir2.CrossProduct(rayDir2);
                        if (normal2.Length > 1e-9)
                        {
                            fam.Normal = normal2.GetNormal();
                            fam.PlanePoint = best.Start;
                        }
                    }
                }

                // Footprint is the ordered local bundle outline. It must stay on the real
                // overlap and must not include long normalized ends unless those are the
                // only usable polygon. One line does not encode slope, so single rays are
                // handled by direct start/end profile reconstruction instead.
                if (fam.Rays.Count < 2) continue;
                // Starts in station order followed by ends in reverse order trace the bundle
                // outline as one loop, out along the source side and back along the end side.
                foreach (GradingOverlapRay ray in fam.Rays) AddUniquePoint2D(fam.Footprint, ray.Start);
                for (int i = fam.Rays.Count - 1; i >= 0; i--) AddUniquePoint2D(fam.Footprint, fam.Rays[i].End);
            }

            return families;
        }

        /// <summary>
        /// Picks the source segment whose clamped projection lies closest to p in plan. Distances
        /// that differ by no more than 1e-10 are treated as a tie and go to the segment most
        /// perpendicular to the ray. Station is the distance along the chosen segment to the
        /// projection. Example: p=(3,0.02) on (0,0)-(10,0) gives t=0.3, a squared distance of
        /// 0.0004 and station 3.
        /// </summary>
        private static bool TryFindSourceSegmentForPoint(List<Point3d> vertices, bool closed, Point3d p, Point3d rayEnd, out int segmentIndex, out double station)
        {
            segmentIndex = -1;
            station = 0.0;

            double best = double.MaxValue;
            double bestAlign = double.MaxValue;
            int n = closed ? vertices.Count : vertices.Count - 1;

            double rx = rayEnd.X - p.X;
            double ry = rayEnd.Y - p.Y;
            double rlen = Math.Sqrt(rx * rx + ry * ry);
            // A ray with no plan length leaves the alignment at 0 for every segment, so ties then
            // go to the lower index.
            if (rlen > 1e-12) { rx /= rlen; ry /= rlen; }

            for (int i = 0; i < n; i++)
            {
                Point3d a = vertices[i];
                Point3d b = vertices[(i + 1) % vertices.Count];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                if (len2 < 1e-12) continue;

                double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
                double clamped = t;
                if (clamped < 0.0) clamped = 0.0;
                if (clamped > 1.0) clamped = 1.0;

                double qx = a.X + clamped * dx;
                double qy = a.Y + clamped * dy;
                double px = p.X - qx;
                double py = p.Y - qy;
                double squareDist = px * px + py * py;

                double align = 0.0;
                if (rlen > 1e-12)
                {
                    double dlen = Math.Sqrt(len2);
                    double ux = dx / dlen;
                    double uy = dy / dlen;
                    align = Math.Abs(ux * rx + uy * ry);
                }

                if (squareDist < best - 1e-10 || (Math.Abs(squareDist - best) <= 1e-10 && align < bestAlign))
                {
                    best = squareDist;
                    bestAlign = align;
                    segmentIndex = i;
                    station = clamped * Math.Sqrt(len2);
                }
            }

            // A match only counts within 0.05 in plan, compared here as a squared distance.
            return segmentIndex >= 0 && best <= 0.05 * 0.05;
        }

        /// <summary>
        /// Intersects the planes n1·x=c1 and n2·x=c2. The direction is n1×n2, and parallel planes
        /// fail through the |d|² check. The normals need not be unit vectors, and lineDir is
        /// returned unnormalised, with length |n1||n2|sinθ.
        /// </summary>
        private static bool TryPlanePlaneIntersection(
            Point3d p1, Vector3d n1,
            Point3d p2, Vector3d n2,
            out Point3d linePoint, out Vector3d lineDir)
        {
            linePoint = Point3d.Origin;
            lineDir = n1.CrossProduct(n2);
            double denom = lineDir.DotProduct(lineDir);
            if (denom < 1e-14)
                return false;

            double c1 = n1.X * p1.X + n1.Y * p1.Y + n1.Z * p1.Z;
            double c2 = n2.X * p2.X + n2.Y * p2.Y + n2.Z * p2.Z;

            // Standard intersection of two planes:
            // point = (c1 * (n2 x d) + c2 * (d x n1)) / |d|^2
            Vector3d part1 = n2.CrossProduct(lineDir);
            Vector3d part2 = lineDir.CrossProduct(n1);
            Vector3d sum = new Vector3d(
                (c1 * part1.X + c2 * part2.X) / denom,
                (c1 * part1.Y + c2 * part2.Y) / denom,
                (c1 * part1.Z + c2 * part2.Z) / denom);

            linePoint = new Point3d(sum.X, sum.Y, sum.Z);
            return true;
        }

        /// <summary>
        /// Returns the outermost parameters at which the infinite line through linePoint along
        /// lineDir crosses the polygon's edges, closing edge included. t is measured in units of
        /// lineDir. For a concave polygon the span runs from the first crossing to the last and
        /// covers any gaps between them.
        /// </summary>
        private static bool TryClipInfiniteLineToPolygon2D(
            Point3d linePoint, Vector3d lineDir,
            List<Point3d> polygon,
            out double tMin, out double tMax)
        {
            tMin = tMax = 0.0;
            if (polygon == null || polygon.Count < 3) return false;

            var crossings = new List<double>();
            // The second point is linePoint plus lineDir, so t=1 lies one lineDir along the line
            // and PointOnLine maps a returned t back to a point.
            Point3d p2 = new Point3d(linePoint.X + lineDir.X, linePoint.Y + lineDir.Y, linePoint.Z + lineDir.Z);

            for (int i = 0; i < polygon.Count; i++)
            {
                Point3d a = polygon[i];
                Point3d b = polygon[(i + 1) % polygon.Count];

                Point3d hit;
                double t, u;
                if (TryLineIntersection2D(linePoint, p2, a, b, out hit, out t, out u))
                {
                    if (u >= -1e-8 && u <= 1.00000001)
                        AddUniqueScalar(crossings, t);
                }
            }

            // At least two crossings that differ by more than 1e-8 are needed for a usable span; a
            // line that only touches one vertex fails.
            if (crossings.Count < 2) return false;
            crossings.Sort();
            tMin = crossings[0];
            tMax = crossings[crossings.Count - 1];
            return tMax - tMin > 1e-8;
        }

        /// <summary>
        /// Evaluates p + d·t with d unscaled, matching the parameterisation used by
        /// TryClipInfiniteLineToPolygon2D.
        /// </summary>
        private static Point3d PointOnLine(Point3d p, Vector3d d, double t)
        {
            return new Point3d(p.X + d.X * t, p.Y + d.Y * t, p.Z + d.Z * t);
        }

        /// <summary>
        /// Counts rays that cross the segment strictly inside the ray, since touches within 1e-5 of
        /// either ray end are excluded. Crossings at the segment's own ends, within 1e-6, still
        /// count.
        /// </summary>
        private static int CountRaysCrossingSegment(List<GradingOverlapRay> rays, Point3d a, Point3d b)
        {
            int count = 0;
            foreach (GradingOverlapRay r in rays)
            {
                double t, u;
                Point3d hit;
                if (TryLineIntersection2D(r.Start, r.End, a, b, out hit, out t, out u))
                {
                    if (t > 1e-5 && t < 0.99999 && u >= -1e-6 && u <= 1.000001)
                        count++;
                }
            }
            return count;
        }

    }
}
