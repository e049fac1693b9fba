/*
 * Builds grading geometry from a source FeatureLine in one of three ways: out to a fixed
 * horizontal distance, out to a target elevation, or across to a second FeatureLine. Each run
 * checks its options, then locks the document and opens a single transaction. Inside it, the run
 * reads the source vertices, picks the grading side from a picked point and builds one target
 * vertex per source vertex. It then creates the target FeatureLine and its connector and criterion
 * lines, applies clip and cleanup results, and recreates the target if they changed it. Last come
 * the repair steps, an optional surface and the saved association, all committed together. The
 * helpers below handle the side test, the offset and miter geometry, the insertion of elevation
 * crossings and 2D line intersection.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using CommandFlags = Autodesk.AutoCAD.Runtime.CommandFlags;
using TinVertex = Autodesk.Civil.DatabaseServices.TinSurfaceVertex;


namespace _valmeTia
{
    internal static partial class KoseliGradingEngine
    {
        /// <summary>
        /// The horizontal slope part must be positive, the vertical part and the slope zero or
        /// positive, and the distance positive. A NaN in any of the three slope fields also fails,
        /// because every comparison with NaN is false.
        /// </summary>
        private static KoseliGradingResult RunToDistance(Document doc, KoseliGradingOptions options)
        {
            if (!(options.SingleHorizontal > 0.0 &&
                  options.SingleVertical >= 0.0 &&
                  options.SingleSlope >= 0.0) ||
                options.HorizontalDistance <= 0.0)
                throw new ArgumentException(
                    "Mesafe gradingi için yatay eğim bileşeni ve mesafe sıfırdan büyük; " +
                    "düşey bileşen ise 0 veya pozitif olmalıdır.");
            // The picked side point is read with .Value further down, so a missing point is
            // rejected here with a grading-specific message.
            if (!options.OpenSidePoint.HasValue)
                throw new InvalidOperationException("Mesafe gradingi için grading tarafı seçilmedi.");

            Database db = doc.Database;
            KoseliGradingResult result = new KoseliGradingResult();

            // Everything this run creates is in one transaction. An exception thrown before Commit
            // disposes the transaction uncommitted, so none of the partly built entities are kept.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The as cast gives null when the id refers to an object that is not a
                // FeatureLine, and that case is turned into an explicit error.
                FeatureLine source = tr.GetObject(options.SourceFeatureLineId, OpenMode.ForRead) as FeatureLine;
                if (source == null) throw new InvalidOperationException("Kaynak FeatureLine okunamadı.");

                bool startAtBegining, closed;
                List<Point3d> sourceVerts;
                List<Point3d> sourceSlopeVerts1;
                List<Point3d> sourceVertsInitial = GetEffectiveSourceVertices(
                    source, options, out startAtBegining, out closed, out sourceSlopeVerts1);
                sourceVerts = sourceVertsInitial;
                // At least two vertices are needed to form one segment, because the target builder
                // reads segments[0] and the last segment.
                if (sourceVerts.Count < 2)
                    throw new InvalidOperationException("Seçilen grading başlangıç/bitiş aralığı yeterli FeatureLine geometrisi içermiyor.");

                // The result is +1 or -1 and tells BuildSegments which side of the path the
                // grading goes to.
                double side = DetermineSelectedSide(sourceVerts, closed, options.OpenSidePoint.Value);
                List<GradeSegment> segments = BuildSegments(sourceVerts, closed, side);
                // A VerticalDirectionSign of zero counts as upward. For example, a distance of 10,
                // a slope of 0.5 and a sign of -1 give dz = -5, so every target point sits 5 below
                // its source point.
                double dz = (options.VerticalDirectionSign >= 0 ? 1.0 : -1.0) * options.HorizontalDistance * options.SingleSlope;
                // One target vertex is produced per source vertex, so source and target lists can
                // be paired by index.
                List<Point3d> targetVerts = BuildDistanceTarget(sourceVerts, segments, closed, options.HorizontalDistance, dz, result.Warnings);

                // This first target line is the one the connector, criterion and exact-vertex
                // lines are built against. It may be replaced below once clipping and cleanup have
                // run.
                ObjectId targetId = CreateFeatureLineFromPoints(
                    tr,
                    db,
                    targetVerts,
                    closed,
                    source.LayerId,
                    source.StyleId,
                    options.GeneratedFeatureLineName);
                CaptureGeneratedFeatureLineName(tr, targetId, options);
                result.DaylightFeatureLineId = targetId;
                result.DaylightPointCount = targetVerts.Count;

                if (options.CreateCornerFeatureLines)
                    CreateCornerConnectors(tr, db, source, sourceVerts, targetVerts, result);

                // The distance criterion passes NaN as the elevation argument together with the
                // distance and dz. The elevation run instead passes its target elevation and
                // zeros.
                CreateFixedCriterionLines(
                    tr,
                    db,
                    segments,
                    options,
                    GradingCriterion.Distance,
                    double.NaN,
                    result,
                    options.HorizontalDistance,
                    dz);
                CreateExactVertexLines(tr, db, sourceVerts, targetVerts, options, result);

                // Overlap resolution can record endpoint and corner clip data in result. That data
                // is applied to targetVerts, endpoint clips first and then corner clips, before
                // topology cleanup runs.
                ResolveOverlappingGradingFaces(tr, db, sourceVerts, closed, result);
                if (result.EndpointClipMap.Count > 0)
                    ApplyEndpointClipMap(targetVerts, result.EndpointClipMap);
                if (result.CornerClipPoints.Count > 0)
                    ApplyIndexedCornerClips(targetVerts, result.CornerClipPoints);
                // A copy taken before cleanup, so the code can tell afterwards whether cleanup
                // changed the path at all.
                List<Point3d> preCleanupTargetVerts = new List<Point3d>(targetVerts);
                int cleanupRemoved;
                targetVerts = CleanGeneratedTargetTopology(
                    targetVerts,
                    closed,
                    sourceVerts,
                    side,
                    result.Warnings,
                    out cleanupRemoved);
                bool cleanupChangedTarget = !PathsEquivalent(preCleanupTargetVerts, targetVerts);
                // If clipping or cleanup changed the vertices, the first target line is erased and
                // rebuilt from the final points. The id and point count in result are refreshed so
                // that the later steps and the caller see the final line.
                if (result.CornerClipPoints.Count > 0 ||
                    result.EndpointClipMap.Count > 0 ||
                    cleanupChangedTarget)
                {
                    EraseIfValid(tr, targetId);
                    targetId = CreateFeatureLineFromPoints(
                        tr,
                        db,
                        targetVerts,
                        closed,
                        source.LayerId,
                        source.StyleId,
                        options.GeneratedFeatureLineName);
                    CaptureGeneratedFeatureLineName(tr, targetId, options);
                    result.DaylightFeatureLineId = targetId;
                    result.DaylightPointCount = targetVerts.Count;
                }
                // These repair and prune steps run after the rebuild so that connectors and tie
                // lines end on the final target vertices rather than the first ones.
                if (options.CreateCornerFeatureLines && result.CornerFeatureLineIds.Count > 0)
                    RepairCornerFeatureLinesToFinalTarget(tr, db, result, targetVerts, closed);
                RepairSurfaceTieLinesToFinalTarget(tr, result, targetVerts, closed);
                PruneSurfaceEdgeLinesToFinalTarget(tr, result, targetVerts, closed);

                // The surface is built only if at least one of the two surface options is set. It
                // uses the final target id and vertices.
                if (options.CreateGradingSurface || options.CreateTotalGradingSurface)
                    CreateSurfaceBetweenPaths(tr, db, options, source, targetId, sourceVerts, targetVerts, closed, result);
                
                // The association is written inside the same transaction, so it is committed or
                // discarded together with the geometry.
                SaveAssociation(tr, source, options, result);

                tr.Commit();
            }

            // Numbers are formatted with up to three decimals, so 2.5 shows as "2.5" and 1.23456
            // as "1.235". The zero-slope note is added only when IsZeroSlopeDistance reports that
            // case.
            result.Message =
                "Mesafeye grading oluşturuldu. Mesafe: " + options.HorizontalDistance.ToString("0.###") +
                " m, eğim: " + options.SingleHorizontal.ToString("0.###") + ":" + options.SingleVertical.ToString("0.###") +
                ", hedef FeatureLine noktası: " + result.DaylightPointCount +
                ", 3B tarama: " + result.HatchLineCount +
                ", kesişim hattı: " + result.IntersectionLineIds.Count +
                (IsZeroSlopeDistance(options)
                    ? " (tam uzunluk, 1E1_GRADING_SIFIR_EGIM, beyaz)"
                    : "") +
                (result.GradingSurfaceId.IsNull ? "." : ", Surface: " + result.GradingSurfaceName + ".");
            return result;
        }

        private static KoseliGradingResult RunToElevation(Document doc, KoseliGradingOptions options)
        {
            // The slope has to be positive because OffsetElevationPoint divides by it.
            if (options.SingleSlope <= 0.0)
                throw new ArgumentException("Kota gradingi için eğim sıfırdan büyük olmalıdır.");
            if (!options.OpenSidePoint.HasValue)
                throw new InvalidOperationException("Kota gradingi için grading tarafı seçilmedi.");

            Database db = doc.Database;
            KoseliGradingResult result = new KoseliGradingResult();

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                FeatureLine source = tr.GetObject(options.SourceFeatureLineId, OpenMode.ForRead) as FeatureLine;
                if (source == null) throw new InvalidOperationException("Kaynak FeatureLine okunamadı.");

                bool startAtBegining, closed;
                List<Point3d> sourceSlopeVerts1;
                List<Point3d> effective = GetEffectiveSourceVertices(
                    source, options, out startAtBegining, out closed, out sourceSlopeVerts1);
                // Points are added where the source crosses the target elevation. Each such point
                // has a zero offset, so the grading face pinches to the source line exactly there.
                List<Point3d> vertices = InsertElevationCrossingVertices(effective, closed, options.TargetElevation);
                if (vertices.Count < 2)
                    throw new InvalidOperationException("Seçilen grading başlangıç/bitiş aralığı yeterli FeatureLine geometrisi içermiyor.");
                
                double side = DetermineSelectedSide(vertices, closed, options.OpenSidePoint.Value);
                List<GradeSegment> segments = BuildSegments(vertices, closed, side);
                // Every target point is placed at TargetElevation, at a plan distance that depends
                // on each source vertex's height difference from it.
                List<Point3d> targetVerts = BuildElevationTarget(vertices, segments, closed, options.TargetElevation, options.SingleSlope, result.Warnings);

                ObjectId targetId = CreateFeatureLineFromPoints(
                    tr,
                    db,
                    targetVerts,
                    closed,
                    source.LayerId,
                    source.StyleId,
                    options.GeneratedFeatureLineName);
                CaptureGeneratedFeatureLineName(tr, targetId, options);
                result.DaylightFeatureLineId = targetId;
                result.DaylightPointCount = targetVerts.Count;

                if (options.CreateCornerFeatureLines)
                    CreateCornerConnectors(tr, db, source, vertices, targetVerts, result);

                // The elevation criterion passes the target elevation and zero for the distance
                // and dz arguments.
                CreateFixedCriterionLines(
                    tr,
                    db,
                    segments,
                    options,
                    GradingCriterion.Elevation,
                    options.TargetElevation,
                    result,
                    0.0,
                    0.0);
                CreateExactVertexLines(tr, db, vertices, targetVerts, options, result);

                // From here on the steps match RunToDistance: clip, clean, rebuild the target if
                // it changed, repair, build the optional surface and save. The expanded vertex
                // list is used as the source path throughout.
                ResolveOverlappingGradingFaces(tr, db, vertices, closed, result);
                if (result.EndpointClipMap.Count > 0)
                    ApplyEndpointClipMap(targetVerts, result.EndpointClipMap);
                if (result.CornerClipPoints.Count > 0)
                    ApplyIndexedCornerClips(targetVerts, result.CornerClipPoints);
                List<Point3d> preCleanupTargetVerts = new List<Point3d>(targetVerts);
                int cleanupRemoved;
                targetVerts = CleanGeneratedTargetTopology(
                    targetVerts,
                    closed,
                    vertices,
                    side,
                    result.Warnings,
                    out cleanupRemoved);
                bool cleanupChangedTarget = !PathsEquivalent(preCleanupTargetVerts, targetVerts);
                if (result.CornerClipPoints.Count > 0 ||
                    result.EndpointClipMap.Count > 0 ||
                    cleanupChangedTarget)
                {
                    EraseIfValid(tr, targetId);
                    targetId = CreateFeatureLineFromPoints(
                        tr,
                        db,
                        targetVerts,
                        closed,
                        source.LayerId,
                        source.StyleId,
                        options.GeneratedFeatureLineName);
                    CaptureGeneratedFeatureLineName(tr, targetId, options);
                    result.DaylightFeatureLineId = targetId;
                    result.DaylightPointCount = targetVerts.Count;
                }
                if (options.CreateCornerFeatureLines && result.CornerFeatureLineIds.Count > 0)
                    RepairCornerFeatureLinesToFinalTarget(tr, db, result, targetVerts, closed);
                RepairSurfaceTieLinesToFinalTarget(tr, result, targetVerts, closed);
                PruneSurfaceEdgeLinesToFinalTarget(tr, result, targetVerts, closed);

                if (options.CreateGradingSurface || options.CreateTotalGradingSurface)
                    CreateSurfaceBetweenPaths(tr, db, options, source, targetId, vertices, targetVerts, closed, result);
                
                SaveAssociation(tr, source, options, result);

                tr.Commit();
            }

            result.Message =
                "Kota grading oluşturuldu. Hedef kot: " + options.TargetElevation.ToString("0.###") +
                ", eğim: " + options.SingleHorizontal.ToString("0.###") + ":" + options.SingleVertical.ToString("0.###") +
                ", hedef FeatureLine noktası: " + result.DaylightPointCount +
                ", 3B tarama: " + result.HatchLineCount +
                ", kesişim hattı: " + result.IntersectionLineIds.Count +
                (result.GradingSurfaceId.IsNull ? "." : ", Surface: " + result.GradingSurfaceName + ".");
            return result;
        }

        private static KoseliGradingResult RunBetweenFeatureLines(Document doc, KoseliGradingOptions options)
        {
            // The second line must be set, valid and different from the source. Grading a line
            // against itself is rejected.
            if (options.TargetFeatureLineId.IsNull || !options.TargetFeatureLineId.IsValid)
                throw new InvalidOperationException("İkinci FeatureLine seçilmedi.");
            if (options.TargetFeatureLineId == options.SourceFeatureLineId)
                throw new InvalidOperationException("Kaynak ve hedef FeatureLine aynı olamaz.");

            Database db = doc.Database;
            KoseliGradingResult result = new KoseliGradingResult();

            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                FeatureLine source = tr.GetObject(options.SourceFeatureLineId, OpenMode.ForRead) as FeatureLine;
                FeatureLine target = tr.GetObject(options.TargetFeatureLineId, OpenMode.ForRead) as FeatureLine;
                if (source == null || target == null) throw new InvalidOperationException("FeatureLine'lardan biri okunamadı.");

                // PI points are used only for the closure check and the straight-segment check.
                // The geometry that is actually graded comes from AllPoints below.
                Point3dCollection sPts = source.GetPoints(FeatureLinePointType.PIPoint);
                Point3dCollection tPts = target.GetPoints(FeatureLinePointType.PIPoint);
                bool sourceClosed = DetectClosed(source, sPts);
                bool targetClosed = DetectClosed(target, tPts);
                // One closed flag drives both paths, so an open line cannot be paired with a
                // closed one.
                if (sourceClosed != targetClosed)
                    throw new InvalidOperationException(
                        "FeatureLine Arası kriterinde iki hat da açık veya iki hat da kapalı olmalıdır.");
                EnsureStraightSegmentsOnly(source, sPts, sourceClosed);
                EnsureStraightSegmentsOnly(target, tPts, targetClosed);

                List<Point3d> sourceFull = NormalizeVertices(source.GetPoints(FeatureLinePointType.AllPoints), sourceClosed);
                List<Point3d> targetFull = NormalizeVertices(target.GetPoints(FeatureLinePointType.AllPoints), targetClosed);
                bool closed = sourceClosed;
                List<Point3d> sourcePath = new List<Point3d>(sourceFull);
                List<Point3d> targetPath = new List<Point3d>(targetFull);
                // With a source range, the source is cut by 2D station. The total length is
                // written back into options, and the target is cut at the same relative stations.
                if (options.UseSourceRange)
                {
                    double sourceLength = PathLength2D(sourceFull, sourceClosed);
                    double targetLength = PathLength2D(targetFull, targetClosed);
                    if (sourceLength <= 1e-9 || targetLength <= 1e-9)
                        throw new InvalidOperationException("FeatureLine Arası grading için hat uzunlukları hesaplanamadı.");
                    options.SourceRangeTotal2D = sourceLength;
                    sourcePath = ExtractPathRange(
                        sourceFull,
                        sourceClosed,
                        options.SourceRangeStart2D,
                        options.SourceRangeEnd2D);

                    // Map the source range onto the target by relative
                    // station (start to end) along the whole line length.
                    double startRatio = options.SourceRangeStart2D / sourceLength;
                    // For example, a source length of 200 with a range from 50 to 150 gives ratios
                    // of 0.25 and 0.75. On a target of length 80 that maps to stations 20 to 60.
                    double endRatio = options.SourceRangeEnd2D / sourceLength;
                    if (sourceClosed)
                    {
                        // On a closed line the ratios wrap into [0, 1): 1.25 becomes 0.25 and -0.1
                        // becomes 0.9. On an open line they are clamped to [0, 1].
                        startRatio -= Math.Floor(startRatio);
                        endRatio -= Math.Floor(endRatio);
                    }
                    else
                    {
                        startRatio = Math.Max(0.0, Math.Min(1.0, startRatio));
                        endRatio = Math.Max(0.0, Math.Min(1.0, endRatio));
                    }
                    targetPath = ExtractPathRange(
                        targetFull,
                        targetClosed,
                        startRatio * targetLength,
                        endRatio * targetLength);
                    // A cut range is treated as an open path from here on, even when both lines
                    // are closed.
                    closed = false;
                }
                if (sourcePath.Count < 2 || targetPath.Count < 2)
                    throw new InvalidOperationException("Seçilen grading başlangıç/bitiş aralığında yeterli FeatureLine geometrisi yok.");
                // The target path goes through AlignTargetPath with the source path before
                // anything pairs sourcePath[0] with targetPath[0] or pairs the last points.
                targetPath = AlignTargetPath(sourcePath, targetPath, closed);

                // Connect the ends of an open path with corner feature lines.
                if (!closed && options.CreateCornerFeatureLines)
                {
                    // The two end connectors are unnamed two-point FeatureLines on the source
                    // layer and style. They are recorded as corner lines in the same way as
                    // CreateCornerConnectors records its lines.
                    List<Point3d> startConnector = new List<Point3d>();
                    startConnector.Add(sourcePath[0]);
                    startConnector.Add(targetPath[0]);
                    ObjectId startId = CreateFeatureLineFromPoints(
                        tr,
                        db,
                        startConnector,
                        false,
                        source.LayerId,
                        source.StyleId,
                        null);
                    result.CornerFeatureLineIds.Add(startId);
                    result.CornerFeatureLineCount++;

                    List<Point3d> endConnector = new List<Point3d>();
                    endConnector.Add(sourcePath[sourcePath.Count - 1]);
                    endConnector.Add(targetPath[targetPath.Count - 1]);
                    ObjectId endId = CreateFeatureLineFromPoints(
                        tr,
                        db,
                        endConnector,
                        false,
                        source.LayerId,
                        source.StyleId,
                        null);
                    result.CornerFeatureLineIds.Add(endId);
                    result.CornerFeatureLineCount++;
                }

                CreateBetweenFeatureLineLines(
                    tr,
                    db,
                    sourcePath,
                    targetPath,
                    closed,
                    options,
                    result);
                ResolveOverlappingGradingFaces(tr, db, sourcePath, closed, result);
                // Unlike the distance and elevation runs, this run builds the surface without
                // checking the surface options.
                CreateSurfaceBetweenPaths(tr, db, options, source, options.TargetFeatureLineId, sourcePath, targetPath, closed, result);

                SaveAssociation(tr, source, options, result);

                tr.Commit();
            }

            result.Message =
                "İki FeatureLine arası dolduruldu. 3B bağlayıcı/tarama: " + result.HatchLineCount +
                ", kesişim hattı: " + result.IntersectionLineIds.Count +
                (result.GradingSurfaceId.IsNull ? "." : ", Surface: " + result.GradingSurfaceName + ".");
            return result;
        }


        /// <summary>
        /// The segment nearest to the picked point in plan is found by clamped projection, and the
        /// sign of the 2D cross product on that segment gives the side. For segment (0,0)-(10,0),
        /// the point (5,3) gives 10*3 - 0*5 = 30, so the result is +1, and (5,-3) gives -1.
        /// Zero-length segments are skipped. On a tie the first nearest segment wins because the
        /// comparison is strict.
        /// </summary>
        private static double DetermineSelectedSide(List<Point3d> vertices, bool closed, Point3d sidePoint)
        {
            double best = double.MaxValue;
            double sideValue = 0.0;
            // A closed path includes the closing segment from the last vertex back to the first.
            int count = closed ? vertices.Count : vertices.Count - 1;

            for (int i = 0; i < count; i++)
            {
                Point3d a = vertices[i];
                Point3d b = vertices[(i + 1) % vertices.Count];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                if (len2 < 1e-12) continue;

                double t = ((sidePoint.X - a.X) * dx + (sidePoint.Y - a.Y) * dy) / len2;
                if (t < 0.0) t = 0.0;
                if (t > 1.0) t = 1.0;
                double qx = a.X + t * dx;
                double qy = a.Y + t * dy;
                double ex = sidePoint.X - qx;
                double ey = sidePoint.Y - qy;
                double d2 = ex * ex + ey * ey;
                if (d2 < best)
                {
                    best = d2;
                    // The cross product is taken against the segment's full line, not the clamped
                    // foot point. A pick beyond a segment's end still gets a side from that
                    // segment's direction.
                    sideValue = dx * (sidePoint.Y - a.Y) - dy * (sidePoint.X - a.X);
                }
            }

            // A point on the nearest segment's line, or a path where every segment has zero
            // length, leaves sideValue at zero and is rejected.
            if (Math.Abs(sideValue) < 1e-10)
                throw new InvalidOperationException("Grading tarafı için FeatureLine'ın belirgin biçimde sağında veya solunda bir nokta seçin.");
            return sideValue > 0.0 ? 1.0 : -1.0;
        }

        /// <summary>
        /// Open ends are offset along the normal of their single segment. Every other vertex
        /// becomes the plan intersection of the two offset lines of its neighbouring segments,
        /// which forms a miter. For example, if segment (0,0)-(10,0) has normal (0,1) and segment
        /// (10,0)-(10,10) has normal (-1,0), a distance of 2 gives lines y=2 and x=8 and a corner
        /// at (8,2).
        /// </summary>
        private static List<Point3d> BuildDistanceTarget(List<Point3d> vertices, List<GradeSegment> segments, bool closed, double distance, double dz, List<string> warnings)
        {
            List<Point3d> target = new List<Point3d>();

            for (int i = 0; i < vertices.Count; i++)
            {
                if (!closed && i == 0)
                {
                    target.Add(OffsetDistancePoint(segments[0].Start, segments[0], distance, dz));
                    continue;
                }
                if (!closed && i == vertices.Count - 1)
                {
                    GradeSegment prevLast = segments[segments.Count - 1];
                    target.Add(OffsetDistancePoint(prevLast.End, prevLast, distance, dz));
                    continue;
                }

                // The previous segment index wraps, so on a closed path vertex 0 joins the last
                // segment to the first.
                int prevIndex = (i - 1 + segments.Count) % segments.Count;
                int nextIndex = i % segments.Count;
                GradeSegment a = segments[prevIndex];
                GradeSegment b = segments[nextIndex];

                Point3d a0 = OffsetDistancePoint(a.Start, a, distance, dz);
                Point3d a1 = OffsetDistancePoint(a.End, a, distance, dz);
                Point3d b0 = OffsetDistancePoint(b.Start, b, distance, dz);
                Point3d b1 = OffsetDistancePoint(b.End, b, distance, dz);

                Point3d inter; double ta; double tb;
                if (TryLineIntersection2D(a0, a1, b0, b1, out inter, out ta, out tb))
                {
                    // Each Z is read from its offset line at the intersection parameter. A
                    // parameter outside 0 to 1 extrapolates the Z. When the two values differ by
                    // more than 0.02 a warning is recorded, and their average is used either way.
                    double za = a0.Z + (a1.Z - a0.Z) * ta;
                    double zb = b0.Z + (b1.Z - b0.Z) * tb;
                    if (Math.Abs(za - zb) > 0.02 && warnings != null)
                        warnings.Add("Mesafe kriterinde bir köşede iki şev düzleminin hedef kot farkı " + Math.Abs(za - zb).ToString("0.###") + " m; keskin plan köşesinde ortalama kot kullanıldı.");
                    target.Add(new Point3d(inter.X, inter.Y, 0.5 * (za + zb)));
                }
                else
                {
                    // Nearly parallel neighbouring segments give no usable intersection. The
                    // vertex is then offset along each segment's normal and the midpoint of the
                    // two results is used.
                    Point3d p1 = OffsetDistancePoint(vertices[i], a, distance, dz);
                    Point3d p2 = OffsetDistancePoint(vertices[i], b, distance, dz);
                    target.Add(MidPoint(p1, p2));
                }
            }

            return target;
        }

        private static Point3d OffsetDistancePoint(Point3d source, GradeSegment seg, double distance, double dz)
        {
            // Moves the point in plan by the segment normal scaled by the distance, and in height
            // by dz.
            return new Point3d(source.X + seg.Nx * distance, source.Y + seg.Ny * distance, source.Z + dz);
        }

        /// <summary>
        /// Walks every segment and keeps each start point unless it lies within 1e-7 of the last
        /// kept point. It inserts a point only where the two ends lie strictly on opposite sides of
        /// targetZ. For example, Z values of 10 and 14 with a target of 12 give t = 0.5, and the
        /// midpoint is inserted at exactly Z 12. An end lying exactly at the target elevation adds
        /// no extra point.
        /// </summary>
        private static List<Point3d> InsertElevationCrossingVertices(List<Point3d> vertices, bool closed, double targetZ)
        {
            List<Point3d> result = new List<Point3d>();
            int count = closed ? vertices.Count : vertices.Count - 1;

            for (int i = 0; i < count; i++)
            {
                Point3d p = vertices[i];
                Point3d q = vertices[(i + 1) % vertices.Count];
                if (result.Count == 0 || result[result.Count - 1].DistanceTo(p) > 1e-7)
                    result.Add(p);

                double dp = p.Z - targetZ;
                double dq = q.Z - targetZ;
                if (dp * dq < -1e-12)
                {
                    double t = (targetZ - p.Z) / (q.Z - p.Z);
                    Point3d ip = Interpolate(p, q, t);
                    result.Add(new Point3d(ip.X, ip.Y, targetZ));
                }

                // An open path's final vertex is not the start of any segment, so it is appended
                // after the last segment. A closed path gets no repeated first vertex.
                if (!closed && i == count - 1)
                    result.Add(q);
            }

            return result;
        }

        /// <summary>
        /// Uses the same end and miter structure as BuildDistanceTarget. Here each offset line runs
        /// between points whose plan offset depends on the height difference at each end, so it
        /// need not be parallel to its segment. Every resulting point is at targetZ.
        /// </summary>
        private static List<Point3d> BuildElevationTarget(List<Point3d> vertices, List<GradeSegment> segments, bool closed, double targetZ, double slope, List<string> warnings)
        {
            List<Point3d> target = new List<Point3d>();
            for (int i = 0; i < vertices.Count; i++)
            {
                if (!closed && i == 0)
                {
                    target.Add(OffsetElevationPoint(segments[0].Start, segments[0], targetZ, slope));
                    continue;
                }
                if (!closed && i == vertices.Count - 1)
                {
                    GradeSegment prevLast = segments[segments.Count - 1];
                    target.Add(OffsetElevationPoint(prevLast.End, prevLast, targetZ, slope));
                    continue;
                }

                int prevIndex = (i - 1 + segments.Count) % segments.Count;
                int nextIndex = i % segments.Count;
                GradeSegment a = segments[prevIndex];
                GradeSegment b = segments[nextIndex];
                Point3d a0 = OffsetElevationPoint(a.Start, a, targetZ, slope);
                Point3d a1 = OffsetElevationPoint(a.End, a, targetZ, slope);
                Point3d b0 = OffsetElevationPoint(b.Start, b, targetZ, slope);
                Point3d b1 = OffsetElevationPoint(b.End, b, targetZ, slope);

                Point3d inter; double ta; double tb;
                if (TryLineIntersection2D(a0, a1, b0, b1, out inter, out ta, out tb))
                    target.Add(new Point3d(inter.X, inter.Y, targetZ));
                else
                    target.Add(MidPoint(a1, b0));
            }
            return target;
        }

        private static Point3d OffsetElevationPoint(Point3d source, GradeSegment seg, double targetZ, double slope)
        {
            // The offset is the absolute height difference divided by the slope, so cut and fill
            // both move toward the chosen side. For example, Z 10 to 12 at a slope of 0.5 gives 4.
            // A vertex already at the target elevation does not move in plan.
            double horizontal = Math.Abs(targetZ - source.Z) / slope;
            return new Point3d(source.X + seg.Nx * horizontal, source.Y + seg.Ny * horizontal, targetZ);
        }

        /// <summary>
        /// Intersects the two infinite lines in plan. ta and tb are the parameters along a1-a2 and
        /// b1-b2 (0 at the first point, 1 at the second) and may fall outside that range. For a
        /// (0,2)-(10,2) and b (8,0)-(8,10), the denominator is 100, ta = 0.8 and tb = 0.2, which
        /// gives (8,2). The result has Z 0 and the callers set the height.
        /// </summary>
        private static bool TryLineIntersection2D(Point3d a1, Point3d a2, Point3d b1, Point3d b2, out Point3d intersection, out double ta, out double tb)
        {
            intersection = Point3d.Origin;
            ta = tb = 0.0;
            double dx1 = a2.X - a1.X;
            double dy1 = a2.Y - a1.Y;
            double dx2 = b2.X - b1.X;
            double dy2 = b2.Y - b1.Y;
            double denom = dx1 * dy2 - dy1 * dx2;
            // Near-parallel lines, and a zero-length input line, make the cross product of the
            // directions about zero, so no intersection is reported.
            if (Math.Abs(denom) < 1e-12) return false;

            double rx = b1.X - a1.X;
            double ry = b1.Y - a1.Y;
            ta = (rx * dy2 - ry * dx2) / denom;
            tb = (rx * dy1 - ry * dx1) / denom;
            intersection = new Point3d(a1.X + ta * dx1, a1.Y + ta * dy1, 0.0);
            return true;
        }

        /// <summary>
        /// Pairs source and target points by index, up to the shorter list, and draws an unnamed
        /// two-point FeatureLine on the source layer and style for each pair. The ids are added to
        /// result so the corner repair step can find them later.
        /// </summary>
        private static void CreateCornerConnectors(Transaction tr, Database db, FeatureLine source, List<Point3d> sourcePoints, List<Point3d> targetPoints, KoseliGradingResult result)
        {
            int count = Math.Min(sourcePoints.Count, targetPoints.Count);
            for (int i = 0; i < count; i++)
            {
                // Pairs less than 0.0001 apart in plan are skipped, such as an elevation vertex
                // that already sits at the target height.
                if (HorizontalDistance(sourcePoints[i], targetPoints[i]) < 0.0001) continue;
                List<Point3d> line = new List<Point3d>();
                line.Add(sourcePoints[i]);
                line.Add(targetPoints[i]);
                ObjectId id = CreateFeatureLineFromPoints(
                    tr,
                    db,
                    line,
                    false,
                    source.LayerId,
                    source.StyleId,
                    null);
                result.CornerFeatureLineIds.Add(id);
                result.CornerFeatureLineCount++;
            }
        }

    }
}
