/*
 * Builds excavation-bottom plan zones from a group of closed 3D source polylines. Each source is
 * first ear-clipped into a local elevation surface. Its plan footprint then becomes an AutoCAD
 * Region that splits every existing cell into an inside part and an outside part, so each cell
 * records which sources cover it. Each cell's region is exploded back into point loops, and tiny
 * loops are dropped. A sample point inside each loop picks the source with the lowest bottom as
 * the zone's dominant source, and a resolver closure re-decides this at any queried point.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.KaziModelleyici.Geometry
{
    /// <summary>
    /// Kaynak kapalı FeatureLine'lardan kazı tabanını planda birleştirir.
    /// Kaynaklar plan hücrelerine bölünür; her bölgede tabanı en düşük kaynak belirleyici olur.
    /// </summary>
    public sealed class PlanarArrangementEngine
    {

        /// <summary>
        /// One ear of the source footprint; vertices keep their original Z so the triangle can
        /// interpolate elevation.
        /// </summary>
        private sealed class SourceTriangle
        {
            public Point3d A; public Point3d B; public Point3d C;
        }

        /// <summary>
        /// Kaynak FeatureLine'ın planda kulak kırpma üçgenleriyle lokal tabanı modeller.
        /// Kaynak çokgen kenarına yakın noktalarda kenar üzerindeki Z değeri kullanılır.
        /// </summary>
        private sealed class SourceSurface
        {
            /// <summary>
            /// Index of the source within group.Sources, the same numbering used in cell source
            /// lists.
            /// </summary>
            public int SourceIndex;
            public ExcavationSourceFeatureLine Source;
            public List<SourceTriangle> Triangles = new List<SourceTriangle>();
            /// <summary>
            /// Set when the footprint is degenerate or ear clipping stalls; Triangles is then
            /// empty, Z relies on nearest-edge values and the zone is tagged SEGMENT_FALLBACK.
            /// </summary>
            public bool UsedFallback;

            /// <summary>
            /// Lookup order: a point within max(20·tol, 1e-8) of the boundary takes the Z
            /// interpolated along its nearest edge; otherwise the first triangle that accepts it
            /// gives a barycentric Z; otherwise the nearest edge value is used anyway. Example: tol
            /// 0.001 gives an edge band of 0.02, so a point 0.01 from an edge uses the edge value.
            /// </summary>
            public double Z(Point2d p, double tol)
            {
                double bestEdge = double.MaxValue;
                double edgeZ = 0.0;
                bool hasEdge = false;
                var vertices = Source.Vertices;
                for (int i = 0; i < vertices.Count; i++)
                {
                    Point3d a = vertices[i];
                    // The modulo pairs the last vertex with the first, so the closing edge is
                    // tested too.
                    Point3d b = vertices[(i + 1) % vertices.Count];
                    double t;
                    double d2 = DistanceSquaredToSegment2d(p, a, b, out t);
                    if (d2 < bestEdge)
                    {
                        bestEdge = d2;
                        // t is the clamped position of the closest point on the segment, so Z is
                        // linear along it; a.Z 10, b.Z 12, t 0.25 gives 10.5.
                        edgeZ = a.Z + (b.Z - a.Z) * t;
                        hasEdge = true;
                    }
                }

                // The floor keeps a usable band when tol is zero; the comparison below uses
                // squared distance.
                double edgeTol = Math.Max(tol * 20.0, 1e-8);
                if (hasEdge && bestEdge <= edgeTol * edgeTol)
                    return edgeZ;

                // The tolerance here applies to barycentric weights, not distances, and the first
                // triangle that passes wins.
                foreach (var tri in Triangles)
                {
                    double w0, w1, w2;
                    if (!TryBarycentric(p, tri.A, tri.B, tri.C, Math.Max(1e-10, tol * 10.0), out w0, out w1, out w2))
                        continue;
                    return w0 * tri.A.Z + w1 * tri.B.Z + w2 * tri.C.Z;
                }

                // Reached for points outside every triangle, for instance when Triangles was left
                // empty by the fallback.
                if (hasEdge)
                    return edgeZ;
                throw new InvalidOperationException("Kaynak FeatureLine lokal Z değeri çözümlenemedi.");
            }
        }

        /// <summary>
        /// Every source is validated before any region is built, and an empty group returns an
        /// empty list. Zone ids count from zero in cell order, and each loop of a cell becomes its
        /// own zone.
        /// </summary>
        public List<ExcavationPlanZone> BuildBottomZones(
            ExcavationInteractionGroup group,
            ExcavationSettings settings)
        {
            if (group == null) throw new ArgumentNullException(nameof(group));
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            if (group.Sources == null || group.Sources.Count == 0)
                return new List<ExcavationPlanZone>();

            // Surfaces follow the order of group.Sources, so a source index stored in a cell
            // selects its surface directly.
            var surfaces = new List<SourceSurface>();
            for (int i = 0; i < group.Sources.Count; i++)
            {
                var src = group.Sources[i];
                if (src == null || src.Vertices == null || src.Vertices.Count < 3 || !src.Closed)
                    throw new InvalidOperationException("Kazı tabanı arrangement için tüm kaynak FeatureLine'ların kapalı ve en az 3 vertexli olması gerekir.");
                surfaces.Add(BuildSourceSurface(src, i, settings.VertexMergeTolerance));
            }

            // Cells own their Region objects; the finally block disposes whatever is left, also
            // when an insertion throws.
            var cells = new List<Cell>();
            try
            {
                // After each insertion the cells partition the union of footprints so far. Two
                // overlapping squares yield cells {0}, {0,1} and {1}.
                for (int i = 0; i < group.Sources.Count; i++)
                    InsertSource(cells, group.Sources[i], i, settings);

                var zones = new List<ExcavationPlanZone>();
                int zoneId = 0;
                foreach (var cell in cells)
                {
                    if (cell.Region == null || cell.Sources.Count == 0)
                        continue;
                    // A cell region made of disjoint pieces yields several loops, each becoming a
                    // zone that shares the cell's source list.
                    var loops = ExtractLoops(cell.Region, settings.VertexMergeTolerance);
                    foreach (var boundary in loops)
                    {
                        if (boundary.Count < 3) continue;
                        double absArea = Math.Abs(SignedArea(boundary));
                        // Area is compared with the squared plan tolerance; with tolerance 0.01,
                        // loops of 0.0001 square units or less are dropped.
                        if (absArea <= settings.PlanIntersectionTolerance * settings.PlanIntersectionTolerance)
                            continue;
                        // Dominance recorded on the zone is decided only at this one sample point.
                        Point2d sample = FindInteriorSample(boundary);
                        int dominant = ResolveLowestSource(sample, cell.Sources, surfaces, settings);
                        // The copy gives the closure its own list, independent of the cell
                        // disposed at the end.
                        var sourceCopy = new List<int>(cell.Sources);
                        // The fallback flag reflects only the dominant source's surface.
                        bool usedFallback = surfaces[dominant].UsedFallback;
                        var zone = new ExcavationPlanZone
                        {
                            Id = zoneId++,
                            Boundary = EnsureCounterClockwise(boundary),
                            SourceIndices = sourceCopy,
                            DominantSourceIndex = dominant,
                            DominantSourcePriority = dominant >= 0 && dominant < group.Sources.Count ? group.Sources[dominant].SourcePriority : 0,
                            DominantSlopeHorizontalPerVertical = dominant >= 0 && dominant < group.Sources.Count ? Math.Max(0.000001, group.Sources[dominant].SlopeHorizontalPerVertical) : 1.0,
                            DominantSourceKind = dominant >= 0 && dominant < group.Sources.Count ? (group.Sources[dominant].SourceKind ?? string.Empty) : string.Empty,
                            DominantSourceHandle = dominant >= 0 && dominant < group.Sources.Count ? (group.Sources[dominant].SourceHandle ?? string.Empty) : string.Empty,
                            EstimatedInfluenceDistance = dominant >= 0 && dominant < group.Sources.Count ? Math.Max(0.0, group.Sources[dominant].EstimatedInfluenceDistance) : 0.0,
                            ElevationModelResidual = 0.0,
                            ElevationModelKind = usedFallback ? "SEGMENT_FALLBACK" : "LOCAL_TIN"
                        };
                        // The closure captures surfaces and settings, so it stays usable after
                        // this method returns, and it may pick a different source at each point.
                        zone.BottomElevationResolver = p =>
                        {
                            int z = ResolveLowestSource(p, sourceCopy, surfaces, settings);
                            return surfaces[z].Z(p, settings.VertexMergeTolerance);
                        };
                        zones.Add(zone);
                    }
                }
                return zones;
            }
            finally
            {
                foreach (var cell in cells)
                    cell.Dispose();
            }
        }

        /// <summary>
        /// Ear clipping over indices into source.Vertices, so triangles keep original Z. A
        /// near-zero area, a pass with no ear, or no triangles at all sets UsedFallback instead of
        /// throwing.
        /// </summary>
        private static SourceSurface BuildSourceSurface(ExcavationSourceFeatureLine source, int index, double tol)
        {
            var s = new SourceSurface { Source = source, SourceIndex = index };
            var loop = BuildCleanVertexIndexLoop(source.Vertices, tol);
            if (loop.Count < 3)
                throw new InvalidOperationException("FeatureLine footprint üçgenleme için yetersiz.");

            double signed = SignedAreaByIndices(source.Vertices, loop);
            if (Math.Abs(signed) <= 1e-14)
            {
                s.UsedFallback = true;
                return s;
            }
            // Counterclockwise order makes convex corners give a positive Orient2d, which the ear
            // test needs.
            if (signed < 0.0) loop.Reverse();

            int guard = 0;
            // The guard caps passes at 4·n² for n original vertices; each successful pass removes
            // one vertex.
            while (loop.Count > 3 && guard++ < source.Vertices.Count * source.Vertices.Count * 4)
            {
                bool clipped = false;
                for (int i = 0; i < loop.Count; i++)
                {
                    int prev = loop[(i - 1 + loop.Count) % loop.Count];
                    int cur = loop[i];
                    int next = loop[(i + 1) % loop.Count];
                    var a = source.Vertices[prev];
                    var b = source.Vertices[cur];
                    var c = source.Vertices[next];
                    // Reflex and near-collinear corners are skipped. The threshold is in
                    // cross-product units, twice the triangle area: tol 0.001 gives 1e-6.
                    if (Orient2d(a, b, c) <= Math.Max(1e-12, tol * tol))
                        continue;
                    bool hasInside = false;
                    // Only the other remaining loop vertices are tested, not the candidate
                    // triangle's own corners.
                    for (int k = 0; k < loop.Count; k++)
                    {
                        int oi = loop[k];
                        if (oi == prev || oi == cur || oi == next)
                            continue;
                        var p = source.Vertices[oi];
                        if (PointInTriangle2d(new Point2d(p.X, p.Y), a, b, c, Math.Max(1e-10, tol * 10.0)))
                        {
                            hasInside = true;
                            break;
                        }
                    }
                    if (hasInside)
                        continue;
                    s.Triangles.Add(new SourceTriangle { A = a, B = b, C = c });
                    // Removing the ear tip and breaking restarts the scan on the shortened loop.
                    loop.RemoveAt(i);
                    clipped = true;
                    break;
                }
                // With no ear in a full pass, triangles already found are discarded so Z uses only
                // the edge values.
                if (!clipped)
                {
                    s.UsedFallback = true;
                    s.Triangles.Clear();
                    return s;
                }
            }
            if (loop.Count == 3)
            {
                s.Triangles.Add(new SourceTriangle
                {
                    A = source.Vertices[loop[0]],
                    B = source.Vertices[loop[1]],
                    C = source.Vertices[loop[2]]
                });
            }
            if (s.Triangles.Count == 0) s.UsedFallback = true;
            return s;
        }

        /// <summary>
        /// Keeps the first point and each later point farther than max(1e-9, 10·tol) in plan from
        /// the last kept one. It then drops the last kept point if it nearly repeats the first.
        /// Example: tol 0.001 gives 0.01, so points 0.005 apart merge.
        /// </summary>
        private static List<int> BuildCleanVertexIndexLoop(IList<Point3d> pts, double tol)
        {
            var result = new List<int>();
            double t = Math.Max(1e-9, tol * 10.0);
            for (int i = 0; i < pts.Count; i++)
            {
                if (result.Count == 0 || PlanDistance(pts[result[result.Count - 1]], pts[i]) > t)
                    result.Add(i);
            }
            if (result.Count > 2 && PlanDistance(pts[result[0]], pts[result[result.Count - 1]]) <= t)
                result.RemoveAt(result.Count - 1);
            return result;
        }

        private static double PlanDistance(Point3d a, Point3d b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Shoelace formula over the kept indices; a positive result means counterclockwise.
        /// </summary>
        private static double SignedAreaByIndices(IList<Point3d> pts, IList<int> indices)
        {
            double a = 0.0;
            for (int i = 0; i < indices.Count; i++)
            {
                var p = pts[indices[i]];
                var q = pts[indices[(i + 1) % indices.Count]];
                a += p.X * q.Y - q.X * p.Y;
            }
            return 0.5 * a;
        }

        /// <summary>
        /// Plan cross product of AB and AC: positive for a left turn and equal to twice the
        /// triangle's signed area.
        /// </summary>
        private static double Orient2d(Point3d a, Point3d b, Point3d c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        private static bool PointInTriangle2d(Point2d p, Point3d a, Point3d b, Point3d c, double tol)
        {
            double w0, w1, w2;
            return TryBarycentric(p, a, b, c, tol, out w0, out w1, out w2);
        }

        /// <summary>
        /// Solves p = a + w1·(b−a) + w2·(c−a) by Cramer's rule, with w0 = 1−w1−w2. A near-zero
        /// denominator returns false with all weights zero. The midpoint of BC gives w0 0, w1 0.5,
        /// w2 0.5.
        /// </summary>
        private static bool TryBarycentric(Point2d p, Point3d a, Point3d b, Point3d c, double tol, out double w0, out double w1, out double w2)
        {
            w0 = w1 = w2 = 0.0;
            double d1x = b.X - a.X, d1y = b.Y - a.Y;
            double d2x = c.X - a.X, d2y = c.Y - a.Y;
            double vx = p.X - a.X, vy = p.Y - a.Y;
            double denom = d1x * d2y - d2x * d1y;
            if (Math.Abs(denom) <= 1e-18)
                return false;
            w1 = (vx * d2y - d2x * vy) / denom;
            w2 = (d1x * vy - vx * d1y) / denom;
            w0 = 1.0 - w1 - w2;
            return w0 >= -tol && w1 >= -tol && w2 >= -tol;
        }

        /// <summary>
        /// Projects p onto AB and clamps to the segment, with t 0 at a and 1 at b; a zero-length
        /// segment returns the distance to a with t 0.
        /// </summary>
        private static double DistanceSquaredToSegment2d(Point2d p, Point3d a, Point3d b, out double t)
        {
            double vx = b.X - a.X;
            double vy = b.Y - a.Y;
            double len2 = vx * vx + vy * vy;
            if (len2 <= 1e-20)
            {
                t = 0.0;
                double px = p.X - a.X, py = p.Y - a.Y;
                return px * px + py * py;
            }
            t = ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / len2;
            t = Math.Max(0.0, Math.Min(1.0, t));
            double qx = a.X + vx * t;
            double qy = a.Y + vy * t;
            double ddx = p.X - qx, ddy = p.Y - qy;
            return ddx * ddx + ddy * ddy;
        }

        /// <summary>
        /// Each existing cell splits into its part inside footprint r, with this source added, and
        /// its part outside r, with its list unchanged. A copy of r loses every old cell's region,
        /// and what is left becomes a new cell owned by this source alone. Pieces without area
        /// above tolerance are disposed.
        /// </summary>
        private static void InsertSource(List<Cell> cells, ExcavationSourceFeatureLine source, int sourceIndex, ExcavationSettings settings)
        {
            var r = CreateRegion(source.Vertices, "Kazı tabanı");
            try
            {
                var next = new List<Cell>();
                var remaining = CloneRegion(r);
                try
                {
                    foreach (var cell in cells)
                    {
                        // TryBoolean works on clones, so cell.Region and r stay intact for the
                        // subtraction and later cells.
                        Region inter = TryBoolean(cell.Region, r, BooleanOperationType.BoolIntersect);
                        if (inter != null && RegionHasArea(inter, settings.PlanIntersectionTolerance))
                        {
                            var sources = new List<int>(cell.Sources);
                            // The Contains check keeps each index at most once per list.
                            if (!sources.Contains(sourceIndex)) sources.Add(sourceIndex);
                            next.Add(new Cell { Region = inter, Sources = sources });
                        }
                        else inter?.Dispose();

                        Region diff = TryBoolean(cell.Region, r, BooleanOperationType.BoolSubtract);
                        if (diff != null && RegionHasArea(diff, settings.PlanIntersectionTolerance))
                            next.Add(new Cell { Region = diff, Sources = new List<int>(cell.Sources) });
                        else diff?.Dispose();

                        if (remaining != null)
                        {
                            // Subtracting old cell regions shrinks remaining to the part of r
                            // outside all earlier footprints; if a Boolean fails, remaining
                            // becomes null and no new-only cell is added.
                            Region updated = TryBoolean(remaining, cell.Region, BooleanOperationType.BoolSubtract);
                            remaining.Dispose();
                            remaining = updated;
                        }
                    }
                    if (remaining != null && RegionHasArea(remaining, settings.PlanIntersectionTolerance))
                    {
                        next.Add(new Cell { Region = remaining, Sources = new List<int> { sourceIndex } });
                        // Clearing the local hands ownership to the new cell so the finally block
                        // does not dispose it.
                        remaining = null;
                    }
                }
                finally
                {
                    remaining?.Dispose();
                }

                // Old cells are disposed only after the loop above has finished reading their
                // regions.
                foreach (var old in cells) old.Dispose();
                cells.Clear();
                cells.AddRange(next);
            }
            finally { r.Dispose(); }
        }

        /// <summary>
        /// Noktada en düşük Z değerini veren kaynağı seçer; tolerans içindeki eşitlikte
        /// kaynak önceliği, handle ve sıra belirleyici olur.
        /// </summary>
        private static int ResolveLowestSource(Point2d p, IList<int> sourceIndices, IList<SourceSurface> surfaces, ExcavationSettings settings)
        {
            // The first listed source is the start. A candidate wins if its Z is lower by more
            // than ElevationTolerance, or is within it and preferred by IsPreferredTieOwner.
            // Example: tolerance 0.01 makes 5.000 and 4.995 a tie. Callers here pass only
            // non-empty lists.
            int best = sourceIndices[0];
            double bestZ = surfaces[best].Z(p, settings.VertexMergeTolerance);
            for (int i = 1; i < sourceIndices.Count; i++)
            {
                int candidate = sourceIndices[i];
                double z = surfaces[candidate].Z(p, settings.VertexMergeTolerance);
                if (z < bestZ - settings.ElevationTolerance)
                {
                    best = candidate;
                    bestZ = z;
                    continue;
                }
                if (Math.Abs(z - bestZ) <= settings.ElevationTolerance &&
                    IsPreferredTieOwner(surfaces[candidate].Source, candidate, surfaces[best].Source, best))
                {
                    best = candidate;
                    bestZ = z;
                }
            }
            return best;
        }

        /// <summary>
        /// Tie order: higher SourcePriority first, then the smaller handle by case-insensitive
        /// ordinal comparison, then the lower index. A null source counts as priority 0 with an
        /// empty handle.
        /// </summary>
        private static bool IsPreferredTieOwner(ExcavationSourceFeatureLine candidate, int candidateIndex,
                                                ExcavationSourceFeatureLine current, int currentIndex)
        {
            int ca = candidate == null ? 0 : candidate.SourcePriority;
            int cb = current == null ? 0 : current.SourcePriority;
            if (ca != cb)
                return ca > cb;

            string ha = candidate == null ? string.Empty : (candidate.SourceHandle ?? string.Empty);
            string hb = current == null ? string.Empty : (current.SourceHandle ?? string.Empty);
            int handleCmp = string.Compare(ha, hb, StringComparison.OrdinalIgnoreCase);
            if (handleCmp != 0)
                return handleCmp < 0;

            return candidateIndex < currentIndex;
        }

        /// <summary>
        /// Works on clones of both inputs so neither is changed. Returns the modified clone of a,
        /// or null when an input is null or AutoCAD raises an exception; the caller owns the
        /// result.
        /// </summary>
        private static Region TryBoolean(Region a, Region b, BooleanOperationType op)
        {
            if (a == null || b == null) return null;
            Region ac = CloneRegion(a);
            Region bc = CloneRegion(b);
            try
            {
                ac.BooleanOperation(op, bc);
                return (Region)ac;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                ac.Dispose();
                return null;
            }
            finally
            {
                bc.Dispose();
            }
        }

        private static Region CloneRegion(Region r)
        {
            var clone = ((Entity)r).Clone() as Region;
            if (clone == null) throw new InvalidOperationException("Plan Region klonlanamadı.");
            return clone;
        }

        /// <summary>
        /// Any exception while reading Area counts as no area; the threshold is the squared
        /// tolerance with a 1e-12 floor.
        /// </summary>
        private static bool RegionHasArea(Region region, double tol)
        {
            if (region == null) return false;
            try { return Math.Abs(region.Area) > Math.Max(1e-12, tol * tol); }
            catch { return false; }
        }

        /// <summary>
        /// Builds a closed polyline from plan X and Y only, creates regions from a clone of it,
        /// keeps the first region and disposes any others; label only prefixes error messages.
        /// </summary>
        private static Region CreateRegion(IList<Point3d> pts, string label)
        {
            using (var poly = new Polyline(pts.Count))
            {
                for (int i = 0; i < pts.Count; i++)
                    poly.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                poly.Closed = true;
                var curves = new DBObjectCollection();
                curves.Add(poly.Clone() as DBObject);
                DBObjectCollection region = null;
                try { region = Region.CreateFromCurves(curves); }
                finally { foreach (DBObject obj in curves) obj?.Dispose(); }
                if (region == null || region.Count == 0)
                    throw new InvalidOperationException(label + " Region oluşturulamadı.");
                var result = region[0] as Region;
                for (int i = 1; i < region.Count; i++) region[i].Dispose();
                if (result == null)
                    throw new InvalidOperationException(label + " Region okunamadı.");
                return result;
            }
        }

        private static List<List<Point2d>> ExtractLoops(Region region, double tol)
        {
            var objs = new DBObjectCollection();
            region.Explode(objs);
            try
            {
                // A region made of disjoint pieces explodes into sub-regions; these are exploded
                // again so that their curves are appended to the same collection.
                for (int oi = 0; oi < objs.Count; oi++)
                {
                    Region sub = objs[oi] as Region;
                    if (sub != null) sub.Explode(objs);
                }
                var edges = new List<Tuple<Point2d, Point2d>>();
                foreach (DBObject o in objs)
                {
                    Line ln = o as Line;
                    if (ln != null)
                    {
                        edges.Add(Tuple.Create(
                            new Point2d(ln.StartPoint.X, ln.StartPoint.Y),
                            new Point2d(ln.EndPoint.X, ln.EndPoint.Y)));
                        continue;
                    }
                    Arc arc = o as Arc;
                    if (arc != null)
                    {
                        // The arc's angle span is cut into steps of at most π/36 (5 degrees), with
                        // at least 2 segments; a 90-degree arc gives 18.
                        int segs = Math.Max(2, (int)Math.Ceiling(Math.Abs(arc.EndAngle - arc.StartAngle) / (Math.PI / 36.0)));
                        var prev = new Point2d(arc.StartPoint.X, arc.StartPoint.Y);
                        for (int si = 1; si <= segs; si++)
                        {
                            double t = si / (double)segs;
                            double a = arc.StartAngle + (arc.EndAngle - arc.StartAngle) * t;
                            Point3d p3 = arc.Center + new Vector3d(Math.Cos(a), Math.Sin(a), 0.0) * arc.Radius;
                            var cur = new Point2d(p3.X, p3.Y);
                            edges.Add(Tuple.Create(prev, cur));
                            prev = cur;
                        }
                    }
                }

                // Edges are chained greedily: the first unused edge with an endpoint within t2 of
                // the current point is taken, flipped if its end matched. A chain stops when it
                // returns to its start or finds no match.
                var loops = new List<List<Point2d>>();
                var used = new bool[edges.Count];
                double t2 = Math.Max(1e-7, tol * 10.0);
                for (int si = 0; si < edges.Count; si++)
                {
                    if (used[si]) continue;
                    used[si] = true;
                    var loop = new List<Point2d> { edges[si].Item1, edges[si].Item2 };
                    Point2d startPoint = edges[si].Item1;
                    Point2d currentPoint = edges[si].Item2;
                    int guard = 0;
                    // The guard bounds the walk by the edge count plus five steps.
                    while (currentPoint.GetDistanceTo(startPoint) > t2 && guard++ < edges.Count + 5)
                    {
                        int found = -1;
                        bool reversed = false;
                        for (int j = 0; j < edges.Count; j++)
                        {
                            if (used[j]) continue;
                            if (edges[j].Item1.GetDistanceTo(currentPoint) <= t2) { found = j; break; }
                            if (edges[j].Item2.GetDistanceTo(currentPoint) <= t2) { found = j; reversed = true; break; }
                        }
                        if (found < 0) break;
                        used[found] = true;
                        currentPoint = reversed ? edges[found].Item1 : edges[found].Item2;
                        loop.Add(currentPoint);
                    }
                    // A closed chain repeats its start point at the end; that copy is dropped.
                    if (loop.Count >= 4 && loop[loop.Count - 1].GetDistanceTo(loop[0]) <= t2)
                        loop.RemoveAt(loop.Count - 1);
                    loop = RemoveNearDuplicates(loop, t2);
                    if (loop.Count >= 3) loops.Add(loop);
                }
                return loops;
            }
            finally { foreach (DBObject obj in objs) obj.Dispose(); }
        }

        /// <summary>
        /// Merges consecutive points closer than tol and drops a last point that nearly repeats the
        /// first.
        /// </summary>
        private static List<Point2d> RemoveNearDuplicates(List<Point2d> pts, double tol)
        {
            var result = new List<Point2d>();
            foreach (var p in pts)
                if (result.Count == 0 || result[result.Count - 1].GetDistanceTo(p) > tol) result.Add(p);
            if (result.Count > 2 && result[0].GetDistanceTo(result[result.Count - 1]) <= tol)
                result.RemoveAt(result.Count - 1);
            return result;
        }

        /// <summary>
        /// Computes the polygon's area centroid from shoelace weights and returns it if it lies
        /// inside. Otherwise it returns the centroid of the first three vertices. The square
        /// (0,0),(2,0),(2,2),(0,2) gives (1,1).
        /// </summary>
        private static Point2d FindInteriorSample(IList<Point2d> loop)
        {
            double area = 0.0, cx = 0.0, cy = 0.0;
            for (int i = 0; i < loop.Count; i++)
            {
                var p = loop[i];
                var q = loop[(i + 1) % loop.Count];
                double cross = p.X * q.Y - q.X * p.Y;
                area += cross;
                cx += (p.X + q.X) * cross;
                cy += (p.Y + q.Y) * cross;
            }
            if (Math.Abs(area) > 1e-14)
            {
                var candidate = new Point2d(cx / (3.0 * area), cy / (3.0 * area));
                if (PointInPolygon(candidate, loop)) return candidate;
            }
            var a = loop[0]; var b = loop[1]; var c = loop[2];
            return new Point2d((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0);
        }

        /// <summary>
        /// Even-odd ray casting toward +X: each edge straddling p.Y that crosses right of p flips
        /// the result.
        /// </summary>
        private static bool PointInPolygon(Point2d p, IList<Point2d> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var pi = poly[i]; var pj = poly[j];
                bool intersect = ((pi.Y > p.Y) != (pj.Y > p.Y)) &&
                                 (p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y + 1e-30) + pi.X);
                if (intersect) inside = !inside;
            }
            return inside;
        }

        private static double SignedArea(IList<Point2d> pts)
        {
            double a = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return 0.5 * a;
        }

        /// <summary>
        /// Reverses the given list in place and returns that same list.
        /// </summary>
        private static List<Point2d> EnsureCounterClockwise(List<Point2d> pts)
        {
            if (SignedArea(pts) < 0.0) pts.Reverse();
            return pts;
        }

        /// <summary>
        /// One plan piece of the arrangement, holding the indices of every source whose footprint
        /// covers it; Dispose releases its region.
        /// </summary>
        private sealed class Cell : IDisposable
        {
            public Region Region;
            public List<int> Sources = new List<int>();
            public void Dispose() { Region?.Dispose(); }
        }
    }
}
