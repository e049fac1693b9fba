/*
 * Draws 3D tie lines and slope hatch lines from source edges to graded target points, then
 * reconciles graded faces from different source segments that overlap, and tidies generated target
 * paths that cross themselves. Line creation fills the result's SurfaceTieLineIds and
 * HatchLineIds. ResolveOverlappingGradingFaces then reads those tie lines, trims them and the
 * hatches to face intersections, bends corner lines onto a crease, and records each moved endpoint
 * in result.EndpointClipMap. That map lets a later point list be rewritten through
 * ApplyEndpointClipMap, while CleanGeneratedTargetTopology and its helpers cut self-intersection
 * loops out of a target path. All drawing work runs inside the caller's transaction, and layer ids
 * come from the Ensure* helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    internal static partial class KoseliGradingEngine
    {
        /// <summary>
        /// Samples each segment at HatchSpacing intervals and, at each sample, draws a tie line
        /// from the ground point to a target point pushed out along the segment's plan normal (Nx,
        /// Ny). In Distance mode the target is offset by fixedDistance in plan and fixedDz in
        /// height. In the other mode it sits at targetElevation, at a plan distance equal to the
        /// height difference divided by options.SingleSlope, so a 3 m height difference at slope 2
        /// gives 1.5 m.
        /// </summary>
        private static void CreateFixedCriterionLines(
            Transaction tr,
            Database db,
            List<GradeSegment> segments,
            KoseliGradingOptions options,
            GradingCriterion criterion,
            double targetElevation,
            KoseliGradingResult result,
            double fixedDistance,
            double fixedDz)
        {
            // A null or empty segment list draws nothing and creates no layers.
            if (segments == null || segments.Count == 0) return;

            ObjectId cutLayerId = EnsureGradingLayer(tr, db, string.IsNullOrWhiteSpace(options.CutGradingLayerName) ? "1E1_GRADING_KAZI" : options.CutGradingLayerName, 1);
            ObjectId fillLayerId = EnsureGradingLayer(tr, db, string.IsNullOrWhiteSpace(options.FillGradingLayerName) ? "1E1_GRADING_DOLGU" : options.FillGradingLayerName, 3);
            // Zero-slope distance applies only in Distance mode with practically no height change;
            // its hatches go to a separate layer and are never shortened.
            bool zeroSlopeDistance = criterion == GradingCriterion.Distance && Math.Abs(fixedDz) <= 0.000000000001;
            ObjectId zeroSlopeLayerId = zeroSlopeDistance ? EnsureZeroSlopeGradingLayer(tr, db) : ObjectId.Null;
            // BAĞIMSIZ CREASE KIRIĞI: Diğer kırıklardan ayrı breakline katmanı
            ObjectId breaklineLayerId = (options.CreateGradingSurface || options.CreateTotalGradingSurface || options.CreateSlopeHatching)
                ? EnsureInternalBreaklineLayer(tr, db) : ObjectId.Null;

            // hatchCounter is not reset per segment, so the full/short alternation of hatch lines
            // carries on across segment boundaries.
            int hatchCounter = 0;

            for (int s = 0; s < segments.Count; s++)
            {
                GradeSegment seg = segments[s];
                // Degenerate segments are skipped, which also keeps the division by Length2D below
                // away from zero.
                if (seg.Length2D < 0.00000001) continue;

                List<double> distances = new List<double>();
                // A non-positive HatchSpacing falls back to a step of 2.0.
                double step = options.HatchSpacing > 0.0 ? options.HatchSpacing : 2.0;

                // The sample list always includes both ends. With Length2D 5 and step 2 it is 0,
                // 2, 4, 5; with Length2D 4 it is 0, 2, 4, because the loop stops a small tolerance
                // short of the end, so the end is not added twice.
                distances.Add(0.0);
                for (double d = step; d < seg.Length2D - 0.00000001; d += step)
                    distances.Add(d);
                distances.Add(seg.Length2D);

                for (int i = 0; i < distances.Count; i++)
                {
                    double t = distances[i] / seg.Length2D;
                    // The two end samples get tie lines but never hatch lines.
                    bool isInteriorVertex = distances[i] > 0.00000001 && distances[i] < seg.Length2D - 0.00000001;
                    Point3d groundPt = Interpolate(seg.Start, seg.End, t);
                    Point3d targetPt;

                    if (criterion == GradingCriterion.Distance)
                    {
                        targetPt = new Point3d(
                            groundPt.X + seg.Nx * fixedDistance,
                            groundPt.Y + seg.Ny * fixedDistance,
                            groundPt.Z + fixedDz);
                    }
                    else
                    {
                        double horizontalDist = Math.Abs(targetElevation - groundPt.Z) / options.SingleSlope;
                        targetPt = new Point3d(
                            groundPt.X + seg.Nx * horizontalDist,
                            groundPt.Y + seg.Ny * horizontalDist,
                            targetElevation);
                    }

                    // Where the target coincides with the ground point in plan, no line is drawn;
                    // this happens with a zero offset or a zero height difference in elevation
                    // mode.
                    if (HorizontalDistance(groundPt, targetPt) < 0.0001)
                        continue;

                    // Her iki modda da kesit düzlemi boyutunda bağlantı çizgileri oluştur
                    if (options.CreateGradingSurface || options.CreateTotalGradingSurface || options.CreateSlopeHatching)
                    {
                        // Tie lines are collected in SurfaceTieLineIds, which
                        // ResolveOverlappingGradingFaces later uses to build overlap families and
                        // to redirect corner lines.
                        ObjectId ln = Append3DLine(tr, db, groundPt, targetPt, breaklineLayerId);
                        result.SurfaceTieLineIds.Add(ln);
                    }

                    if (options.CreateSlopeHatching && isInteriorVertex)
                    {
                        // Hatch lines alternate. Even counts run the full length and odd counts
                        // stop at 40% of the way to the target, so a 5 m tie gives a 2 m hatch.
                        // Zero-slope distance hatches are all full length.
                        Point3d hatchEnd = (zeroSlopeDistance || hatchCounter % 2 == 0) ? targetPt : Interpolate(groundPt, targetPt, 0.4);
                        // A target at or above the ground point goes to the cut layer, and a
                        // target below it goes to the fill layer.
                        ObjectId hatchLayer = zeroSlopeDistance ? zeroSlopeLayerId : (targetPt.Z >= groundPt.Z ? cutLayerId : fillLayerId);
                        ObjectId ln = Append3DLine(tr, db, groundPt, hatchEnd, hatchLayer);
                        result.HatchLineIds.Add(ln);
                        result.HatchLineCount++;
                        hatchCounter++;
                    }
                }
            }
        }

        /// <summary>
        /// Draws lines between precomputed source and target points matched by index, and the extra
        /// points in the longer list are ignored. Unlike the fixed-criterion path, every pair gets
        /// a full-length hatch, with no alternation and no exclusion of end points.
        /// </summary>
        private static void CreateExactVertexLines(
            Transaction tr,
            Database db,
            List<Point3d> sourcePoints,
            List<Point3d> targetPoints,
            KoseliGradingOptions options,
            KoseliGradingResult result)
        {
            int count = Math.Min(sourcePoints.Count, targetPoints.Count);

            ObjectId cutLayerId = EnsureGradingLayer(tr, db, string.IsNullOrWhiteSpace(options.CutGradingLayerName) ? "1E1_GRADING_KAZI" : options.CutGradingLayerName, 1);
            ObjectId fillLayerId = EnsureGradingLayer(tr, db, string.IsNullOrWhiteSpace(options.FillGradingLayerName) ? "1E1_GRADING_DOLGU" : options.FillGradingLayerName, 3);
            bool zeroSlopeDistance = IsZeroSlopeDistance(options);
            ObjectId zeroSlopeLayerId = zeroSlopeDistance ? EnsureZeroSlopeGradingLayer(tr, db) : ObjectId.Null;
            ObjectId breaklineLayerId = (options.CreateGradingSurface || options.CreateTotalGradingSurface || options.CreateSlopeHatching)
                ? EnsureInternalBreaklineLayer(tr, db) : ObjectId.Null;

            for (int i = 0; i < count; i++)
            {
                Point3d groundPt = sourcePoints[i];
                Point3d targetPt = targetPoints[i];

                // A pair is skipped only when it coincides both in plan and in height, so a purely
                // vertical pair still gets lines.
                if (HorizontalDistance(groundPt, targetPt) < 0.0001 && Math.Abs(groundPt.Z - targetPt.Z) < 0.0001)
                    continue;

                if (options.CreateGradingSurface || options.CreateTotalGradingSurface || options.CreateSlopeHatching)
                {
                    ObjectId ln = Append3DLine(tr, db, groundPt, targetPt, breaklineLayerId);
                    result.SurfaceTieLineIds.Add(ln);
                }

                if (options.CreateSlopeHatching)
                {
                    ObjectId hatchLayer = zeroSlopeDistance ? zeroSlopeLayerId : (targetPt.Z >= groundPt.Z ? cutLayerId : fillLayerId);
                    ObjectId ln = Append3DLine(tr, db, groundPt, targetPt, hatchLayer);
                    result.HatchLineIds.Add(ln);
                    result.HatchLineCount++;
                }
            }
        }

        /// <summary>
        /// Finds where graded faces of different source segments cross and rewrites the drawn lines
        /// so the faces meet along their plane intersection. All candidates are collected first
        /// from the unmodified geometry and applied in a second pass. Any exception ends the work
        /// and is reported as a warning rather than thrown.
        /// </summary>
        private static void ResolveOverlappingGradingFaces(Transaction tr, Database db, List<Point3d> sourceVertices, bool closed, KoseliGradingResult result)
        {
            if (tr == null || db == null || result == null || sourceVertices == null) return;
            // An open path needs at least 2 vertices and a closed one at least 3, and at least two
            // tie lines must exist.
            if (sourceVertices.Count < (closed ? 3 : 2) || result.SurfaceTieLineIds.Count < 2) return;

            try
            {
                List<GradingOverlapFamily> families = BuildOverlapFamilies(tr, sourceVertices, closed, result.SurfaceTieLineIds);
                if (families.Count < 1) return;

                List<GradingIntersectionCandidate> candidates = new List<GradingIntersectionCandidate>();
                HashSet<string> seenKeys = new HashSet<string>(StringComparer.Ordinal);

                for (int a = 0; a < families.Count; a++)
                {
                    GradingOverlapFamily famA = families[a];
                    // A family whose footprint has fewer than four points takes part in no pair.
                    if (famA.Footprint.Count < 4) continue;

                    for (int b = a + 1; b < families.Count; b++)
                    {
                        GradingOverlapFamily famB = families[b];
                        if (famB.Footprint.Count < 4) continue;
                        // Faces of the same segment are never intersected with each other.
                        if (famA.SegmentIndex == famB.SegmentIndex) continue;

                        Point3d linePoint;
                        Vector3d lineDir;
                        if (!TryPlanePlaneIntersection(famA.PlanePoint, famA.Normal, famB.PlanePoint, famB.Normal, out linePoint, out lineDir))
                            continue;

                        double dirLength2D = Math.Sqrt(lineDir.X * lineDir.X + lineDir.Y * lineDir.Y);
                        // An intersection line that is vertical in plan has no 2D extent to clip,
                        // so it is dropped.
                        if (dirLength2D < 0.000000001) continue;

                        double minA;
                        double maxA;
                        if (!TryClipInfiniteLineToPolygon2D(linePoint, lineDir, famA.Footprint, out minA, out maxA))
                            continue;

                        double minB;
                        double maxB;
                        if (!TryClipInfiniteLineToPolygon2D(linePoint, lineDir, famB.Footprint, out minB, out maxB))
                            continue;

                        // The usable piece is the overlap of the two parameter ranges in which the
                        // plane intersection lies inside both footprints; ranges [1,6] and [4,9]
                        // give [4,6].
                        double tStart = Math.Max(minA, minB);
                        double tEnd = Math.Min(maxA, maxB);
                        if (tEnd - tStart <= 0.00001) continue;

                        Point3d p1 = PointOnLine(linePoint, lineDir, tStart);
                        Point3d p2 = PointOnLine(linePoint, lineDir, tEnd);
                        // Pieces shorter than 0.03 in plan are ignored.
                        if (HorizontalDistance(p1, p2) < 0.03) continue;

                        int crossingA = CountRaysCrossingSegment(famA.Rays, p1, p2);
                        int crossingB = CountRaysCrossingSegment(famB.Rays, p1, p2);
                        int sharedIndex;
                        bool sharesVertex = TryGetSharedSourceVertexIndex(famA.SegmentIndex, famB.SegmentIndex, sourceVertices.Count, closed, out sharedIndex);
                        // A piece is kept only if rays of both families cross it, unless the two
                        // segments share a source vertex, in which case it is kept regardless of
                        // crossings.
                        if ((crossingA == 0 || crossingB == 0) && !sharesVertex) continue;

                        string key = CanonicalSegmentKey(p1, p2);
                        // A piece whose key has already been seen is skipped, so each piece is
                        // applied only once.
                        if (!seenKeys.Add(key)) continue;

                        GradingIntersectionCandidate candidate = new GradingIntersectionCandidate();
                        candidate.A = p1;
                        candidate.B = p2;
                        candidate.FamilyA = famA;
                        candidate.FamilyB = famB;
                        candidates.Add(candidate);
                    }
                }

                ObjectId breaklineLayerId = EnsureInternalBreaklineLayer(tr, db);
                int intersectionCount = 0;
                int creaseCount = 0;

                foreach (GradingIntersectionCandidate candidate in candidates)
                {
                    int vertexIndex;
                    bool sharesVertex = TryGetSharedSourceVertexIndex(candidate.FamilyA.SegmentIndex, candidate.FamilyB.SegmentIndex, sourceVertices.Count, closed, out vertexIndex);
                    // For adjacent segments, if the piece starts at the shared corner, the rays
                    // leaving that corner are bent to the far end of the piece.
                    if (sharesVertex)
                    {
                        Point3d shared = sourceVertices[vertexIndex];
                        Point3d creaseFar;
                        if (TryGetCreaseFarPoint(shared, candidate.A, candidate.B, out creaseFar))
                        {
                            int redirectedA = RedirectCornerOriginRays(tr, candidate.FamilyA.Rays, shared, creaseFar, result.EndpointClipMap);
                            int redirectedB = RedirectCornerOriginRays(tr, candidate.FamilyB.Rays, shared, creaseFar, result.EndpointClipMap);
                            // The tie lines, hatch lines and corner feature lines at the vertex
                            // are moved, and the corner clip point is recorded under vertexIndex,
                            // only when at least one ray was redirected.
                            if (redirectedA + redirectedB > 0)
                            {
                                RedirectTieLinesStartingAtVertex(tr, result.SurfaceTieLineIds, shared, creaseFar, result.EndpointClipMap);
                                RedirectLinesStartingAtVertex(tr, result.HatchLineIds, shared, creaseFar);
                                ReplaceCornerFeatureLinesAtVertex(tr, db, result, shared, creaseFar);
                                result.CornerClipPoints[vertexIndex] = creaseFar;
                                creaseCount++;
                            }
                        }
                    }

                    // Both families are trimmed back to the piece. A non-adjacent pair that trims
                    // nothing gets no intersection line.
                    int trimmedA = TrimRayFamilyToIntersection(tr, candidate.FamilyA.Rays, candidate.A, candidate.B, result.EndpointClipMap);
                    int trimmedB = TrimRayFamilyToIntersection(tr, candidate.FamilyB.Rays, candidate.A, candidate.B, result.EndpointClipMap);
                    if (trimmedA == 0 && trimmedB == 0 && !sharesVertex)
                        continue;

                    TrimLineCollectionToIntersection(tr, result.HatchLineIds, candidate.A, candidate.B);
                    ObjectId ln = Append3DLine(tr, db, candidate.A, candidate.B, breaklineLayerId);
                    result.IntersectionLineIds.Add(ln);
                    intersectionCount++;
                }

                // Runs once after all candidates; its count feeds only the summary warning.
                int localEdgeCount = CreateLocalFaceEdgeBreaklines(tr, db, families, result);
                if (intersectionCount > 0 || creaseCount > 0 || localEdgeCount > 0)
                {
                    // The summary warning is added only when at least one change was made.
                    result.Warnings.Add(intersectionCount.ToString(CultureInfo.InvariantCulture) + " grading yüzü kesişimi, "
                        + creaseCount.ToString(CultureInfo.InvariantCulture) + " köşe crease düzeltmesi ve "
                        + localEdgeCount.ToString(CultureInfo.InvariantCulture) + " yerel yüzey kenarı uygulandı.");
                }
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Grading yüzü kesişim çözümü uygulanamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// Segment k runs from vertex k to vertex k+1, wrapping to 0 on a closed path, so two
        /// segments share a vertex when the end index of one equals the start of the other. On a
        /// closed path of 4 vertices, segments 3 and 0 give nextA = 4 % 4 = 0, which equals segB,
        /// so vertex 0 is returned. On an open path of 4 vertices, segments 0 and 2 return false
        /// with index -1.
        /// </summary>
        private static bool TryGetSharedSourceVertexIndex(int segA, int segB, int vertexCount, bool closed, out int vertexIndex)
        {
            vertexIndex = -1;
            if (vertexCount < 2) return false;

            int segCount = closed ? vertexCount : vertexCount - 1;
            // Segment indexes outside the path's segment range give false.
            if (segA < 0 || segA >= segCount || segB < 0 || segB >= segCount) return false;

            int nextA = segA + 1;
            int nextB = segB + 1;
            if (closed)
            {
                nextA %= vertexCount;
                nextB %= vertexCount;
            }

            if (nextA == segB)
            {
                vertexIndex = segB;
                return true;
            }

            if (nextB == segA)
            {
                vertexIndex = segA;
                return true;
            }

            if (closed)
            {
                if (segA == segCount - 1 && segB == 0)
                {
                    vertexIndex = 0;
                    return true;
                }
                if (segB == segCount - 1 && segA == 0)
                {
                    vertexIndex = 0;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts a piece as a corner crease only when one end lies at the shared vertex within 8%
        /// of the piece's plan length, clamped to [0.1, 1.0]. A 5 m piece gives 0.4, a 20 m piece
        /// gives 1.0 and a 1 m piece gives 0.1. The other end must lie at least 0.03 away, and it
        /// becomes the far point.
        /// </summary>
        private static bool TryGetCreaseFarPoint(Point3d shared, Point3d a, Point3d b, out Point3d farPoint)
        {
            farPoint = Point3d.Origin;
            double distA = HorizontalDistance(shared, a);
            double distB = HorizontalDistance(shared, b);
            // When both ends are equally far from the vertex, a is taken as the near end.
            Point3d nearPt = distA <= distB ? a : b;
            Point3d farPt = distA <= distB ? b : a;
            double length = HorizontalDistance(a, b);
            double tolerance = Math.Max(0.1, Math.Min(1.0, length * 0.08));

            if (HorizontalDistance(shared, nearPt) > tolerance) return false;
            if (HorizontalDistance(shared, farPt) < 0.03) return false;

            farPoint = farPt;
            return true;
        }

        /// <summary>
        /// Moves the end of every ray that starts within 0.06 of the corner to creaseFar, both in
        /// the drawing and in the ray record, and returns how many were moved. The key of each old
        /// end is mapped to creaseFar, so point lists built from those ends can later be remapped
        /// with ApplyEndpointClipMap.
        /// </summary>
        private static int RedirectCornerOriginRays(Transaction tr, List<GradingOverlapRay> rays, Point3d shared, Point3d creaseFar, Dictionary<string, Point3d> endpointClipMap)
        {
            int count = 0;
            if (rays == null) return count;

            foreach (GradingOverlapRay ray in rays)
            {
                if (HorizontalDistance(ray.Start, shared) > 0.06) continue;

                try
                {
                    // Erased objects are opened and then skipped. Rays that are not Lines or fail
                    // to open are passed over silently and are not counted.
                    Line line = tr.GetObject(ray.Id, OpenMode.ForWrite, true) as Line;
                    if (line == null || line.IsErased) continue;

                    Point3d oldEnd = line.EndPoint;
                    if (endpointClipMap != null) endpointClipMap[PointClipKey(oldEnd)] = creaseFar;
                    line.EndPoint = creaseFar;
                    ray.End = creaseFar;
                    count++;
                }
                catch
                {
                }
            }

            return count;
        }

        /// <summary>
        /// Applies the same redirect to tie lines, chosen by their start point, and adds clip map
        /// entries; it counts nothing.
        /// </summary>
        private static void RedirectTieLinesStartingAtVertex(Transaction tr, List<ObjectId> ids, Point3d shared, Point3d creaseFar, Dictionary<string, Point3d> endpointClipMap)
        {
            if (ids == null) return;

            foreach (ObjectId id in ids)
            {
                if (id.IsNull || !id.IsValid) continue;

                try
                {
                    Line line = tr.GetObject(id, OpenMode.ForWrite, true) as Line;
                    if (line == null || line.IsErased) continue;
                    if (HorizontalDistance(line.StartPoint, shared) > 0.06) continue;

                    Point3d oldEnd = line.EndPoint;
                    if (endpointClipMap != null) endpointClipMap[PointClipKey(oldEnd)] = creaseFar;
                    line.EndPoint = creaseFar;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The hatch-line version uses the same 0.06 start test but records nothing in the clip
        /// map.
        /// </summary>
        private static void RedirectLinesStartingAtVertex(Transaction tr, List<ObjectId> ids, Point3d shared, Point3d creaseFar)
        {
            if (ids == null) return;

            foreach (ObjectId id in ids)
            {
                if (id.IsNull || !id.IsValid) continue;

                try
                {
                    Line line = tr.GetObject(id, OpenMode.ForWrite, true) as Line;
                    if (line == null || line.IsErased) continue;
                    if (HorizontalDistance(line.StartPoint, shared) <= 0.06)
                        line.EndPoint = creaseFar;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Erases every corner feature line that has a PI point within 0.06 of the corner. It then
        /// creates one two-point feature line from the corner to creaseFar, using the layer and
        /// style of the first line that touched the corner. CornerFeatureLineIds and
        /// CornerFeatureLineCount are rewritten only when the list changed.
        /// </summary>
        private static void ReplaceCornerFeatureLinesAtVertex(Transaction tr, Database db, KoseliGradingResult result, Point3d shared, Point3d creaseFar)
        {
            if (result == null || result.CornerFeatureLineIds == null || result.CornerFeatureLineIds.Count == 0) return;

            List<ObjectId> kept = new List<ObjectId>();
            bool created = false;
            ObjectId layerId = ObjectId.Null;
            ObjectId styleId = ObjectId.Null;

            foreach (ObjectId id in result.CornerFeatureLineIds)
            {
                if (id.IsNull || !id.IsValid) continue;

                try
                {
                    Autodesk.Civil.DatabaseServices.FeatureLine featureLine = tr.GetObject(id, OpenMode.ForWrite, true) as Autodesk.Civil.DatabaseServices.FeatureLine;
                    if (featureLine == null || featureLine.IsErased) continue;

                    bool touchesVertex = false;
                    Point3dCollection pts = featureLine.GetPoints(Autodesk.Civil.FeatureLinePointType.PIPoint);
                    if (pts != null)
                    {
                        for (int k = 0; k < pts.Count; k++)
                        {
                            if (HorizontalDistance(pts[k], shared) <= 0.06)
                            {
                                touchesVertex = true;
                                break;
                            }
                        }
                    }

                    if (!touchesVertex)
                    {
                        kept.Add(id);
                        continue;
                    }

                    if (layerId.IsNull) layerId = featureLine.LayerId;
                    if (styleId.IsNull) styleId = featureLine.StyleId;
                    featureLine.Erase();
                }
                catch
                {
                    // Lines that fail to open or erase stay in the list.
                    kept.Add(id);
                }
            }

            // A replacement is made only when a touching line's layer or style was captured.
            if (!layerId.IsNull || !styleId.IsNull)
            {
                try
                {
                    List<Point3d> creasePoints = new List<Point3d>();
                    creasePoints.Add(shared);
                    creasePoints.Add(creaseFar);
                    // If creation throws, the erased lines stay erased and the list still shrinks.
                    ObjectId newId = CreateFeatureLineFromPoints(tr, db, creasePoints, false, layerId, styleId, null);
                    kept.Add(newId);
                    created = true;
                }
                catch
                {
                }
            }

            if (created || kept.Count != result.CornerFeatureLineIds.Count)
            {
                result.CornerFeatureLineIds.Clear();
                result.CornerFeatureLineIds.AddRange(kept);
                result.CornerFeatureLineCount = kept.Count;
            }
        }

        /// <summary>
        /// Builds the key for endpoint matching: each coordinate is rounded to 4 decimals,
        /// formatted with the invariant culture and joined by '|', so (1.23456, 2, -0.5) gives
        /// "1.2346|2.0000|-0.5000". Points match only when all three rounded coordinates agree, Z
        /// included.
        /// </summary>
        private static string PointClipKey(Point3d p)
        {
            return Math.Round(p.X, 4).ToString("0.0000", CultureInfo.InvariantCulture) + "|"
                + Math.Round(p.Y, 4).ToString("0.0000", CultureInfo.InvariantCulture) + "|"
                + Math.Round(p.Z, 4).ToString("0.0000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Replaces in place each point whose key was recorded by a redirect with its new end.
        /// Unmatched points and the list length are left unchanged.
        /// </summary>
        private static void ApplyEndpointClipMap(List<Point3d> points, Dictionary<string, Point3d> clipMap)
        {
            if (points == null || clipMap == null || clipMap.Count == 0) return;

            for (int i = 0; i < points.Count; i++)
            {
                Point3d clipped;
                if (clipMap.TryGetValue(PointClipKey(points[i]), out clipped))
                    points[i] = clipped;
            }
        }

        /// <summary>
        /// Returns a new list in which consecutive points within 0.00001 in 3D collapse to the
        /// first of them. For a closed path it also drops a last point that repeats the first,
        /// provided more than two points remain. Null input gives an empty list.
        /// </summary>
        private static List<Point3d> CleanClippedPath(List<Point3d> points, bool closed)
        {
            List<Point3d> cleaned = new List<Point3d>();
            if (points == null) return cleaned;

            foreach (Point3d p in points)
            {
                if (cleaned.Count == 0 || p.DistanceTo(cleaned[cleaned.Count - 1]) > 0.00001)
                    cleaned.Add(p);
            }

            if (closed && cleaned.Count > 2 && cleaned[0].DistanceTo(cleaned[cleaned.Count - 1]) <= 0.00001)
                cleaned.RemoveAt(cleaned.Count - 1);

            return cleaned;
        }

        /// <summary>
        /// Dar şeritli, yüksek virajlı ve loop merkezi ihtiva eden arsalarda target/daylight 
        /// OFFSET yolunun kendisiyle yaptığı çatı üçgenlerini temizleyen topolojik denetleyici.
        /// </summary>
        private static List<Point3d> CleanGeneratedTargetTopology(List<Point3d> points, bool closed, List<Point3d> sourceVertices, double sideSign, List<string> warnings, out int removedLoops)
        {
            // Cuts out the first remaining self-intersection loop, up to 200 times, and then
            // removes backtracking spikes. removedLoops counts the loops that were cut, not a
            // final attempt that produced no usable ring.
            removedLoops = 0;
            List<Point3d> current = CleanClippedPath(points, closed);
            if (current.Count < (closed ? 3 : 2)) return current;

            for (int iter = 0; iter < 200; iter++)
            {
                int i;
                int j;
                Point3d intersection;
                double ti;
                double tj;
                if (!TryFindFirstNonAdjacentSelfIntersection(current, closed, out i, out j, out intersection, out ti, out tj))
                    break;

                int iNext = (i + 1) % current.Count;
                int jNext = (j + 1) % current.Count;
                // The crossing has its own Z on each segment, so both are interpolated and
                // averaged. With z1 10.00 and z2 10.10 the merged Z is 10.05, and since the
                // difference exceeds 0.03 a 0.1 m warning is added.
                double z1 = current[i].Z + (current[iNext].Z - current[i].Z) * ti;
                double z2 = current[j].Z + (current[jNext].Z - current[j].Z) * tj;
                Point3d merged = new Point3d(intersection.X, intersection.Y, 0.5 * (z1 + z2));
                if (Math.Abs(z1 - z2) > 0.03 && warnings != null)
                    warnings.Add("Target FeatureLine self-intersection noktasında Z farkı " + Math.Abs(z1 - z2).ToString("0.###") + " m; ortalama Z kullanıldı.");

                if (!closed)
                {
                    // For an open path, the loop between the two segments is dropped. A crossing
                    // of segments 1 and 4 in points 0..6 keeps 0, 1, the merged point, 5 and 6.
                    List<Point3d> open = new List<Point3d>();
                    for (int k = 0; k <= i; k++) open.Add(current[k]);
                    AddPointIfDifferent(open, merged);
                    for (int k = j + 1; k < current.Count; k++) AddPointIfDifferent(open, current[k]);
                    current = CleanClippedPath(open, false);
                }
                else
                {
                    // For a closed path, the crossing splits the ring into two: ringA runs from
                    // the merged point through i+1..j, and ringB runs from j+1 around to i.
                    List<Point3d> ringA = new List<Point3d>();
                    ringA.Add(merged);
                    for (int k = i + 1; k <= j; k++) AddPointIfDifferent(ringA, current[k]);
                    ringA = CleanClippedPath(ringA, true);

                    List<Point3d> ringB = new List<Point3d>();
                    ringB.Add(merged);
                    for (int k = j + 1; k < current.Count; k++) AddPointIfDifferent(ringB, current[k]);
                    for (int k = 0; k <= i; k++) AddPointIfDifferent(ringB, current[k]);
                    ringB = CleanClippedPath(ringB, true);

                    if (ringA.Count < 3 && ringB.Count < 3)
                    {
                        // If neither ring keeps three points, the loop stops and the crossing is
                        // left in place.
                        break;
                    }
                    else if (ringA.Count < 3)
                        current = ringB;
                    else if (ringB.Count < 3)
                        current = ringA;
                    else
                        current = ChooseMainTargetRing(ringA, ringB, sourceVertices, sideSign);
                }

                removedLoops++;
                if (current.Count < (closed ? 3 : 2)) break;
            }

            // Spike removal runs even when no loop was removed.
            current = RemoveBacktrackingTargetSpikes(current, closed);
            if (removedLoops > 0 && warnings != null)
                warnings.Add(removedLoops.ToString(CultureInfo.InvariantCulture) + " adet target/daylight FeatureLine loop-kuyruk bölgesi kaldırıldı.");

            return current;
        }

        /// <summary>
        /// Scans segment pairs ordered by first index and then second, and returns the first plan
        /// crossing between segments that are not neighbours. On a closed path the first and last
        /// segments count as neighbours. Fewer than four points never produce a result.
        /// </summary>
        private static bool TryFindFirstNonAdjacentSelfIntersection(List<Point3d> pts, bool closed, out int segI, out int segJ, out Point3d intersection, out double ti, out double tj)
        {
            segI = segJ = -1;
            intersection = Point3d.Origin;
            ti = tj = 0.0;
            if (pts == null || pts.Count < (closed ? 4 : 4)) return false;

            int segCount = closed ? pts.Count : pts.Count - 1;
            for (int i = 0; i < segCount; i++)
            {
                int iNext = (i + 1) % pts.Count;
                // Segments of zero length in plan are skipped.
                if (HorizontalDistance(pts[i], pts[iNext]) < 0.00000001) continue;

                for (int j = i + 1; j < segCount; j++)
                {
                    int jNext = (j + 1) % pts.Count;
                    if (HorizontalDistance(pts[j], pts[jNext]) < 0.00000001) continue;

                    if (j == i + 1) continue;
                    if (closed && i == 0 && j == segCount - 1) continue;

                    Point3d x;
                    double localTi;
                    double localTj;
                    if (!TryLineIntersection2D(pts[i], pts[iNext], pts[j], pts[jNext], out x, out localTi, out localTj))
                        continue;

                    // A crossing outside either segment, beyond a 1e-7 tolerance, is rejected.
                    if (localTi < -0.0000001 || localTi > 1.0000001 || localTj < -0.0000001 || localTj > 1.0000001)
                        continue;

                    // The pair is accepted when at least one parameter lies strictly inside its
                    // segment, so a meeting at an endpoint of both segments is not reported.
                    bool interiorSelf = localTi > 0.0000001 && localTi < 0.9999999 && localTj > 0.0000001 && localTj < 0.9999999;
                    bool vertexTouch = (localTi > 0.0000001 && localTi < 0.9999999) || (localTj > 0.0000001 && localTj < 0.9999999);
                    if (!interiorSelf && !vertexTouch) continue;

                    segI = i;
                    segJ = j;
                    intersection = x;
                    // Parameters are clamped to [0,1] so the caller's Z interpolation stays on the
                    // segments.
                    ti = Math.Max(0.0, Math.Min(1.0, localTi));
                    tj = Math.Max(0.0, Math.Min(1.0, localTj));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Picks which of the two rings split from a closed target path to keep. Without a usable
        /// source polygon (fewer than 3 vertices, or area under 1e-10) the ring with the larger
        /// absolute area wins. Otherwise ScoreTargetRing scores each ring, with sameOrientation
        /// true when the source area and sideSign have opposite signs. Ties go to a.
        /// </summary>
        private static List<Point3d> ChooseMainTargetRing(List<Point3d> a, List<Point3d> b, List<Point3d> sourceVertices, double sideSign)
        {
            double sourceArea = (sourceVertices != null && sourceVertices.Count >= 3) ? SignedArea(sourceVertices) : 0.0;
            double absA = Math.Abs(SignedArea(a));
            double absB = Math.Abs(SignedArea(b));
            if (Math.Abs(sourceArea) < 0.0000000001)
                return absA >= absB ? a : b;

            bool sameOrientation = sourceArea * sideSign < 0.0;
            double targetAbs = Math.Abs(sourceArea);
            double scoreA = ScoreTargetRing(a, absA, sourceArea, targetAbs, sameOrientation);
            double scoreB = ScoreTargetRing(b, absB, sourceArea, targetAbs, sameOrientation);
            return scoreA >= scoreB ? a : b;
        }
    }
}
