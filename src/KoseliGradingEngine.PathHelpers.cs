/*
 * Path geometry and drawing helpers for a grading command that builds a TIN surface between a
 * source FeatureLine and a target path. GetEffectiveSourceVertices turns the source into a vertex
 * list, possibly cut to a distance range. AlignTargetPath orders the target to match it.
 * CreateBetweenFeatureLineLines then draws tie and hatch lines at matching length fractions.
 * CreateSurfaceBetweenPaths uses those lines as breaklines and adds an outer boundary. The create
 * and trim helpers work inside the caller's Transaction, and new entities are added to it, so they
 * commit or roll back with it.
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
        /// Cuts each ray back to where it crosses segment a–b and returns how many rays changed. It
        /// opens the Line for write, moves its EndPoint and also updates ray.End. When a map is
        /// given, it records old end key → new end, so other entities that met the old end can be
        /// moved too. A null transaction changes nothing and returns 0.
        /// </summary>
        private static int TrimRayFamilyToIntersection(
            Transaction tr,
            List<GradingOverlapRay> rays,
            Point3d a,
            Point3d b,
            Dictionary<string, Point3d> endpointClipMap)
        {
            int changed = 0;
            foreach (var ray in rays)
            {
                Point3d point;
                double rayT, segmentU;
                if (!TryLineIntersection2D(ray.Start, ray.End, a, b, out point, out rayT, out segmentU))
                    continue;

                // Yalnız bitişme/ortak nokta teması değil, objelerin gerçek aralık kesişimi.
                if (!(rayT > 0.00001 && rayT < 0.99999 && segmentU >= -0.000001 && segmentU <= 1.000001))
                    continue;

                try
                {
                    // Erased objects are opened (openErased true) and then skipped, so an erased
                    // id does not throw.
                    var line = tr == null ? null : tr.GetObject(ray.Id, OpenMode.ForWrite, true) as Line;
                    if (line == null || line.IsErased) continue;
                    var oldEnd = line.EndPoint;
                    // The new end lies at fraction rayT along start→old end. With rayT 0.25 on a
                    // 20-unit ray, the line becomes 5 units long.
                    var clippedEnd = Interpolate(line.StartPoint, oldEnd, rayT);
                    if (endpointClipMap != null) endpointClipMap[PointClipKey(oldEnd)] = clippedEnd;
                    line.EndPoint = clippedEnd;
                    ray.End = clippedEnd;
                    changed++;
                }
                catch
                {
                    // Nesne kaydedilemezse işlem onu atlayarak devam eder.
                }
            }
            return changed;
        }

        /// <summary>
        /// Works like TrimRayFamilyToIntersection, but on bare ObjectIds. It keeps no ray objects,
        /// endpoint map or change count. Null, invalid and failing ids are passed over silently.
        /// </summary>
        private static void TrimLineCollectionToIntersection(Transaction tr, List<ObjectId> ids, Point3d a, Point3d b)
        {
            if (ids == null) return;
            foreach (var id in ids)
            {
                if (id.IsNull || !id.IsValid) continue;
                try
                {
                    var line = tr.GetObject(id, OpenMode.ForWrite, true) as Line;
                    if (line == null || line.IsErased) continue;
                    Point3d point;
                    double rayT, segmentU;
                    if (!TryLineIntersection2D(line.StartPoint, line.EndPoint, a, b, out point, out rayT, out segmentU))
                        continue;
                    if (rayT > 0.00001 && rayT < 0.99999 && segmentU >= -0.000001 && segmentU <= 1.000001)
                        line.EndPoint = Interpolate(line.StartPoint, line.EndPoint, rayT);
                }
                catch { }
            }
        }

        /// <summary>
        /// Linear scan that treats points within 1e-6 horizontally as equal, ignoring Z. Two points
        /// stacked at different elevations count as duplicates.
        /// </summary>
        private static void AddUniquePoint2D(List<Point3d> list, Point3d p)
        {
            foreach (var x in list) if (HorizontalDistance(p, x) < 1e-6) return;
            list.Add(p);
        }

        /// <summary>
        /// Scalar version with a tighter 1e-8 tolerance. The first value added wins.
        /// </summary>
        private static void AddUniqueScalar(List<double> list, double value)
        {
            foreach (var x in list) if (Math.Abs(x - value) < 1e-8) return;
            list.Add(value);
        }

        /// <summary>
        /// Builds a direction-independent key for a 3D segment. Each end is rounded to 3 decimals
        /// and printed with invariant culture, so the separator is always '.'. The two ends are
        /// then ordered ordinally. For a=(1,2,3) and b=(0,0,0), both (a,b) and (b,a) give
        /// "0.000,0.000,0.000|1.000,2.000,3.000".
        /// </summary>
        private static string CanonicalSegmentKey(Point3d a, Point3d b)
        {
            string k1 = Math.Round(a.X, 3).ToString("0.000", CultureInfo.InvariantCulture) + "," + Math.Round(a.Y, 3).ToString("0.000", CultureInfo.InvariantCulture) + "," + Math.Round(a.Z, 3).ToString("0.000", CultureInfo.InvariantCulture);
            string k2 = Math.Round(b.X, 3).ToString("0.000", CultureInfo.InvariantCulture) + "," + Math.Round(b.Y, 3).ToString("0.000", CultureInfo.InvariantCulture) + "," + Math.Round(b.Z, 3).ToString("0.000", CultureInfo.InvariantCulture);
            return string.CompareOrdinal(k1, k2) <= 0 ? k1 + "|" + k2 : k2 + "|" + k1;
        }

        private static ObjectId Append3DPolyline(Transaction tr, Database db, List<Point3d> points, bool closed, ObjectId layerId)
        {
            // A closed polyline needs 3 points and an open one needs 2. With fewer, nothing is
            // drawn and ObjectId.Null is returned, so callers check IsNull before storing the id.
            if (points == null || points.Count < (closed ? 3 : 2)) return ObjectId.Null;
            var collection = new Point3dCollection();
            foreach (var p in points) collection.Add(p);
            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            var btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
            var pl = new Polyline3d(Autodesk.AutoCAD.DatabaseServices.Poly3dType.SimplePoly, collection, closed);
            // Defaults are applied first so that the explicit layer set next is not overwritten.
            pl.SetDatabaseDefaults();
            if (!layerId.IsNull) pl.LayerId = layerId;
            var id = btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            return id;
        }

        /// <summary>
        /// Adds a Line to model space on the given layer, or the default layer when layerId is
        /// null. Points are not checked, so a zero-length line can be added.
        /// </summary>
        private static ObjectId Append3DLine(Transaction tr, Database db, Point3d start, Point3d end, ObjectId layerId)
        {
            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            var btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
            var line = new Line(start, end);
            line.SetDatabaseDefaults();
            if (!layerId.IsNull) line.LayerId = layerId;
            var id = btr.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
            return id;
        }

        /// <summary>
        /// Creates a uniquely named TIN surface. It feeds the surface the relevant edges plus every
        /// tie, edge and intersection line collected in result, then adds a boundary and rebuilds.
        /// The name and id are written back to result. Tie lines from CreateBetweenFeatureLineLines
        /// must already be in result when this runs.
        /// </summary>
        private static void CreateSurfaceBetweenPaths(
            Transaction tr,
            Database db,
            KoseliGradingOptions options,
            FeatureLine source,
            ObjectId targetFeatureLineId,
            List<Point3d> sourcePoints,
            List<Point3d> targetPoints,
            bool closed,
            KoseliGradingResult result)
        {
            string requested = string.IsNullOrWhiteSpace(options.GradingSurfaceName) ? "1E1_GRADING_SURFACE" : options.GradingSurfaceName.Trim();
            string uniqueName = GetUniqueSurfaceName(tr, requested);
            var surfaceId = TinSurface.Create(db, uniqueName);
            var surface = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
            if (surface == null) throw new InvalidOperationException("Grading Surface oluşturuldu ancak nesne açılamadı.");

            // Kaynak/kaplama ilişkisi için seçilen FeatureLine kenarları ve geçici kenar çizgileri.
            var breaklines = new ObjectIdCollection();
            // With a source range, only part of the source FeatureLine should shape the surface,
            // so the range is drawn as its own 3D polyline on the internal breakline layer.
            if (options.UseSourceRange)
            {
                // Kaynak FeatureLine bu işlemle değiştirilmez. Seçilen kaynak aralığı
                // geçici ayrı bir kırılma çizgisi olarak eklenir.
                var layerId = EnsureInternalBreaklineLayer(tr, db);
                var tempSource = Append3DPolyline(tr, db, sourcePoints, false, layerId);
                // These temporary polylines are stored in SurfaceTieLineIds, so the loop below
                // adds them as breaklines along with the generated tie lines.
                if (!tempSource.IsNull) result.SurfaceTieLineIds.Add(tempSource);

                // For BetweenFeatureLines the target is a point list, so it is also drawn as a
                // polyline. Otherwise the target FeatureLine id itself is used when present.
                if (options.Criterion == GradingCriterion.BetweenFeatureLines)
                {
                    var tempTarget = Append3DPolyline(tr, db, targetPoints, false, layerId);
                    if (!tempTarget.IsNull) result.SurfaceTieLineIds.Add(tempTarget);
                }
                else if (!targetFeatureLineId.IsNull)
                {
                    breaklines.Add(targetFeatureLineId);
                }
            }
            else
            {
                breaklines.Add(options.SourceFeatureLineId);
                if (!targetFeatureLineId.IsNull) breaklines.Add(targetFeatureLineId);
            }

            foreach (ObjectId id in result.SurfaceTieLineIds)
                if (!id.IsNull) breaklines.Add(id);
            foreach (ObjectId id in result.SurfaceEdgeLineIds)
                if (!id.IsNull) breaklines.Add(id);
            foreach (ObjectId id in result.IntersectionLineIds)
                if (!id.IsNull) breaklines.Add(id);

            // All collected entities are added in one call with 0.1 as the first tolerance
            // argument and the rest 0.
            surface.BreaklinesDefinition.AddStandardBreaklines(breaklines, 0.1, 0.0, 0.0, 0.0);

            try
            {
                // For closed paths, the ring with the larger absolute shoelace area becomes the
                // outer boundary. The smaller one becomes a hide boundary, so only the band
                // between the two rings is triangulated.
                if (closed)
                {
                    double sourceArea = Math.Abs(SignedArea(sourcePoints));
                    double targetArea = Math.Abs(SignedArea(targetPoints));
                    var outer = sourceArea >= targetArea ? sourcePoints : targetPoints;
                    var inner = sourceArea >= targetArea ? targetPoints : sourcePoints;
                    var outerCol = new Point3dCollection();
                    foreach (var p in outer) outerCol.Add(p);
                    surface.BoundariesDefinition.AddBoundaries(outerCol, 0.1, SurfaceBoundaryType.Outer, true);
                    var innerCol = new Point3dCollection();
                    foreach (var p in inner) innerCol.Add(p);
                    surface.BoundariesDefinition.AddBoundaries(innerCol, 0.1, SurfaceBoundaryType.Hide, true);
                }
                else
                {
                    // For open paths, source forward and target backward form one ring. The target
                    // is reversed so that the last source point connects to the target's far end.
                    // This only gives a simple ring if the target was aligned with AlignTargetPath
                    // first.
                    var boundary = new Point3dCollection();
                    foreach (var p in sourcePoints) boundary.Add(p);
                    for (int i = targetPoints.Count - 1; i >= 0; i--) boundary.Add(targetPoints[i]);
                    surface.BoundariesDefinition.AddBoundaries(boundary, 0.1, SurfaceBoundaryType.Outer, true);
                }
            }
            catch (Exception ex)
            {
                // A boundary failure is reported as a warning and does not abort. The surface is
                // still rebuilt from its breaklines.
                result.Warnings.Add("Grading Surface dış sınırı uygulanamadı: " + ex.Message);
            }

            surface.Rebuild();
            result.GradingSurfaceId = surfaceId;
            result.GradingSurfaceName = uniqueName;
        }

        /// <summary>
        /// Returns a copy of target ordered to run the same way as source; the input list is not
        /// changed. Both lists must be non-empty.
        /// </summary>
        private static List<Point3d> AlignTargetPath(List<Point3d> source, List<Point3d> target, bool closed)
        {
            var aligned = new List<Point3d>(target);
            if (!closed)
            {
                // Open paths: compare the summed end-to-end gaps. Source (0,0)→(10,0) with target
                // (10,5)→(0,5) gives direct ≈ 11.18+11.18 = 22.36 and reversed 5+5 = 10, so the
                // target is reversed. On a tie it is kept as it is.
                double direct = HorizontalDistance(source[0], aligned[0]) + HorizontalDistance(source[source.Count - 1], aligned[aligned.Count - 1]);
                double reversed = HorizontalDistance(source[0], aligned[aligned.Count - 1]) + HorizontalDistance(source[source.Count - 1], aligned[0]);
                if (reversed < direct) aligned.Reverse();
                return aligned;
            }
            // Closed paths: start the target at the vertex nearest source[0].
            int bestStart = 0; double bestDist = double.MaxValue;
            for (int i = 0; i < aligned.Count; i++)
            {
                double d = HorizontalDistance(source[0], aligned[i]);
                if (d < bestDist) { bestDist = d; bestStart = i; }
            }
            var rotated = RotateClosed(aligned, bestStart, false);
            var rotatedReverse = RotateClosed(aligned, bestStart, true);
            // Then choose the walking direction whose second vertex lies nearer source[1].
            if (source.Count > 1 && rotated.Count > 1)
            {
                double f = HorizontalDistance(source[1], rotated[1]);
                double r = HorizontalDistance(source[1], rotatedReverse[1]);
                return r < f ? rotatedReverse : rotated;
            }
            return rotated;
        }

        /// <summary>
        /// Copies a closed ring starting at index start, which must lie in [0, Count). In reverse,
        /// start−i+Count stays non-negative, so the modulo is valid. For 4 points with start 1,
        /// forward gives 1,2,3,0 and reverse gives 1,0,3,2.
        /// </summary>
        private static List<Point3d> RotateClosed(List<Point3d> points, int start, bool reverse)
        {
            var result = new List<Point3d>();
            for (int i = 0; i < points.Count; i++)
            {
                int idx = reverse ? (start - i + points.Count) % points.Count : (start + i) % points.Count;
                result.Add(points[idx]);
            }
            return result;
        }

        /// <summary>
        /// Joins the source and target at equal length fractions. Each pair of points gets a tie
        /// line on the internal breakline layer, and optionally a hatch line on the between layer.
        /// A shorter path is therefore sampled more densely than a longer one.
        /// </summary>
        private static void CreateBetweenFeatureLineLines(
            Transaction tr,
            Database db,
            List<Point3d> sourcePoints,
            List<Point3d> targetPoints,
            bool closed,
            KoseliGradingOptions options,
            KoseliGradingResult result)
        {
            double sourceLen = PolylineLength2D(sourcePoints, closed);
            double targetLen = PolylineLength2D(targetPoints, closed);
            double totalLen = Math.Max(sourceLen, targetLen);
            double spacing = options.HatchSpacing > 0 ? options.HatchSpacing : 2.0;

            // The count comes from the longer path. For a 25-unit longer path with spacing 2 it is
            // ceil(12.5) = 13.
            int sampleCount = Math.Max(1, (int)Math.Ceiling(totalLen / spacing));
            var betweenLayerId = EnsureLayer(tr, db, string.IsNullOrWhiteSpace(options.BetweenLayerName) ? "1E1_GRADING_ARASI" : options.BetweenLayerName);
            var hatchLayerId = EnsureInternalBreaklineLayer(tr, db);

            // Open paths take samples 0..13, which is 14 lines including both ends. Closed paths
            // stop at 12, because fraction 1 is the same point as fraction 0.
            int maxSample = closed ? sampleCount - 1 : sampleCount;
            for (int i = 0; i <= maxSample; i++)
            {
                double t = sampleCount == 0 ? 0.0 : (double)i / sampleCount;
                Point3d a = SamplePolylineFraction(sourcePoints, closed, t);
                Point3d b = SamplePolylineFraction(targetPoints, closed, t);
                // Pairs that coincide in 3D within 1e-5 are skipped, so no zero-length tie or
                // hatch is drawn.
                if (HorizontalDistance(a, b) < 0.00001 && Math.Abs(a.Z - b.Z) < 0.00001) continue;

                // FeatureLine sınırları arası ara bölge çizgileri: ara sektör çizgileri yüzeyin iç kırılma/tie üçgen hatlarıdır.
                var tieId = Append3DLine(tr, db, a, b, hatchLayerId);
                result.SurfaceTieLineIds.Add(tieId);

                if (options.CreateSlopeHatching)
                {
                    // Hatches alternate: even samples run the full width and odd samples stop at
                    // 40%. On open paths the first and last samples are always full length.
                    Point3d hatchEnd = (i % 2 == 0 || (!closed && (i == 0 || i == sampleCount))) ? b : Interpolate(a, b, 0.4);
                    var hatchId = Append3DLine(tr, db, a, hatchEnd, betweenLayerId);
                    result.HatchLineIds.Add(hatchId);
                    result.HatchLineCount++;
                }
            }
        }

        /// <summary>
        /// Horizontal length, with the closing segment included for closed paths. An empty or
        /// single-point list gives 0.
        /// </summary>
        private static double PolylineLength2D(List<Point3d> points, bool closed)
        {
            double len = 0;
            int count = closed ? points.Count : points.Count - 1;
            for (int i = 0; i < count; i++) len += HorizontalDistance(points[i], points[(i + 1) % points.Count]);
            return len;
        }

        /// <summary>
        /// Maps a fraction of the horizontal length to a point. At or below 0 it returns the first
        /// point. On open paths, 1 or more returns the last point. On closed paths, 1 wraps back to
        /// the start.
        /// </summary>
        private static Point3d SamplePolylineFraction(List<Point3d> points, bool closed, double fraction)
        {
            if (fraction <= 0) return points[0];
            if (!closed && fraction >= 1) return points[points.Count - 1];
            if (closed && fraction >= 1) fraction = 0;
            double total = PolylineLength2D(points, closed);
            if (total < 1e-10) return points[0];
            double target = fraction * total;
            double run = 0;
            int count = closed ? points.Count : points.Count - 1;
            for (int i = 0; i < count; i++)
            {
                Point3d a = points[i], b = points[(i + 1) % points.Count];
                double d = HorizontalDistance(a, b);
                // Zero-length segments are skipped, so the division below never uses d = 0.
                if (d < 1e-10) continue;
                if (run + d >= target) return Interpolate(a, b, (target - run) / d);
                run += d;
            }
            // Reached only when rounding leaves target just beyond the summed length.
            return closed ? points[0] : points[points.Count - 1];
        }

        /// <summary>
        /// Reports the path as closed when the first and last PI points coincide in 3D. Failing
        /// that, it checks whether the FeatureLine's Length2D exceeds the summed open segment
        /// lengths by more than the tolerance, which implies an extra closing segment. For a 10×10
        /// square with 4 unrepeated PIs, the segments sum to 30 against 40, so the path is closed.
        /// </summary>
        private static bool DetectClosed(FeatureLine fl, Point3dCollection pi)
        {
            if (pi.Count < 2) return false;
            Point3d first = pi[0], last = pi[pi.Count - 1];
            if (HorizontalDistance(first, last) < 1e-7 && Math.Abs(first.Z - last.Z) < 1e-7) return true;
            double chordLength = 0;
            for (int i = 0; i < pi.Count - 1; i++)
            {
                double chord = HorizontalDistance(pi[i], pi[i + 1]);
                double bulge = 0;
                // If GetBulge fails, that segment is treated as straight.
                try { bulge = fl.GetBulge(i); } catch { bulge = 0; }
                chordLength += ArcLengthFromBulge(chord, bulge);
            }
            double tolerance = Math.Max(1e-6, fl.Length2D * 1e-8);
            return fl.Length2D > chordLength + tolerance;
        }

        /// <summary>
        /// Throws NotSupportedException when any segment, including the closing one, has a bulge. A
        /// closed path with a repeated closing PI has Count−1 segments. Without that repeat it has
        /// Count segments, and an open path has Count−1.
        /// </summary>
        private static void EnsureStraightSegmentsOnly(FeatureLine fl, Point3dCollection pi, bool closed)
        {
            bool duplicateClosingPoint = closed && pi.Count > 2 && pi[0].DistanceTo(pi[pi.Count - 1]) < 1e-8;
            int segmentCount = closed ? (duplicateClosingPoint ? pi.Count - 1 : pi.Count) : pi.Count - 1;
            for (int i = 0; i < segmentCount; i++)
            {
                try
                {
                    double bulge = fl.GetBulge(i);
                    if (Math.Abs(bulge) > 1e-10) throw new NotSupportedException("Bu ilk Köşeli Grading sürümü doğrusal FeatureLine segmentleri için hazırlanmıştır. Seçilen FeatureLine eğri/arc segment içeriyor. Eğri desteğini ayrı olarak ekleyelim.");
                }
                catch (NotSupportedException) { throw; }
                catch { }
            }
        }

        /// <summary>
        /// The bulge is tan(θ/4), so the swept angle is 4·atan(|b|) and the radius is c(1+b²)/(4b).
        /// For b=1 and chord 2, the angle is π and the radius 1, giving a length of π, a
        /// semicircle.
        /// </summary>
        private static double ArcLengthFromBulge(double chord, double bulge)
        {
            if (chord <= 0) return 0;
            if (Math.Abs(bulge) < 1e-12) return chord;
            double b = Math.Abs(bulge);
            double angle = 4.0 * Math.Atan(b);
            double radius = chord * (1.0 + b * b) / (4.0 * b);
            return radius * angle;
        }

        /// <summary>
        /// Drops consecutive vertices within 1e-8 in 3D. For closed paths it also drops a trailing
        /// copy of the first vertex, so the ring is stored without repeating its start. Ring code
        /// elsewhere wraps with modulo instead.
        /// </summary>
        private static List<Point3d> NormalizeVertices(Point3dCollection points, bool closed)
        {
            var result = new List<Point3d>();
            for (int i = 0; i < points.Count; i++)
            {
                Point3d p = points[i];
                if (result.Count == 0 || p.DistanceTo(result[result.Count - 1]) > 1e-8) result.Add(p);
            }
            if (closed && result.Count > 2 && result[0].DistanceTo(result[result.Count - 1]) < 1e-8) result.RemoveAt(result.Count - 1);
            return result;
        }

        /// <summary>
        /// Same horizontal length as PolylineLength2D, but returns 0 for a null list or fewer than
        /// 2 vertices.
        /// </summary>
        private static double PathLength2D(List<Point3d> vertices, bool closed)
        {
            if (vertices == null || vertices.Count < 2) return 0.0;
            double length = 0.0;
            int segmentCount = closed ? vertices.Count : vertices.Count - 1;
            for (int i = 0; i < segmentCount; i++)
                length += HorizontalDistance(vertices[i], vertices[(i + 1) % vertices.Count]);
            return length;
        }

        /// <summary>
        /// Returns the point at a horizontal distance along the path. Closed paths wrap the
        /// distance: with total 40, −5 becomes 35. Open paths clamp it to the ends. A degenerate
        /// path returns its first vertex, or the origin when it is empty.
        /// </summary>
        private static Point3d PointAtPathDistance(List<Point3d> vertices, bool closed, double distance)
        {
            double total = PathLength2D(vertices, closed);
            if (total <= 1e-12) return vertices.Count > 0 ? vertices[0] : Point3d.Origin;
            if (closed)
            {
                distance %= total;
                if (distance < 0.0) distance += total;
            }
            else
            {
                if (distance <= 0.0) return vertices[0];
                if (distance >= total) return vertices[vertices.Count - 1];
            }

            double run = 0.0;
            int segmentCount = closed ? vertices.Count : vertices.Count - 1;
            for (int i = 0; i < segmentCount; i++)
            {
                Point3d a = vertices[i], b = vertices[(i + 1) % vertices.Count];
                double d = HorizontalDistance(a, b);
                if (d < 1e-12) continue;
                // The 1e-10 slack and the clamp of t to [0,1] keep rounding at a segment end from
                // skipping to the next segment or leaving the segment.
                if (distance <= run + d + 1e-10)
                {
                    double t = (distance - run) / d;
                    if (t < 0.0) t = 0.0;
                    if (t > 1.0) t = 1.0;
                    return Interpolate(a, b, t);
                }
                run += d;
            }
            return closed ? vertices[0] : vertices[vertices.Count - 1];
        }

        /// <summary>
        /// Returns the vertices between two distances as an open list, with interpolated end
        /// points. For a closed path the range runs forward across the seam when end ≤ start. A
        /// span of the whole length, including start equal to end, returns every vertex.
        /// </summary>
        private static List<Point3d> ExtractPathRange(List<Point3d> vertices, bool closed, double startDistance, double endDistance)
        {
            if (vertices == null || vertices.Count < 2) return new List<Point3d>();
            double total = PathLength2D(vertices, closed);
            if (total <= 1e-9) return new List<Point3d>(vertices);

            if (closed)
            {
                double start = startDistance % total;
                double end = endDistance % total;
                if (start < 0.0) start += total;
                if (end < 0.0) end += total;
                if (end <= start + 1e-9) end += total;
                if (end - start >= total - 0.0000001) return new List<Point3d>(vertices);

                // Each vertex's distance from vertex 0, without the closing segment.
                var cumulative = new List<double>();
                cumulative.Add(0.0);
                double walk = 0.0;
                for (int i = 1; i < vertices.Count; i++)
                {
                    walk += HorizontalDistance(vertices[i - 1], vertices[i]);
                    cumulative.Add(walk);
                }

                var result = new List<Point3d>();
                AddUnique(result, PointAtPathDistance(vertices, true, start));
                // Scanning a second lap offset by total catches vertices that lie past the seam.
                // On a 10×10 square (total 40), start 35 and end 5 becomes 35..45. Only vertex 0,
                // at 40, qualifies, giving point@35, vertex 0, point@5.
                for (int loop = 0; loop <= 1; loop++)
                {
                    double offset = loop * total;
                    for (int i = 0; i < vertices.Count; i++)
                    {
                        double scalar = cumulative[i] + offset;
                        // Strict bounds with 1e-8 keep vertices at the range ends out, since those
                        // points come from PointAtPathDistance.
                        if (scalar > start + 1e-8 && scalar < end - 1e-8) AddUnique(result, vertices[i]);
                    }
                }
                AddUnique(result, PointAtPathDistance(vertices, true, end));
                return result;
            }
            else
            {
                // Open paths clamp both distances to [0, total]. A range shorter than 1e-8 returns
                // an empty list.
                double start = Math.Max(0.0, Math.Min(total, startDistance));
                double end = Math.Max(0.0, Math.Min(total, endDistance));
                bool reversed = end < start;
                double a = reversed ? end : start;
                double b = reversed ? start : end;
                if (b - a < 1e-8) return new List<Point3d>();

                var cumulative = new List<double>();
                cumulative.Add(0.0);
                double walk = 0.0;
                for (int i = 1; i < vertices.Count; i++)
                {
                    walk += HorizontalDistance(vertices[i - 1], vertices[i]);
                    cumulative.Add(walk);
                }

                var result = new List<Point3d>();
                AddUnique(result, PointAtPathDistance(vertices, false, a));
                for (int i = 1; i < vertices.Count - 1; i++)
                {
                    if (cumulative[i] > a + 1e-8 && cumulative[i] < b - 1e-8) AddUnique(result, vertices[i]);
                }
                AddUnique(result, PointAtPathDistance(vertices, false, b));
                // Extraction runs low to high, so a range given as end < start is reversed here to
                // keep the requested direction.
                if (reversed) result.Reverse();
                return result;
            }
        }

        /// <summary>
        /// Reads the source FeatureLine, rejects curved segments and returns its normalized
        /// vertices. Closure is judged from PI points, but vertices come from all points, so
        /// elevation points stay in the path. When a range is used the result is always open, so
        /// effectiveClosed becomes false.
        /// </summary>
        private static List<Point3d> GetEffectiveSourceVertices(FeatureLine source, KoseliGradingOptions options, out bool originalClosed, out bool effectiveClosed, out List<Point3d> fullVertices)
        {
            var pi = source.GetPoints(FeatureLinePointType.PIPoint);
            originalClosed = DetectClosed(source, pi);
            effectiveClosed = originalClosed;
            EnsureStraightSegmentsOnly(source, pi, originalClosed);
            fullVertices = NormalizeVertices(source.GetPoints(FeatureLinePointType.AllPoints), originalClosed);
            if (fullVertices.Count < (originalClosed ? 3 : 2)) return fullVertices;

            double totalLength = PathLength2D(fullVertices, originalClosed);
            // Writes the full length into options as a side effect. This is skipped when too few
            // vertices remain.
            options.SourceRangeTotal2D = totalLength;
            if (!options.UseSourceRange)
            {
                effectiveClosed = originalClosed;
                return new List<Point3d>(fullVertices);
            }

            var range = ExtractPathRange(fullVertices, originalClosed, options.SourceRangeStart2D, options.SourceRangeEnd2D);
            effectiveClosed = false;
            return range;
        }

        /// <summary>
        /// Shoelace formula over the XY plane. It is positive for counterclockwise rings and
        /// negative for clockwise ones. Only its absolute value is used here to pick the outer
        /// ring.
        /// </summary>
        private static double SignedArea(List<Point3d> vertices)
        {
            double area = 0;
            for (int i = 0; i < vertices.Count; i++) { Point3d a = vertices[i], b = vertices[(i + 1) % vertices.Count]; area += a.X * b.Y - b.X * a.Y; }
            return 0.5 * area;
        }
    }
}
