/*
 * Builds plan outlines inside a manhole type's block definition and builds profile silhouettes
 * from custom solid templates, all within a transaction supplied by the caller.
 * RefreshTypePlanVisuals erases whatever the block holds on three dedicated layers, then appends
 * the body and cover boundaries and a convex-hull outline for each template solid. Template solids
 * are read through BRep into two point sets: vertices plus sampled edges for plan hulls, and
 * horizontal outer-loop samples plus extreme-Z vertices for profile levels. If BRep reading yields
 * too few points, the solid's extents corners are used instead. TryBuildProfileSilhouettes scales
 * and rotates the section points by the block reference, groups them into Z levels, and turns each
 * level's hull into left and right offsets through ProfileManholeAssemblyProjection. It then
 * stitches those offsets into one closed outline per solid.
 */
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.SubStructureModulu.Experimental
{
    internal static class ExperimentalManholeSolidVisualProjectionService
    {
        /// <summary>
        /// These layer names also mark generated content: RemovePreviousVisuals erases every entity
        /// in the type block on any of them (case-insensitive), so anything else placed on these
        /// layers inside the block is lost on refresh.
        /// </summary>
        internal const string LayerPlanBody = "1E1_BACA_PLAN_BODY";
        internal const string LayerPlanCover = "1E1_BACA_PLAN_COVER";
        internal const string LayerPlanCustomLower = "1E1_BACA_PLAN_CUSTOM_LOWER";

        /// <summary>
        /// Curved edges are split into 36 equal parameter intervals, giving 37 samples; straight
        /// lines use one interval, so only their two endpoints are sampled.
        /// </summary>
        private const int CurvedEdgeSampleCount = 36;
        /// <summary>
        /// Shared threshold for dropping repeated profile points and for treating a hull turn as
        /// non-left (collinear or clockwise).
        /// </summary>
        private const double Tol = 1.0e-8;

        /// <summary>
        /// Needs a transaction that allows writes, because it may create layers and always rewrites
        /// the block's generated entities. Erasing before appending makes repeated calls replace
        /// the outlines instead of stacking duplicates.
        /// </summary>
        internal static void RefreshTypePlanVisuals(
            Database db,
            Transaction tr,
            ExperimentalManholeAssemblyType type)
        {
            if (db == null || tr == null || type == null || string.IsNullOrWhiteSpace(type.BlockName))
                return;

            // Layers are created before the block lookup, so they exist even when the block is
            // missing and the method returns early.
            EnsureLayer(db, tr, LayerPlanBody);
            EnsureLayer(db, tr, LayerPlanCover);
            EnsureLayer(db, tr, LayerPlanCustomLower);

            var bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (bt == null || !bt.Has(type.BlockName))
                return;

            var btr = tr.GetObject(bt[type.BlockName], OpenMode.ForWrite) as BlockTableRecord;
            if (btr == null)
                return;

            RemovePreviousVisuals(tr, btr);

            // When the body reuses the lower boundary, no separate body outline is drawn; the
            // lower boundary itself is drawn here only through the cover case below.
            if (!type.BodySameAsLower)
                AppendBoundary(btr, tr, type.BodyBoundary, LayerPlanBody);

            if (type.CoverEnabled)
            {
                // Cover boundary choice, e.g. CoverSameAsBody=true and BodySameAsLower=true gives
                // LowerBoundary; CoverSameAsBody=true and BodySameAsLower=false gives
                // BodyBoundary; otherwise CoverBoundary is used.
                var coverBoundary = type.CoverSameAsBody
                    ? (type.BodySameAsLower ? type.LowerBoundary : type.BodyBoundary)
                    : type.CoverBoundary;
                AppendBoundary(btr, tr, coverBoundary, LayerPlanCover);
            }

            // Lower template hulls go on their own layer, which SetVisibility never switches.
            if (type.LowerSolidMode == ExperimentalSolidRepresentationMode.CustomSolidTemplate &&
                !string.IsNullOrWhiteSpace(type.LowerSolidTemplateKey))
            {
                AppendTemplatePlanSilhouettes(db, tr, btr, type.LowerSolidTemplateKey, LayerPlanCustomLower);
            }

            if (type.CoverEnabled &&
                type.CoverSolidMode == ExperimentalSolidRepresentationMode.CustomSolidTemplate &&
                !string.IsNullOrWhiteSpace(type.CoverSolidTemplateKey))
            {
                // Cover template hulls share the cover layer, so they hide and show together with
                // the cover boundary.
                AppendTemplatePlanSilhouettes(db, tr, btr, type.CoverSolidTemplateKey, LayerPlanCover);
            }
        }

        /// <summary>
        /// Layers are database-wide, so this affects the outlines of every manhole type at once. A
        /// missing layer is skipped rather than created, and the custom-lower layer is left as it
        /// is.
        /// </summary>
        internal static void SetVisibility(
            Database db,
            Transaction tr,
            bool showBody,
            bool showCover)
        {
            SetLayerOff(db, tr, LayerPlanBody, !showBody);
            SetLayerOff(db, tr, LayerPlanCover, !showCover);
        }

        /// <summary>
        /// On success, outlines holds one closed profile per template solid that yielded one. It
        /// returns false with a message when inputs are missing, the template cannot be read, the
        /// XY scale is zero or unequal, or no solid produced an outline. outlines is never null,
        /// even on failure.
        /// </summary>
        internal static bool TryBuildProfileSilhouettes(
            Database db,
            Transaction tr,
            BlockReference manhole,
            string templateKey,
            double baseZ,
            Vector2d leftAxis,
            Vector2d rightAxis,
            out List<List<ExperimentalProfileVisualPoint>> outlines,
            out string message)
        {
            outlines = new List<List<ExperimentalProfileVisualPoint>>();
            message = string.Empty;

            if (db == null || tr == null || manhole == null || string.IsNullOrWhiteSpace(templateKey))
            {
                message = "Custom profil silüeti için veri eksik.";
                return false;
            }

            List<SolidPointCloud> clouds;
            if (!TryReadTemplatePointClouds(db, tr, templateKey, out clouds, out message))
                return false;

            // Only the X and Y scale are read. Template heights pass through unscaled and are only
            // shifted by baseZ. Abs drops a mirroring sign.
            double planScaleX = Math.Abs(manhole.ScaleFactors.X);
            double planScaleY = Math.Abs(manhole.ScaleFactors.Y);
            if (planScaleX <= 1.0e-12 || planScaleY <= 1.0e-12)
            {
                message = "Baca XY ölçeği geçersiz.";
                return false;
            }

            double planScaleMax = Math.Max(planScaleX, planScaleY);
            // The relative check allows tiny differences, e.g. scales 2.0 and 2.000001 differ by
            // 1e-6 against a limit of 2e-6 and pass, while 2.0 and 2.01 are rejected.
            if (Math.Abs(planScaleX - planScaleY) > 1.0e-6 * planScaleMax)
            {
                message = "Custom profil silüeti non-uniform XY scale desteklemiyor.";
                return false;
            }

            double planScale = (planScaleX + planScaleY) * 0.5;
            // An axis shorter than 1e-12 falls back to +X instead of failing.
            var leftUnit = Normalize(leftAxis);
            var rightUnit = Normalize(rightAxis);
            // Only the rotation is applied, not the insertion point, so section points stay
            // relative to the manhole centre, which is the (0,0) ray origin used for every level.
            double cos = Math.Cos(manhole.Rotation);
            double sin = Math.Sin(manhole.Rotation);

            foreach (var cloud in clouds)
            {
                var outline = BuildRaySectionOutline(
                    cloud.SectionPoints,
                    planScale,
                    cos,
                    sin,
                    baseZ,
                    leftUnit,
                    rightUnit);
                if (outline != null && outline.Count >= 3)
                    outlines.Add(outline);
            }

            if (outlines.Count == 0)
            {
                message = "Custom solid profil silüetine çevrilemedi.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns one solid's section points into a closed (offset, Z) polygon. It returns null when
        /// fewer than two levels produce a span or fewer than three distinct profile points remain.
        /// </summary>
        private static List<ExperimentalProfileVisualPoint> BuildRaySectionOutline(
            List<Point3d> sectionPoints,
            double planScale,
            double cos,
            double sin,
            double baseZ,
            Vector2d leftAxis,
            Vector2d rightAxis)
        {
            if (sectionPoints == null || sectionPoints.Count < 3)
                return null;

            var transformed = new List<Point3d>(sectionPoints.Count);
            foreach (var p in sectionPoints)
            {
                // Scale, then rotate about the template origin, e.g. point (1,0) with scale 2 and
                // rotation 90° becomes (0,2).
                double x = p.X * planScale;
                double y = p.Y * planScale;
                double wx = (x * cos) - (y * sin);
                double wy = (x * sin) + (y * cos);
                transformed.Add(new Point3d(wx, wy, p.Z));
            }

            // Each group is one horizontal level of the solid, such as a top or bottom cap.
            var groups = GroupByZ(transformed);
            var sections = new List<ProfileSectionSpan>();
            foreach (var group in groups)
            {
                if (group == null || group.Count == 0)
                    continue;

                // The level's hull polygon, the origin and both unit axes are handed to
                // ComputeAsymmetricRaySpan, and only its left and right offsets are kept. A level
                // for which it returns false is dropped.
                var hull = ConvexHull(group.Select(p => new Point2d(p.X, p.Y)));
                ProfileManholeAssemblyProjection.Span span;
                bool computed = false;

                if (hull.Count >= 3)
                {
                    var points = new List<ProfileManholeAssemblyProjection.PointXY>(hull.Count);
                    foreach (var p in hull)
                    {
                        points.Add(new ProfileManholeAssemblyProjection.PointXY(p.X, p.Y));
                    }

                    computed = ProfileManholeAssemblyProjection.ComputeAsymmetricRaySpan(
                        points,
                        new ProfileManholeAssemblyProjection.PointXY(0.0, 0.0),
                        new ProfileManholeAssemblyProjection.AxisXY(leftAxis.X, leftAxis.Y),
                        new ProfileManholeAssemblyProjection.AxisXY(rightAxis.X, rightAxis.Y),
                        out span);
                }
                else
                {
                    span = new ProfileManholeAssemblyProjection.Span();
                }

                // A level that collapses to a single point on the axis, such as a pointed top,
                // gets zero offsets so the outline closes at the axis. Other degenerate levels,
                // such as two points or one point off-axis, are dropped.
                if (!computed && hull.Count == 1 && hull[0].GetDistanceTo(Point2d.Origin) <= 1.0e-7)
                {
                    span.LeftOffset = 0.0;
                    span.RightOffset = 0.0;
                    computed = true;
                }

                if (!computed)
                    continue;

                // The level height is the mean of its points' Z, shifted by baseZ into profile
                // elevation.
                double sectionZ = group.Average(p => p.Z);
                sections.Add(new ProfileSectionSpan
                {
                    Z = baseZ + sectionZ,
                    LeftOffset = span.LeftOffset,
                    RightOffset = span.RightOffset
                });
            }

            // At least two levels are needed to enclose any area.
            if (sections.Count < 2)
                return null;

            // Ascending Z is required for the walk below; ThenBy only fixes the order of levels at
            // equal Z.
            sections = sections
                .OrderBy(x => x.Z)
                .ThenBy(x => x.LeftOffset)
                .ToList();

            // The outline runs up the left offsets and back down the right ones. For example,
            // levels z=0 (L=-1, R=1) and z=2 (L=-0.5, R=0.5) give (-1,0), (-0.5,2), (0.5,2),
            // (1,0).
            var silhouette = new List<ExperimentalProfileVisualPoint>();
            foreach (var section in sections)
            {
                AddProfilePoint(silhouette, section.LeftOffset, section.Z);
            }

            for (int i = sections.Count - 1; i >= 0; i--)
            {
                AddProfilePoint(
                    silhouette,
                    sections[i].RightOffset,
                    sections[i].Z);
            }

            return silhouette.Count >= 3 ? silhouette : null;
        }

        /// <summary>
        /// Sorts by Z and sweeps once, starting a new group when a point is farther than epsilon
        /// from the running mean of the current group. Epsilon scales with the Z range, e.g. a
        /// range of 10 gives 1e-6 and a range of 3000 gives 3e-4.
        /// </summary>
        private static List<List<Point3d>> GroupByZ(List<Point3d> source)
        {
            var groups = new List<List<Point3d>>();
            if (source == null || source.Count == 0)
                return groups;

            var ordered = source.OrderBy(p => p.Z).ToList();
            double minZ = ordered[0].Z;
            double maxZ = ordered[ordered.Count - 1].Z;
            double epsilon = Math.Max(1.0e-7, Math.Abs(maxZ - minZ) * 1.0e-7);

            foreach (var point in ordered)
            {
                if (groups.Count == 0)
                {
                    groups.Add(new List<Point3d> { point });
                    continue;
                }

                var group = groups[groups.Count - 1];
                double groupZ = group.Average(p => p.Z);
                if (Math.Abs(point.Z - groupZ) <= epsilon)
                    group.Add(point);
                else
                    groups.Add(new List<Point3d> { point });
            }

            return groups;
        }

        /// <summary>
        /// Only the last stored point is compared, so only consecutive repeats are skipped. For
        /// example, at a zero-width top level the right-side point equals the last left-side point
        /// and is not added twice.
        /// </summary>
        private static void AddProfilePoint(
            List<ExperimentalProfileVisualPoint> target,
            double offset,
            double z)
        {
            if (target == null)
                return;

            if (target.Count > 0)
            {
                var last = target[target.Count - 1];
                if (Math.Abs(last.Offset - offset) <= Tol && Math.Abs(last.Z - z) <= Tol)
                    return;
            }

            target.Add(new ExperimentalProfileVisualPoint
            {
                Offset = offset,
                Z = z
            });
        }

        /// <summary>
        /// Read failures are silent here, leaving the block without these hulls. Each solid gets
        /// its own hull in template coordinates at elevation zero; the solids are not merged.
        /// </summary>
        private static void AppendTemplatePlanSilhouettes(
            Database db,
            Transaction tr,
            BlockTableRecord targetBtr,
            string templateKey,
            string layerName)
        {
            List<SolidPointCloud> clouds;
            string message;
            if (!TryReadTemplatePointClouds(db, tr, templateKey, out clouds, out message))
                return;

            foreach (var cloud in clouds)
            {
                var pts = cloud.Points
                    .Select(p => new Point2d(p.X, p.Y))
                    .ToList();
                var hull = ConvexHull(pts);
                if (hull.Count < 3)
                    continue;

                var pl = new Polyline();
                for (int i = 0; i < hull.Count; i++)
                    pl.AddVertexAt(i, hull[i], 0.0, 0.0, 0.0);
                pl.Closed = true;
                pl.Layer = layerName;
                targetBtr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
            }
        }

        /// <summary>
        /// Only Solid3d entities in the template block are read; other entity types are ignored. A
        /// solid contributes only if its plan point set, after fallbacks, has at least three
        /// points.
        /// </summary>
        private static bool TryReadTemplatePointClouds(
            Database db,
            Transaction tr,
            string templateKey,
            out List<SolidPointCloud> clouds,
            out string message)
        {
            clouds = new List<SolidPointCloud>();
            message = string.Empty;

            ObjectId templateBtrId;
            if (!ExperimentalManholeSolidTemplateRepository.TryGetTemplateBtr(db, tr, templateKey, out templateBtrId))
            {
                message = "Custom solid template bulunamadı.";
                return false;
            }

            var btr = tr.GetObject(templateBtrId, OpenMode.ForRead) as BlockTableRecord;
            if (btr == null)
            {
                message = "Custom solid template BlockTableRecord açılamadı.";
                return false;
            }

            foreach (ObjectId id in btr)
            {
                var solid = tr.GetObject(id, OpenMode.ForRead) as Solid3d;
                if (solid == null)
                    continue;

                var cloud = ReadSolidPointCloud(solid);
                if (cloud.Points.Count >= 3)
                    clouds.Add(cloud);
            }

            if (clouds.Count == 0)
            {
                message = "Custom solid template için projeksiyon noktası üretilemedi.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Points feeds the plan hulls and SectionPoints feeds the profile levels. The local
        /// vertices list holds only BRep vertices so the extreme-Z pass is not skewed by edge
        /// samples.
        /// </summary>
        private static SolidPointCloud ReadSolidPointCloud(Solid3d solid)
        {
            var cloud = new SolidPointCloud();
            if (solid == null)
                return cloud;

            var vertices = new List<Point3d>();

            try
            {
                using (var brep = new Brep(solid))
                {
                    foreach (var v in brep.Vertices)
                    {
                        AddUnique(cloud.Points, v.Point);
                        AddUnique(vertices, v.Point);
                    }

                    foreach (var edge in brep.Edges)
                    {
                        foreach (var p in SampleEdgePoints(edge))
                            AddUnique(cloud.Points, p);
                    }

                    CollectHorizontalExteriorFaceSections(brep, cloud.SectionPoints);
                }

                // Runs only when the BRep was read without throwing; otherwise the extents
                // fallback below supplies both sets.
                AddExtremeZVerticesToSections(cloud.SectionPoints, vertices);
            }
            catch
            {
                // BRep erişilemezse extents fallback devreye girer.
            }

            // Each fallback adds the extents box corners, up to eight. For sections this yields a
            // bottom and a top rectangle, so the profile becomes a plain box.
            if (cloud.Points.Count < 3)
                AddExtentsCorners(cloud.Points, solid);
            if (cloud.SectionPoints.Count < 3)
                AddExtentsCorners(cloud.SectionPoints, solid);

            return cloud;
        }

        /// <summary>
        /// Keeps non-interior loops whose sampled points all share one Z, within tolerance. These
        /// are horizontal outlines such as cap faces, while loops that climb in Z are left out.
        /// </summary>
        private static void CollectHorizontalExteriorFaceSections(
            Brep brep,
            List<Point3d> sectionPoints)
        {
            if (brep == null || sectionPoints == null)
                return;

            foreach (var face in brep.Faces)
            {
                try
                {
                    foreach (var loop in face.Loops)
                    {
                        LoopType loopType;
                        // A loop whose type cannot be read is skipped rather than treated as an
                        // outer loop.
                        try
                        {
                            loopType = loop.LoopType;
                        }
                        catch
                        {
                            continue;
                        }

                        // Inner loops are holes; they must not contribute
                        // to the outer profile.
                        if (loopType == LoopType.LoopInterior)
                            continue;

                        var samples = new List<Point3d>();
                        // If sampling any edge throws, the whole loop is skipped, so a partial
                        // outline never enters the sections.
                        try
                        {
                            foreach (var edge in loop.Edges)
                            {
                                foreach (var point in SampleEdgePoints(edge))
                                    AddUnique(samples, point);
                            }
                        }
                        catch
                        {
                            continue;
                        }

                        if (!IsHorizontalEdge(samples))
                            continue;

                        foreach (var point in samples)
                            AddUnique(sectionPoints, point);
                    }
                }
                catch
                {
                    // A malformed BRep face should not block the other profiles.
                }
            }
        }

        /// <summary>
        /// Converts the BRep edge geometry into a temporary database Curve so it can be sampled by
        /// parameter. On any failure it returns the points gathered so far, which may be none.
        /// </summary>
        private static List<Point3d> SampleEdgePoints(Edge edge)
        {
            var result = new List<Point3d>();
            if (edge == null)
                return result;

            ExternalCurve3d ext = null;
            Curve curve = null;

            try
            {
                ext = edge.Curve as ExternalCurve3d;
                if (ext == null)
                    return result;

                curve = Curve.CreateFromGeCurve(ext.NativeCurve);
                if (curve == null)
                    return result;

                double start = curve.StartParam;
                double end = curve.EndParam;
                if (double.IsNaN(start) || double.IsInfinity(start) ||
                    double.IsNaN(end) || double.IsInfinity(end))
                    return result;

                // For a closed curve such as a full circle, the end sample equals the start and
                // AddUnique drops it, leaving 36 points.
                int samples = curve is Line ? 1 : CurvedEdgeSampleCount;
                for (int i = 0; i <= samples; i++)
                {
                    double param = samples == 0
                        ? start
                        : start + ((end - start) * i / samples);
                    try
                    {
                        AddUnique(result, curve.GetPointAtParameter(param));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The curve is never added to the database, so it must be disposed here.
                if (curve != null)
                    curve.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Guarantees bottom and top levels even when no horizontal loop was found, e.g. a solid
        /// whose top is a single vertex adds that point as its own level. For Z up to 1000, epsilon
        /// is max(1e-7, 1e-6) = 1e-6.
        /// </summary>
        private static void AddExtremeZVerticesToSections(
            List<Point3d> sectionPoints,
            List<Point3d> vertices)
        {
            if (sectionPoints == null || vertices == null || vertices.Count == 0)
                return;

            double minZ = vertices.Min(p => p.Z);
            double maxZ = vertices.Max(p => p.Z);
            double scale = Math.Max(1.0, Math.Max(Math.Abs(minZ), Math.Abs(maxZ)));
            double epsilon = Math.Max(1.0e-7, scale * 1.0e-9);

            foreach (var p in vertices)
            {
                if (Math.Abs(p.Z - minZ) <= epsilon ||
                    Math.Abs(p.Z - maxZ) <= epsilon)
                {
                    AddUnique(sectionPoints, p);
                }
            }
        }

        /// <summary>
        /// True when every sample lies within epsilon of one Z; fewer than two samples count as not
        /// horizontal.
        /// </summary>
        private static bool IsHorizontalEdge(List<Point3d> samples)
        {
            if (samples == null || samples.Count < 2)
                return false;

            double minZ = samples.Min(p => p.Z);
            double maxZ = samples.Max(p => p.Z);
            double scale = Math.Max(1.0, Math.Max(Math.Abs(minZ), Math.Abs(maxZ)));
            double epsilon = Math.Max(1.0e-7, scale * 1.0e-9);
            return Math.Abs(maxZ - minZ) <= epsilon;
        }

        /// <summary>
        /// Builds the 2×2×2 corner grid of the extents; flat extents collapse through AddUnique,
        /// e.g. a zero-height box gives four points. If the extents cannot be read, the list is
        /// left unchanged.
        /// </summary>
        private static void AddExtentsCorners(List<Point3d> points, Solid3d solid)
        {
            try
            {
                var ext = solid.GeometricExtents;
                var xs = new[] { ext.MinPoint.X, ext.MaxPoint.X };
                var ys = new[] { ext.MinPoint.Y, ext.MaxPoint.Y };
                var zs = new[] { ext.MinPoint.Z, ext.MaxPoint.Z };
                foreach (double x in xs)
                {
                    foreach (double y in ys)
                    {
                        foreach (double z in zs)
                            AddUnique(points, new Point3d(x, y, z));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Linear scan with a 1e-7 3D distance test, so the cost grows quadratically with the
        /// number of samples in one list.
        /// </summary>
        private static void AddUnique(List<Point3d> points, Point3d point)
        {
            for (int i = 0; i < points.Count; i++)
            {
                if (points[i].DistanceTo(point) <= 1.0e-7)
                    return;
            }
            points.Add(point);
        }

        /// <summary>
        /// Monotone-chain hull. It returns counter-clockwise vertices without a repeated closing
        /// point and drops collinear points. With two or fewer distinct points they are returned as
        /// they are, and fully collinear input yields just its two endpoints, which callers reject
        /// by requiring three.
        /// </summary>
        private static List<Point2d> ConvexHull(IEnumerable<Point2d> source)
        {
            var points = source == null
                ? new List<Point2d>()
                : source.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();

            var unique = new List<Point2d>();
            foreach (var p in points)
            {
                // After sorting by X then Y, near-duplicates are normally adjacent, so comparing
                // with the last kept point is enough.
                if (unique.Count == 0 || unique[unique.Count - 1].GetDistanceTo(p) > 1.0e-7)
                    unique.Add(p);
            }

            if (unique.Count <= 2)
                return unique;

            var lower = new List<Point2d>();
            foreach (var p in unique)
            {
                while (lower.Count >= 2 &&
                    Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= Tol)
                {
                    lower.RemoveAt(lower.Count - 1);
                }
                lower.Add(p);
            }

            var upper = new List<Point2d>();
            for (int i = unique.Count - 1; i >= 0; i--)
            {
                var p = unique[i];
                while (upper.Count >= 2 &&
                    Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= Tol)
                {
                    upper.RemoveAt(upper.Count - 1);
                }
                upper.Add(p);
            }

            // The last point of each chain is the first point of the other, so both are removed
            // before joining.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            return lower;
        }

        /// <summary>
        /// Positive for a left turn from a→b→c, e.g. (0,0), (1,0), (1,1) gives 1.
        /// </summary>
        private static double Cross(Point2d a, Point2d b, Point2d c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        private static Vector2d Normalize(Vector2d axis)
        {
            return axis.Length > 1.0e-12 ? axis.GetNormal() : new Vector2d(1.0, 0.0);
        }

        /// <summary>
        /// Invalid or null boundaries draw nothing. Circles are placed at Z=0 with a +Z normal.
        /// Polylines skip null points and are kept only if at least three vertices remain.
        /// </summary>
        private static void AppendBoundary(
            BlockTableRecord btr,
            Transaction tr,
            ExperimentalBoundaryDefinition boundary,
            string layerName)
        {
            if (btr == null || tr == null || boundary == null || !boundary.IsValid)
                return;

            if (boundary.Kind == ExperimentalBoundaryKind.Circle)
            {
                var circle = new Circle(
                    new Point3d(boundary.CircleCenterX, boundary.CircleCenterY, 0.0),
                    Vector3d.ZAxis,
                    boundary.CircleRadius);
                circle.Layer = layerName;
                btr.AppendEntity(circle);
                tr.AddNewlyCreatedDBObject(circle, true);
                return;
            }

            if (boundary.Kind == ExperimentalBoundaryKind.Polyline &&
                boundary.Points != null &&
                boundary.Points.Count >= 3)
            {
                var pl = new Polyline();
                for (int i = 0; i < boundary.Points.Count; i++)
                {
                    var p = boundary.Points[i];
                    if (p == null)
                        continue;

                    pl.AddVertexAt(
                        pl.NumberOfVertices,
                        new Point2d(p.X, p.Y),
                        0.0,
                        0.0,
                        0.0);
                }

                if (pl.NumberOfVertices >= 3)
                {
                    pl.Closed = true;
                    pl.Layer = layerName;
                    btr.AppendEntity(pl);
                    tr.AddNewlyCreatedDBObject(pl, true);
                }
                else
                {
                    // The polyline never reached the database, so it has to be disposed here.
                    pl.Dispose();
                }
            }
        }

        private static void RemovePreviousVisuals(Transaction tr, BlockTableRecord btr)
        {
            // IDs are copied first so erasing does not alter the block while it is being
            // enumerated.
            var ids = new List<ObjectId>();
            foreach (ObjectId id in btr)
                ids.Add(id);

            foreach (var id in ids)
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (ent == null)
                    continue;

                if (!IsVisualLayer(ent.Layer))
                    continue;

                // Entities are opened for read and upgraded only when they are on a generated
                // layer.
                ent.UpgradeOpen();
                ent.Erase(true);
            }
        }

        private static bool IsVisualLayer(string layerName)
        {
            return string.Equals(layerName, LayerPlanBody, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(layerName, LayerPlanCover, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(layerName, LayerPlanCustomLower, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// New layers get default properties; the table is upgraded to write only when a layer is
        /// actually missing.
        /// </summary>
        private static void EnsureLayer(Database db, Transaction tr, string layerName)
        {
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null || lt.Has(layerName))
                return;

            lt.UpgradeOpen();
            var ltr = new LayerTableRecord { Name = layerName };
            lt.Add(ltr);
            tr.AddNewlyCreatedDBObject(ltr, true);
        }

        private static void SetLayerOff(Database db, Transaction tr, string layerName, bool isOff)
        {
            var lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
            if (lt == null || !lt.Has(layerName))
                return;

            var ltr = tr.GetObject(lt[layerName], OpenMode.ForWrite) as LayerTableRecord;
            if (ltr != null)
                ltr.IsOff = isOff;
        }

        /// <summary>
        /// Both lists are filled in place; the readonly modifier only stops the lists themselves
        /// from being replaced.
        /// </summary>
        private sealed class SolidPointCloud
        {
            public readonly List<Point3d> Points = new List<Point3d>();
            public readonly List<Point3d> SectionPoints = new List<Point3d>();
        }

        /// <summary>
        /// One Z level of a solid with its ray offsets on the left and right sides.
        /// </summary>
        private sealed class ProfileSectionSpan
        {
            public double Z;
            public double LeftOffset;
            public double RightOffset;
        }
    }
}
