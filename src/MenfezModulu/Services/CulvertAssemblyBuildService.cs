/*
 * Builds the AutoCAD solids for a culvert's heels, wing walls and aprons, and supplies the
 * geometry helpers they use: lofted slabs, vertical cross-section regions, PI-protection anchor
 * stations and a test that picks the mouth-root style. BuildHeels, BuildWings and BuildAprons each
 * read the assembly model, build one solid per enabled component and append it to the shared
 * pending list. Each appended solid is owned by that list from then on, and each success
 * increments the matching counter in the shared summary. Failures are rethrown as
 * InvalidOperationException with a component label in front of the inner message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Geometry;

namespace _valmeTia.MenfezModulu.Services
{
    public sealed partial class CulvertAssemblyBuildService
    {
        /// <summary>
        /// Moves a point by the horizontal part of planShift and raises or lowers it so it stays on
        /// a plane tilted along outward. Example: shift (1,0,z), outward (1,0,0) and slope -0.02
        /// give depth 1 and a Z change of -0.02. Any Z in planShift is dropped.
        /// </summary>
        private static Point3d ShiftPointOnSupportPlane(Point3d point, Vector3d planShift, Vector3d outward, double supportSlope)
        {
            var shift = new Vector3d(planShift.X, planShift.Y, 0.0);
            // Depth is the signed component of the shift along outward, so a shift across the
            // slope leaves Z unchanged.
            var depth = shift.DotProduct(outward);
            return point + shift + Vector3d.ZAxis * (depth * supportSlope);
        }

        /// <summary>
        /// Lofts a slab between two vertical cross-sections, one at the root and one at the tip,
        /// each hanging thickness below its pair of top points. The label is used in the region and
        /// error texts.
        /// </summary>
        private static Solid3d BuildLoftedSlabFromFourTopPoints(
            Point3d rootLeftTop,
            Point3d rootRightTop,
            Point3d tipLeftTop,
            Point3d tipRightTop,
            double thickness,
            string label)
        {
            Region rootRegion = null;
            Region tipRegion = null;
            Solid3d solid = null;
            try
            {
                rootRegion = CreateVerticalThicknessRegion(rootLeftTop, rootRightTop, thickness, label + " kök");
                tipRegion = CreateVerticalThicknessRegion(tipLeftTop, tipRightTop, thickness, label + " uç");
                solid = new Solid3d();
                solid.SetDatabaseDefaults();
                solid.CreateLoftedSolid(new Entity[] { rootRegion, tipRegion }, new Entity[0], null, new LoftOptions());
                // Clearing the local before returning keeps the finally block from disposing the
                // solid handed to the caller; the two regions are always disposed.
                var result = solid;
                solid = null;
                return result;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // Only AutoCAD runtime errors are wrapped here, with their ErrorStatus; other
                // exceptions pass through unchanged.
                throw new InvalidOperationException(label + " loft üretilemedi (" + ex.ErrorStatus + ").", ex);
            }
            finally
            {
                solid?.Dispose();
                rootRegion?.Dispose();
                tipRegion?.Dispose();
            }
        }

        /// <summary>
        /// For each interior hard-break station with a real turn, returns a pair of stations, one
        /// each side of the break, that keep segment joints away from the PI. The list is flat: two
        /// entries per accepted break, in input order, not sorted. It is empty when any input is
        /// null.
        /// </summary>
        private static IEnumerable<double> BuildPiProtectedAnoAnchors(
            ICulvertAxisGeometry axis,
            CulvertSectionDefinition section,
            IEnumerable<double> hardBreakStations,
            double maxAnoLength)
        {
            var results = new List<double>();
            if (axis == null || section == null || section.OuterLoop == null || hardBreakStations == null)
                return results;

            // The catch width is the largest lateral distance of any outer-loop vertex from the
            // section axis, with 0.05 as the floor.
            var catchWidth = 0.05;
            foreach (var vertex in section.OuterLoop.Vertices)
                catchWidth = Math.Max(catchWidth, Math.Abs(vertex.L - section.AxisL));

            foreach (var station in hardBreakStations)
            {
                if (station <= 1e-5 || station >= axis.Length - 1e-5)
                    continue;

                // The direction sample is at most 0.05 and at most 20% of the distance to the
                // nearer axis end; station 0.1 gives 0.02.
                var sample = Math.Min(0.05, Math.Min(station, axis.Length - station) * 0.2);
                sample = Math.Max(0.0001, sample);
                var before = axis.GetPoint(station - sample);
                var pi = axis.GetPoint(station);
                var after = axis.GetPoint(station + sample);
                var inbound = pi - before;
                var outbound = after - pi;
                if (inbound.Length <= 1e-9 || outbound.Length <= 1e-9)
                    continue;

                // Dot is the cosine of the turn angle; vertical and horizontal are then the cosine
                // and sine of half that angle.
                var dot = Math.Max(-1.0, Math.Min(1.0, inbound.GetNormal().DotProduct(outbound.GetNormal())));
                var vertical = Math.Sqrt(Math.Max(0.0, (1.0 + dot) * 0.5));
                // Turns this close to a full reversal are skipped, since the tangent of the half
                // angle grows without bound there.
                if (vertical <= 0.0871557427476582)
                    continue;

                var horizontal = Math.Sqrt(Math.Max(0.0, (1.0 - dot) * 0.5));
                // Clearance is catchWidth times the tangent of the half angle. A 90° turn gives
                // ratio 1, so catch width 2.0 yields clearance 2.0 and a window of 2.3.
                var geometricClearance = catchWidth * (horizontal / vertical);
                var halfWindow = Math.Max(0.5, geometricClearance + 0.3);
                // The window is capped at 45% of the maximum segment length (never below 0.5) and
                // at 90% of the distance to the nearer end. With maxAnoLength 4 at station 10 on a
                // 30 axis, 2.3 becomes 1.8, giving anchors 8.2 and 11.8.
                halfWindow = Math.Min(halfWindow, Math.Max(0.5, maxAnoLength * 0.45));
                halfWindow = Math.Min(halfWindow, Math.Min(station, axis.Length - station) * 0.9);
                if (halfWindow <= 0.1)
                    continue;

                results.Add(station - halfWindow);
                results.Add(station + halfWindow);
            }
            return results;
        }

        /// <summary>
        /// Makes sure the model has section assignments. An empty list with a snapshot gets one
        /// abrupt-joint assignment over the whole length. A single assignment that spans zero
        /// length from zero is stretched to the length. Any other list is left alone.
        /// </summary>
        private static void EnsureDefaultSectionAssignment(CulvertAssemblyModel model, double length)
        {
            if (model.SectionAssignments == null)
                model.SectionAssignments = new List<CulvertSectionAssignment>();
            if (model.SectionAssignments.Count == 0 && model.SectionSnapshot != null)
            {
                model.SectionAssignments.Add(new CulvertSectionAssignment
                {
                    StartStation = 0.0,
                    EndStation = Math.Max(0.0, length),
                    SectionTypeId = model.SectionTypeId,
                    SectionSnapshot = model.SectionSnapshot,
                    TransitionMode = CulvertSectionTransitionMode.AbruptAtJoint
                });
            }
            else if (model.SectionAssignments.Count == 1)
            {
                var assignment = model.SectionAssignments[0];
                // Both ends at zero marks an assignment that has never been given a range;
                // negative lengths clamp to zero.
                if (assignment.StartStation <= 1e-8 && assignment.EndStation <= 1e-8)
                    assignment.EndStation = Math.Max(0.0, length);
            }
        }

        /// <summary>
        /// Builds one solid per enabled heel and queues it on the heel layer. A Civil 3D profile is
        /// resolved only for heels whose bottom targets one, and it is shifted to the culvert's
        /// start station.
        /// </summary>
        private static void BuildHeels(
            CulvertAssemblyModel model,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            Database database,
            double civilStartStation,
            List<PendingSolid> pending,
            CulvertBuildSummary summary)
        {
            if (model.Heels == null || model.Heels.Count == 0)
                return;

            foreach (var heel in model.Heels)
            {
                if (heel == null || !heel.Enabled)
                    continue;
                Solid3d solid = null;
                try
                {
                    ICulvertProfileGeometry bottomProfile = null;
                    if (heel.BottomTarget != null &&
                        heel.BottomTarget.Source == CulvertVerticalTargetSource.CivilProfile)
                    {
                        // This check runs inside the try, so an alignment failure is also reported
                        // under the heel's name.
                        EnsureAlignmentForCivilTarget(model, "Topuk altı");
                        bottomProfile = ResolveCivilProfileGeometry(
                            database,
                            heel.BottomTarget.ProfileHandle,
                            civilStartStation,
                            axis.Length,
                            model.Placement.AxisHandle);
                    }
                    solid = BuildHeelSolid(model.SectionSnapshot, axis, profile, heel, bottomProfile);
                    pending.Add(new PendingSolid
                    {
                        Solid = solid,
                        ComponentId = heel.Id,
                        Role = CulvertComponentRole.Heel,
                        AnoIndex = 0,
                        Layer = "1E1_MENFEZ_TOPUK"
                    });
                    // Ownership now belongs to the pending list, so the catch block must not
                    // dispose the queued solid.
                    solid = null;
                    summary.HeelSolids++;
                }
                catch (System.Exception ex)
                {
                    solid?.Dispose();
                    // The heel name falls back to "Topuk" when it is null.
                    throw new InvalidOperationException(
                        $"Gövde altı topuk '{heel.Name ?? "Topuk"}' 3D üretimi başarısız oldu. {ex.Message}",
                        ex);
                }
            }
        }

        /// <summary>
        /// Makes a heel block under the barrel between two clamped stations. It spans the section's
        /// full lateral extent plus the overhangs, runs from the barrel's outer underside down to
        /// the resolved bottom, and is extruded or lofted between the end cross-sections.
        /// </summary>
        private static Solid3d BuildHeelSolid(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertHeelDefinition heel,
            ICulvertProfileGeometry heelBottomProfile)
        {
            if (section == null || section.OuterLoop == null)
                throw new InvalidOperationException("Topuk için menfez kesiti bulunamadı.");

            if (heel.WidthMode != CulvertHeelWidthMode.FullBarrelWidth)
                throw new NotSupportedException("Bu sürümde fiziksel topuk üretiminde 'Tüm gövde genişliği' modu aktiftir. Özel enine genişlik/plan footprint veri modelinde hazırdır.");

            // Stations are clamped to the axis and swapped if reversed: start 12, end 5 on a 10
            // axis become 5..10.
            var startStation = Math.Max(0.0, Math.Min(axis.Length, heel.StartStation));
            var endStation = Math.Max(0.0, Math.Min(axis.Length, heel.EndStation));
            if (endStation < startStation)
            {
                var temp = startStation;
                startStation = endStation;
                endStation = temp;
            }
            if (endStation - startStation <= 1e-6)
                throw new InvalidOperationException("Topuk başlangıç ve bitiş kilometresi arasında pozitif genişlik olmalıdır.");
            // A fixed-elevation bottom does not use Depth, so a zero depth is accepted only in
            // that case.
            if (heel.Depth <= 1e-6 && (heel.BottomTarget == null || heel.BottomTarget.Source != CulvertVerticalTargetSource.FixedElevation))
                throw new InvalidOperationException("Topuk derinliği sıfırdan büyük olmalıdır.");

            var minL = double.MaxValue;
            var maxL = double.MinValue;
            var topBase = double.MaxValue;
            // Lateral extents are measured from the section axis; topBase is the lowest outer-loop
            // Z, the barrel's outer underside.
            foreach (var vertex in section.OuterLoop.Vertices)
            {
                var rel = vertex.L - section.AxisL;
                minL = Math.Min(minL, rel);
                maxL = Math.Max(maxL, rel);
                topBase = Math.Min(topBase, vertex.Z);
            }
            // An empty outer loop leaves the sentinels untouched and is rejected here.
            if (minL == double.MaxValue || maxL == double.MinValue || topBase == double.MaxValue)
                throw new InvalidOperationException("Topuk için gövde dış sınırı okunamadı.");
            // Negative overhangs are treated as zero so they can never narrow the heel inside the
            // barrel.
            minL -= Math.Max(0.0, heel.LeftOverhang);
            maxL += Math.Max(0.0, heel.RightOverhang);
            var startFrame = CulvertStationFrame.Create(axis, profile, startStation);
            var endFrame = CulvertStationFrame.Create(axis, profile, endStation);
            // The offset of the underside from the invert is added to each frame origin Z. Invert
            // 0 and lowest vertex -0.3 put the heel top 0.3 below the origin.
            var profileToLocalZ = topBase - section.InvertZ;
            var startTopZ = startFrame.Origin.Z + profileToLocalZ;
            var endTopZ = endFrame.Origin.Z + profileToLocalZ;
            var startBottomZ = ResolveHeelBottomElevation(heel, heelBottomProfile, startStation, startTopZ);
            var endBottomZ = ResolveHeelBottomElevation(heel, heelBottomProfile, endStation, endTopZ);
            if (startBottomZ >= startTopZ - 1e-7 || endBottomZ >= endTopZ - 1e-7)
                throw new InvalidOperationException("Topuk alt kotu, gövde dış alt kotundan aşağıda olmalıdır.");

            Region startRegion = null;
            Region endRegion = null;
            Solid3d heelSolid = null;
            try
            {
                startRegion = CreateHeelRegion(startFrame, minL, maxL, startBottomZ, startTopZ);
                // A straight extrusion is valid only when the heel height is the same at both ends
                // and the two frames point the same way. Otherwise the end sections differ, and a
                // loft is needed.
                var planarTopo = Math.Abs((startTopZ - startBottomZ) - (endTopZ - endBottomZ)) <= 1e-7;
                var sameDirection = startFrame.Along.DotProduct(endFrame.Along) > 0.999999;
                if (planarTopo && sameDirection)
                {
                    // The extrusion vector includes the Z change between origins, so the block
                    // follows the profile grade.
                    var extrusion = endFrame.Origin - startFrame.Origin;
                    heelSolid = new Solid3d();
                    heelSolid.SetDatabaseDefaults();
                    heelSolid.CreateExtrudedSolid(startRegion, extrusion, new SweepOptions());
                }
                else
                {
                    endRegion = CreateHeelRegion(endFrame, minL, maxL, endBottomZ, endTopZ);
                    heelSolid = new Solid3d();
                    heelSolid.SetDatabaseDefaults();
                    heelSolid.CreateLoftedSolid(new Entity[] { startRegion, endRegion }, new Entity[0], null, new LoftOptions());
                }
                var result = heelSolid;
                heelSolid = null;
                return result;
            }
            finally
            {
                heelSolid?.Dispose();
                startRegion?.Dispose();
                endRegion?.Dispose();
            }
        }

        /// <summary>
        /// Returns the heel bottom at a station. A fixed elevation is used as is at every station;
        /// a civil profile elevation gets the target offset added. Otherwise the bottom is top
        /// minus the depth clamped to zero, so a zero depth gives bottom equal to top and is
        /// rejected by the caller.
        /// </summary>
        private static double ResolveHeelBottomElevation(
            CulvertHeelDefinition heel,
            ICulvertProfileGeometry heelBottomProfile,
            double station,
            double topElevation)
        {
            if (heel.BottomTarget != null)
            {
                if (heel.BottomTarget.Source == CulvertVerticalTargetSource.FixedElevation)
                    return heel.BottomTarget.FixedElevation;
                if (heel.BottomTarget.Source == CulvertVerticalTargetSource.CivilProfile)
                {
                    if (heelBottomProfile == null)
                        throw new InvalidOperationException("Topuk alt Civil Profile hedefi çözümlenemedi.");
                    return heelBottomProfile.GetElevation(station) + heel.BottomTarget.Offset;
                }
            }
            return topElevation - Math.Max(0.0, heel.Depth);
        }

        /// <summary>
        /// Builds a vertical rectangle at the frame origin. Its width runs along the frame's
        /// horizontal lateral direction from minRelL to maxRelL, and its height runs from bottomZ
        /// to topZ. Only the X and Y of Lateral are used, so the plane stays vertical.
        /// </summary>
        private static Region CreateHeelRegion(
            CulvertStationFrame frame,
            double minRelL,
            double maxRelL,
            double bottomZ,
            double topZ)
        {
            var a = new Point3d(frame.Origin.X + frame.Lateral.X * minRelL, frame.Origin.Y + frame.Lateral.Y * minRelL, bottomZ);
            var b = new Point3d(frame.Origin.X + frame.Lateral.X * maxRelL, frame.Origin.Y + frame.Lateral.Y * maxRelL, bottomZ);
            var c = new Point3d(b.X, b.Y, topZ);
            var d = new Point3d(a.X, a.Y, topZ);
            var points = new[] { a, b, c, d };
            var collection = new DBObjectCollection();
            DBObjectCollection regions = null;
            try
            {
                // Four lines close the loop a-b-c-d-a; the modulo wraps the last edge back to the
                // first point.
                for (var i = 0; i < points.Length; i++)
                {
                    var line = new Line(points[i], points[(i + 1) % points.Length]);
                    collection.Add(line);
                }
                regions = Region.CreateFromCurves(collection);
            }
            finally
            {
                // The boundary lines are only input to region creation and are disposed even when
                // it fails.
                foreach (DBObject item in collection)
                    item.Dispose();
            }
            // Exactly one region is expected; any other result disposes what was made and fails.
            if (regions == null || regions.Count != 1)
            {
                if (regions != null)
                {
                    foreach (DBObject item in regions)
                        item.Dispose();
                }
                throw new InvalidOperationException("Topuk kesitinden tek bir Region üretilemedi.");
            }
            var result = regions[0] as Region;
            for (var i = 1; i < regions.Count; i++)
                regions[i].Dispose();
            if (result == null)
                throw new InvalidOperationException("Topuk Region'u oluşturulamadı.");
            return result;
        }


        /// <summary>
        /// Decides the mouth-root style. It returns true when there is no barrel-top profile, or
        /// when top minus invert stays within 1e-4 at every sampled station. It returns false on
        /// missing axis or invert, zero length, or a non-finite difference.
        /// </summary>
        private static bool UsesProfileNormalSweepMouthRoot(
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry invertProfile,
            ICulvertProfileGeometry barrelTopProfile)
        {
            if (barrelTopProfile == null)
                return true;

            if (axis == null || invertProfile == null)
                return false;

            var length = axis.Length;
            if (length <= 1e-9)
                return false;

            var forcedBreaks = new List<double>();
            if (axis is ICulvertAxisBreakProvider breakProvider)
            {
                // Only strictly interior axis breaks are kept, as forced breaks.
                foreach (var breakStation in breakProvider.GetBreakStations(1e-7, length - 1e-7))
                {
                    if (breakStation > 1e-7 && breakStation < length - 1e-7)
                        forcedBreaks.Add(breakStation);
                }
            }
            forcedBreaks.Sort();

            var samples = new List<double> { 0.0, length };
            // Uniform samples use ceil(length/0.5) intervals; length 3.2 gives 7 intervals of
            // about 0.457.
            var targetSampleCount = Math.Max(1, (int)Math.Ceiling(length / 0.5));
            for (var sampleIndex = 1; sampleIndex < targetSampleCount; sampleIndex++)
            {
                var station = length * sampleIndex / targetSampleCount;
                var shouldKeep = true;
                foreach (var forcedBreak in forcedBreaks)
                {
                    // Uniform samples closer than 0.075 to a break are dropped, because sampling
                    // exactly at a kink may be unreliable.
                    if (Math.Abs(station - forcedBreak) < 0.075)
                    {
                        shouldKeep = false;
                        break;
                    }
                }
                if (shouldKeep)
                    samples.Add(station);
            }

            for (var breakIndex = 0; breakIndex < forcedBreaks.Count; breakIndex++)
            {
                var breakStation = forcedBreaks[breakIndex];
                var previous = breakIndex == 0 ? 0.0 : forcedBreaks[breakIndex - 1];
                var next = breakIndex == forcedBreaks.Count - 1 ? length : forcedBreaks[breakIndex + 1];

                // Each break gets samples on both sides at 20% of the gap to its nearer neighbor,
                // clamped to 0.03..0.15. A break at 1.0 on a 3.2 axis gives 0.2, clamped to 0.15,
                // so samples 0.85 and 1.15.
                var halfWindow = Math.Min(0.15, Math.Max(0.03, Math.Min(breakStation - previous, next - breakStation) * 0.2));
                var before = breakStation - halfWindow;
                var after = breakStation + halfWindow;
                if (before > 1e-7)
                    samples.Add(before);
                if (after < length - 1e-7)
                    samples.Add(after);
            }

            samples.Sort();
            var filtered = new List<double>();
            foreach (var sample in samples)
            {
                // After sorting, samples within 1e-6 of the previous kept one are dropped as
                // duplicates.
                if (filtered.Count == 0 || Math.Abs(sample - filtered[filtered.Count - 1]) > 1e-6)
                    filtered.Add(sample);
            }

            var minDelta = double.MaxValue;
            var maxDelta = double.MinValue;
            foreach (var station in filtered)
            {
                var delta = barrelTopProfile.GetElevation(station) - invertProfile.GetElevation(station);
                if (double.IsNaN(delta) || double.IsInfinity(delta))
                    return false;
                minDelta = Math.Min(minDelta, delta);
                maxDelta = Math.Max(maxDelta, delta);
            }

            return minDelta != double.MaxValue
                && maxDelta != double.MinValue
                && (maxDelta - minDelta) <= 1e-4;
        }

        /// <summary>
        /// Builds the four wing walls with one generator. The mouth-root style is decided once for
        /// all of them, and each mouth's apron slope and thickness are passed to its wings.
        /// </summary>
        private static void BuildWings(
            CulvertAssemblyModel model,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            ICulvertProfileGeometry barrelTopProfile,
            List<PendingSolid> pending,
            CulvertBuildSummary summary)
        {
            var wingGenerator = new CulvertWingGenerator();
            var diagonalMouthRoot = UsesProfileNormalSweepMouthRoot(axis, profile, barrelTopProfile);
            // Apron support values are taken only when that mouth's apron is enabled: the inlet at
            // station 0 and the outlet at the axis end. Otherwise the wings get zero slope and
            // zero drop.
            var inletApronOutwardSlope = model.Inlet != null && model.Inlet.ApronEnabled
                ? ResolveApronOutwardSlope(axis, profile, model.Inlet, 0.0)
                : 0.0;
            var outletApronOutwardSlope = model.Outlet != null && model.Outlet.ApronEnabled
                ? ResolveApronOutwardSlope(axis, profile, model.Outlet, axis.Length)
                : 0.0;
            var inletApronBottomDrop = model.Inlet != null && model.Inlet.ApronEnabled
                ? Math.Max(0.0, model.Inlet.ApronThickness)
                : 0.0;
            var outletApronBottomDrop = model.Outlet != null && model.Outlet.ApronEnabled
                ? Math.Max(0.0, model.Outlet.ApronThickness)
                : 0.0;
            BuildWing(wingGenerator, model.SectionSnapshot, axis, profile, CulvertMouthSide.Inlet, true, model.Inlet?.LeftWing, inletApronOutwardSlope, inletApronBottomDrop, diagonalMouthRoot, CulvertComponentRole.InletLeftWing, pending, summary, "Giriş Sol Kanat");
            BuildWing(wingGenerator, model.SectionSnapshot, axis, profile, CulvertMouthSide.Inlet, false, model.Inlet?.RightWing, inletApronOutwardSlope, inletApronBottomDrop, diagonalMouthRoot, CulvertComponentRole.InletRightWing, pending, summary, "Giriş Sağ Kanat");
            BuildWing(wingGenerator, model.SectionSnapshot, axis, profile, CulvertMouthSide.Outlet, true, model.Outlet?.LeftWing, outletApronOutwardSlope, outletApronBottomDrop, diagonalMouthRoot, CulvertComponentRole.OutletLeftWing, pending, summary, "Çıkış Sol Kanat");
            BuildWing(wingGenerator, model.SectionSnapshot, axis, profile, CulvertMouthSide.Outlet, false, model.Outlet?.RightWing, outletApronOutwardSlope, outletApronBottomDrop, diagonalMouthRoot, CulvertComponentRole.OutletRightWing, pending, summary, "Çıkış Sağ Kanat");
        }

        /// <summary>
        /// Builds one wing through the generator and queues its solid on the wing layer; a null or
        /// disabled wing is skipped.
        /// </summary>
        private static void BuildWing(
            CulvertWingGenerator generator,
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertMouthSide mouthSide,
            bool left,
            CulvertWingDefinition wing,
            double supportSlopeOutward,
            double bottomDrop,
            bool profileNormalMouthRoot,
            CulvertComponentRole role,
            List<PendingSolid> pending,
            CulvertBuildSummary summary,
            string label)
        {
            if (wing == null || !wing.Enabled)
                return;
            try
            {
                using (var result = generator.Build(section, axis, profile, mouthSide, left, wing, supportSlopeOutward, bottomDrop, profileNormalMouthRoot))
                {
                    pending.Add(new PendingSolid
                    {
                        Solid = result.Solid,
                        ComponentId = wing.Id,
                        Role = role,
                        AnoIndex = 0,
                        Layer = "1E1_MENFEZ_KANAT"
                    });
                    // The solid is detached from the generator result before the using block
                    // disposes it, since the pending list now owns it.
                    result.Solid = null;
                    summary.WingSolids++;
                }
            }
            catch (System.Exception ex)
            {
                // Every failure, including generator errors, is reported with the wing's label.
                throw new InvalidOperationException($"{label} 3D üretimi başarısız oldu. {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Builds the inlet and outlet aprons, using the same mouth-root decision as the wings.
        /// </summary>
        private static void BuildAprons(
            CulvertAssemblyModel model,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            ICulvertProfileGeometry barrelTopProfile,
            List<PendingSolid> pending,
            CulvertBuildSummary summary)
        {
            var diagonalMouthRoot = UsesProfileNormalSweepMouthRoot(axis, profile, barrelTopProfile);
            BuildApron(model.SectionSnapshot, axis, profile, model.Inlet, diagonalMouthRoot, CulvertComponentRole.InletApron, pending, summary, "Giriş Apron/Taban Betonu");
            BuildApron(model.SectionSnapshot, axis, profile, model.Outlet, diagonalMouthRoot, CulvertComponentRole.OutletApron, pending, summary, "Çıkış Apron/Taban Betonu");
        }

        /// <summary>
        /// Builds one mouth's apron and queues it on the apron layer; disabled aprons are skipped.
        /// </summary>
        private static void BuildApron(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertMouthDefinition mouth,
            bool profileNormalMouthRoot,
            CulvertComponentRole role,
            List<PendingSolid> pending,
            CulvertBuildSummary summary,
            string label)
        {
            if (mouth == null || !mouth.ApronEnabled)
                return;
            // An apron whose footprint comes from the wings is skipped without error unless both
            // wings exist and are enabled.
            if (mouth.ApronFootprintSource == CulvertApronFootprintSource.AutoFromWings &&
                (mouth.LeftWing == null || !mouth.LeftWing.Enabled ||
                 mouth.RightWing == null || !mouth.RightWing.Enabled))
                return;

            Solid3d apronSolid = null;
            try
            {
                apronSolid = BuildApronSolidInline(
                    section,
                    axis,
                    profile,
                    mouth,
                    profileNormalMouthRoot);
                pending.Add(new PendingSolid
                {
                    Solid = apronSolid,
                    ComponentId = mouth.ApronId,
                    Role = role,
                    AnoIndex = 0,
                    Layer = "1E1_MENFEZ_APRON"
                });
                // After handing over to the pending list, the local is cleared so the catch block
                // cannot dispose the queued solid.
                apronSolid = null;
                summary.ApronSolids++;
            }
            catch (System.Exception ex)
            {
                apronSolid?.Dispose();
                throw new InvalidOperationException($"{label} 3D üretimi başarısız oldu. {ex.Message}", ex);
            }
        }
    }
}
