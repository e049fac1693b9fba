/*
 * Builds a 3D solid wing wall at one mouth of a culvert by lofting a four-cornered root section at
 * the barrel end to a vertical section at the wing tip. The root's inner bottom corner comes from
 * the outer cross-section's extreme lateral offset and lowest Z. That corner is placed either in
 * the station frame at the mouth or in a frame carried along a sampled 3D path of axis points and
 * profile elevations. The outer root corner is where the wing's outer edge, lying on a sloped
 * support plane, meets the plane through the body root that is normal to the mouth tangent. The
 * public Build overloads fill in defaults and delegate to the nine-parameter one, which validates
 * the input, computes the points, creates and lofts the regions, and hands the solid to the
 * caller. The class has no fields, so calls share no state.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using _valmeTia.MenfezModulu.Core;

namespace _valmeTia.MenfezModulu.Geometry
{
    /// <summary>
    /// Parametrik kanat üretici.
    ///
    /// Kanat, menfez ağzındaki gövde kök kesitinden plan açısıyla dışarı doğru
    /// ilerleyen ve kanat ucundaki düşey kesite loftlanan bir 3D Solid olarak üretilir.
    /// Bu sürümde yalnızca 'Parametrik' geometri kaynağı desteklenir.
    /// </summary>
    public sealed class CulvertWingGenerator
    {
        /// <summary>
        /// Returns the bottom point of the barrel's outer wall at the chosen mouth, on the side
        /// facing the requested wing. It uses the outer loop's smallest or largest lateral offset
        /// from the axis and its lowest Z, expressed in either the plain station frame or the
        /// transported sweep frame.
        /// </summary>
        public static Point3d ResolveBodyRootBottomPoint(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertMouthSide mouthSide,
            bool leftWing,
            bool profileNormalMouthRoot)
        {
            if (section == null || section.OuterLoop == null) throw new ArgumentNullException(nameof(section));
            if (axis == null) throw new ArgumentNullException(nameof(axis));
            if (profile == null) throw new ArgumentNullException(nameof(profile));

            // The inlet is station 0, and outward there points against the axis direction; at the
            // outlet it points along it.
            double mouthStation = mouthSide == CulvertMouthSide.Inlet ? 0.0 : axis.Length;
            CulvertStationFrame mouthFrame = CulvertStationFrame.Create(axis, profile, mouthStation);
            Vector3d outward = mouthSide == CulvertMouthSide.Inlet ? -mouthFrame.Along : mouthFrame.Along;
            // Only the plan direction matters here, so Z is dropped; a vertical axis tangent would
            // leave a zero vector and throw.
            outward = new Vector3d(outward.X, outward.Y, 0.0);
            if (outward.Length <= 1e-9) throw new InvalidOperationException("Kanat kök ağız doğrultusu hesaplanamadı.");
            outward = outward.GetNormal();
            // Rotates outward 90° counter-clockwise in plan: outward (1,0,0) gives flowRight
            // (0,1,0).
            Vector3d flowRight = new Vector3d(-outward.Y, outward.X, 0.0).GetNormal();

            // Despite the names, leftMax collects the smallest lateral offset and rightMax the
            // largest. The sentinels stay untouched only when the loop has no vertices, which the
            // check below turns into an exception.
            double leftMax = double.MaxValue;
            double rightMax = double.MinValue;
            double bottomZ = double.MaxValue;
            foreach (var v in section.OuterLoop.Vertices)
            {
                double lOff = v.L - section.AxisL;
                leftMax = Math.Min(leftMax, lOff);
                rightMax = Math.Max(rightMax, lOff);
                bottomZ = Math.Min(bottomZ, v.Z);
            }
            if (leftMax == double.MaxValue || rightMax == double.MinValue || bottomZ == double.MaxValue)
                throw new InvalidOperationException("Kanat kök dış kesit sınırı okunamadı.");

            Point3d frameOrigin;
            Vector3d frameLateral;
            Vector3d frameUp;
            // With profileNormalMouthRoot the section is tilted with the 3D barrel path at the
            // mouth; otherwise it stands vertical in the station frame with a world-Z up vector.
            if (profileNormalMouthRoot)
            {
                SweepMouthFrame3d mouthFrame3d = ResolveTransportedSweepMouthFrame(axis, profile, mouthSide);
                frameLateral = mouthFrame3d.Lateral;
                frameUp = mouthFrame3d.Up;
                frameOrigin = mouthFrame3d.Origin;
            }
            else
            {
                frameLateral = mouthFrame.Lateral;
                frameUp = Vector3d.ZAxis;
                frameOrigin = mouthFrame.Origin;
            }

            // The side test works in plan, so the frame's lateral vector is flattened. If it is
            // nearly vertical, the station lateral is used unnormalized, and only its sign in the
            // dot product below matters.
            Vector3d frameRight = new Vector3d(frameLateral.X, frameLateral.Y, 0.0);
            if (frameRight.Length <= 1e-9) frameRight = mouthFrame.Lateral;
            else frameRight = frameRight.GetNormal();
            // right is non-negative when the section's lateral axis agrees with flowRight.
            double right = flowRight.DotProduct(frameRight);
            // Example: a left wing with right >= 0 takes the largest offset (rightMax); if the
            // frame's lateral points the other way, the same wing takes the smallest offset
            // instead.
            double xOff = leftWing
                ? (right >= 0.0 ? rightMax : leftMax)
                : (right >= 0.0 ? leftMax : rightMax);

            // The vertical offset is measured from the invert, so a loop whose lowest vertex sits
            // at InvertZ adds nothing along frameUp.
            return frameOrigin + frameLateral * xOff + frameUp * (bottomZ - section.InvertZ);
        }



        /// <summary>
        /// Finds the outer bottom corner of the wing root. It offsets the body root sideways by the
        /// start thickness and the wing-tip centre by the end thickness, lifts both points onto the
        /// support plane, and intersects the line through them with the mouth plane through the
        /// body root. Build relies on this point being coplanar with the body root so that the root
        /// quad is planar.
        /// </summary>
        public static Point3d ResolveWingOuterRootBottomPoint(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertMouthSide mouthSide,
            bool leftWing,
            CulvertWingDefinition wing,
            double supportSlopeOutward,
            bool profileNormalMouthRoot)
        {
            if (wing == null) throw new ArgumentNullException(nameof(wing));

            Point3d bodyRoot = ResolveBodyRootBottomPoint(
                section,
                axis,
                profile,
                mouthSide,
                leftWing,
                profileNormalMouthRoot);

            double mouthStation = mouthSide == CulvertMouthSide.Inlet ? 0.0 : axis.Length;
            CulvertStationFrame mouthFrame = CulvertStationFrame.Create(axis, profile, mouthStation);
            Vector3d outward = mouthSide == CulvertMouthSide.Inlet ? -mouthFrame.Along : mouthFrame.Along;
            outward = new Vector3d(outward.X, outward.Y, 0.0);
            if (outward.Length <= 1e-9)
                throw new InvalidOperationException("Kanat dış kök ağız doğrultusu hesaplanamadı.");
            outward = outward.GetNormal();
            Vector3d flowRight = new Vector3d(-outward.Y, outward.X, 0.0).GetNormal();
            // The side away from the barrel axis: flowRight for a left wing, its opposite for a
            // right wing.
            Vector3d expectedLateral = leftWing ? flowRight : -flowRight;

            double length = wing.Length.Value;
            if (length <= 1e-6)
                throw new InvalidOperationException("Kanat uzunluğu sıfırdan büyük olmalıdır.");
            // A null or empty thickness profile falls back to these start and end values;
            // otherwise the first and last profile points are used.
            double startThickness = ProfileStart(wing.ThicknessProfile, 0.50);
            double endThickness = ProfileEnd(wing.ThicknessProfile, 0.30);
            if (startThickness <= 1e-6 || endThickness <= 1e-6)
                throw new InvalidOperationException("Kanat et kalınlıkları sıfırdan büyük olmalıdır.");

            // The wing turns from outward toward the wing side. At 0° it runs straight outward; at
            // 30° it is 0.866·outward + 0.5·expectedLateral; at 90° it runs parallel to the mouth.
            double angleRad = wing.AngleDeg.Value * Math.PI / 180.0;
            Vector3d wingSolidDir = outward * Math.Cos(angleRad) + expectedLateral * Math.Sin(angleRad);
            wingSolidDir = new Vector3d(wingSolidDir.X, wingSolidDir.Y, 0.0);
            if (wingSolidDir.Length <= 1e-9)
                throw new InvalidOperationException("Kanat dış kök doğrultusu hesaplanamadı.");
            wingSolidDir = wingSolidDir.GetNormal();

            // This tangent is the normal of the mouth plane that the outer edge is clipped
            // against, and it must match the frame used for bodyRoot.
            Vector3d sweepTangent = profileNormalMouthRoot
                ? ResolveTransportedSweepMouthFrame(axis, profile, mouthSide).Tangent
                : mouthFrame.Along;

            Vector3d startEdgeLateral = new Vector3d(-wingSolidDir.Y, wingSolidDir.X, 0.0).GetNormal();

            // Picks the plan perpendicular to the wing that has a non-negative component along
            // expectedLateral. At 0° this is +flowRight for a left wing and −flowRight for a right
            // wing.
            Vector3d startEdgeOffset = startEdgeLateral * (startEdgeLateral.DotProduct(expectedLateral) >= 0.0 ? 1.0 : -1.0);
            Point3d bodyIntersection = bodyRoot + startEdgeOffset * startThickness;
            Point3d centerRoot = bodyRoot + wingSolidDir * length;
            Point3d outerStart = centerRoot + startEdgeOffset * endThickness;
            // Both edge points get their Z from the support plane, which rises by
            // supportSlopeOutward per unit of outward distance from bodyRoot.
            Point3d supportStart = WithSupportZ(bodyIntersection, bodyRoot, outward, supportSlopeOutward);
            Point3d supportEnd = WithSupportZ(outerStart, bodyRoot, outward, supportSlopeOutward);
            Vector3d supportDir = supportEnd - supportStart;
            // If the two support points coincide, the edge direction is rebuilt from the wing
            // direction. Its rise is the slope times the wing's outward component, for example
            // 0.02·cos 30° ≈ 0.0173 per unit of plan length.
            if (supportDir.Length <= 1e-9)
            {
                double slope = supportSlopeOutward * wingSolidDir.DotProduct(outward);
                supportDir = new Vector3d(wingSolidDir.X, wingSolidDir.Y, slope);
            }

            // Throws when the edge runs parallel to the mouth plane.
            return IntersectLineWithPlane3d(
                supportStart,
                supportDir,
                bodyRoot,
                sweepTangent);
        }

        /// <summary>
        /// Convenience overload with a flat support plane, no bottom drop and the transported sweep
        /// frame.
        /// </summary>
        public CulvertWingBuildResult Build(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertMouthSide mouthSide,
            bool leftWing,
            CulvertWingDefinition wing)
        {
            return Build(section, axis, profile, mouthSide, leftWing, wing, 0.0);
        }

        /// <summary>
        /// Uses no bottom drop and, by default, the transported sweep frame for the root.
        /// </summary>
        public CulvertWingBuildResult Build(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertMouthSide mouthSide,
            bool leftWing,
            CulvertWingDefinition wing,
            double supportSlopeOutward)
        {
            return Build(section, axis, profile, mouthSide, leftWing, wing, supportSlopeOutward, 0.0, true);
        }

        /// <summary>
        /// Keeps the bottom drop at zero and lets the caller choose the root frame.
        /// </summary>
        public CulvertWingBuildResult Build(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertMouthSide mouthSide,
            bool leftWing,
            CulvertWingDefinition wing,
            double supportSlopeOutward,
            bool profileNormalMouthRoot)
        {
            return Build(section, axis, profile, mouthSide, leftWing, wing, supportSlopeOutward, 0.0, profileNormalMouthRoot);
        }

        /// <summary>
        /// Main builder. It validates the wing, derives the root quad and the tip section, and
        /// lofts them into a Solid3d that the caller must dispose. The returned volume comes from
        /// the solid's mass properties.
        /// </summary>
        public CulvertWingBuildResult Build(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertMouthSide mouthSide,
            bool leftWing,
            CulvertWingDefinition wing,
            double supportSlopeOutward,
            double bottomDrop,
            bool profileNormalMouthRoot)
        {
            if (section == null || section.OuterLoop == null) throw new ArgumentNullException(nameof(section));
            if (axis == null) throw new ArgumentNullException(nameof(axis));
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (wing == null) throw new ArgumentNullException(nameof(wing));
            // Disabled wings and non-parametric geometry sources are rejected before any geometry
            // is computed.
            if (!wing.Enabled) throw new InvalidOperationException("Kanat kapalı.");
            if (wing.GeometrySource != CulvertWingGeometrySource.Parametric)
                throw new NotSupportedException("Bu sürümde fiziksel 3D kanat için 'Parametrik' geometri kaynağını kullanın. Plan Polyline ve Civil Auto sonraki adımda bağlanacaktır.");

            double length = wing.Length.Value;
            if (length <= 1e-6) throw new InvalidOperationException("Kanat uzunluğu sıfırdan büyük olmalıdır.");
            double startThickness = ProfileStart(wing.ThicknessProfile, 0.50);
            double endThickness = ProfileEnd(wing.ThicknessProfile, 0.30);
            // Without a height profile, the start height defaults to the outer loop's full Z
            // extent, and the end height to the fixed fallback.
            double defaultStartHeight = ResolveDefaultWingStartHeight(section);
            double startHeight = ProfileStart(wing.HeightProfile, defaultStartHeight);
            double endHeight = ProfileEnd(wing.HeightProfile, 1.20);
            if (startThickness <= 1e-6 || endThickness <= 1e-6)
                throw new InvalidOperationException("Kanat et kalınlıkları sıfırdan büyük olmalıdır.");
            if (startHeight <= 1e-6 || endHeight <= 1e-6)
                throw new InvalidOperationException("Kanat yükseklikleri sıfırdan büyük olmalıdır.");
            // A negative drop is treated as zero, so the bottom is only ever lowered.
            bottomDrop = Math.Max(0.0, bottomDrop);


            // Outward direction for the current mouth side: at the Inlet (start
            // station) it is -axis, at the other end it is +axis.
            double mouthStation = mouthSide == CulvertMouthSide.Inlet ? 0.0 : axis.Length;
            CulvertStationFrame mouthFrame = CulvertStationFrame.Create(axis, profile, mouthStation);
            Vector3d outward = mouthSide == CulvertMouthSide.Inlet ? -mouthFrame.Along : mouthFrame.Along;
            outward = new Vector3d(outward.X, outward.Y, 0.0);
            if (outward.Length <= 1e-9) throw new InvalidOperationException("Kanat ağız doğrultusu hesaplanamadı.");
            outward = outward.GetNormal();
            Vector3d flowRight = new Vector3d(-outward.Y, outward.X, 0.0).GetNormal();
            Vector3d expectedLateral = leftWing ? flowRight : -flowRight;

            // The same boundary scan as in ResolveBodyRootBottomPoint; the two must stay
            // identical, because the outer root point is computed through that method.
            double leftMax = double.MaxValue, rightMax = double.MinValue, bottomZ = double.MaxValue;
            foreach (var v in section.OuterLoop.Vertices)
            {
                // L is axis-centered.
                double lOff = v.L - section.AxisL;
                if (lOff < leftMax) leftMax = lOff;
                if (lOff > rightMax) rightMax = lOff;
                if (v.Z < bottomZ) bottomZ = v.Z;
            }
            if (leftMax == double.MaxValue || rightMax == double.MinValue || bottomZ == double.MaxValue)
                throw new InvalidOperationException("Kanat kökü için menfez dış kesit sınırı okunamadı.");

            Vector3d frameTangent;
            Point3d frameOrigin;
            Vector3d frameLateral;
            Vector3d frameUp;
            // Given a default so that the variable is definitely assigned on the non-transported
            // branch, where it is not read.
            SweepMouthFrame3d mouthFrame3d = default(SweepMouthFrame3d);
            if (profileNormalMouthRoot)
            {
                mouthFrame3d = ResolveTransportedSweepMouthFrame(axis, profile, mouthSide);
                frameTangent = mouthFrame3d.Tangent;
                frameLateral = mouthFrame3d.Lateral;
                frameUp = mouthFrame3d.Up;
                frameOrigin = mouthFrame3d.Origin;
            }
            else
            {
                frameTangent = mouthFrame.Along;
                frameLateral = mouthFrame.Lateral;
                frameUp = Vector3d.ZAxis;
                frameOrigin = mouthFrame.Origin;
            }

            // Same side test as in ResolveBodyRootBottomPoint; any change here must be mirrored
            // there.
            Vector3d frameRight = new Vector3d(frameLateral.X, frameLateral.Y, 0.0);
            if (frameRight.Length <= 1e-9) frameRight = mouthFrame.Lateral;
            else frameRight = frameRight.GetNormal();
            double right = flowRight.DotProduct(frameRight);
            double xOff = leftWing ? (right >= 0.0 ? rightMax : leftMax) : (right >= 0.0 ? leftMax : rightMax);
            Point3d bodyRoot = frameOrigin + frameLateral * xOff + frameUp * (bottomZ - section.InvertZ);
            // The drop is applied along world Z, not frameUp, so it matches the vertical drop used
            // on the tip section.
            Point3d bodyRootWithBottomDrop = bodyRoot - Vector3d.ZAxis * bottomDrop;
            double angleRad = wing.AngleDeg.Value * Math.PI / 180.0;
            Vector3d wingSolidDir = outward * Math.Cos(angleRad) + expectedLateral * Math.Sin(angleRad);
            wingSolidDir = new Vector3d(wingSolidDir.X, wingSolidDir.Y, 0.0);
            if (wingSolidDir.Length <= 1e-9) throw new InvalidOperationException("Kanat doğrultusu hesaplanamadı.");
            wingSolidDir = wingSolidDir.GetNormal();
            Vector3d startEdgeLateral = new Vector3d(-wingSolidDir.Y, wingSolidDir.X, 0.0).GetNormal();
            double targetSign = startEdgeLateral.DotProduct(expectedLateral) >= 0.0 ? 1.0 : -1.0;
            Vector3d startEdgeOffset = startEdgeLateral * targetSign;

            // The centreline end of the wing lies length units from bodyRoot along the plan wing
            // direction, at bodyRoot's Z.
            Point3d centerRoot = bodyRoot + wingSolidDir * length;
            Point3d bodyIntersection = bodyRoot + startEdgeOffset * startThickness;
            Point3d outerStart = centerRoot + startEdgeOffset * endThickness;

            // Kanat kökü, gövde kök noktası ile kanat dış kenarının gövde ağız
            // düzlemini kestiği nokta arasında kurulan dörtgen kesittir.
            Point3d outerRoot = ResolveWingOuterRootBottomPoint(section, axis, profile, mouthSide, leftWing, wing, supportSlopeOutward, profileNormalMouthRoot);
            Point3d outerRootWithBottomDrop = outerRoot - Vector3d.ZAxis * bottomDrop;
            // Top corners rise along frameUp. When the root follows the tilted sweep frame they
            // lean with it, while the bottoms drop along world Z.
            Point3d bodyRootTop = bodyRoot + frameUp * startHeight;
            Point3d outerRootTop = outerRoot + frameUp * startHeight;

            Region startRegion = null;
            Region endRegion = null;
            Solid3d wingSolid = null;

            try
            {
                // Corners are given in loop order (bottom-inner, bottom-outer, top-outer,
                // top-inner), so the four lines close without crossing.
                startRegion = CreateRegionFromFourCorners(
                    bodyRootWithBottomDrop,
                    outerRootWithBottomDrop,
                    outerRootTop,
                    bodyRootTop);

                // The tip section is vertical, spans the end thickness from the centreline point
                // outward, and shares the support plane and bottom drop with the root.
                endRegion = CreateVerticalSectionOnSupportPlane(
                    centerRoot,
                    outerStart,
                    endHeight,
                    bodyRoot,
                    outward,
                    supportSlopeOutward,
                    bottomDrop);

                wingSolid = new Solid3d();
                wingSolid.SetDatabaseDefaults();

                // Default loft options, no guide curves and no path: the solid is a direct blend
                // between the two regions.
                LoftOptions loftOptions = new LoftOptions();

                wingSolid.CreateLoftedSolid(
                    new Entity[] { startRegion, endRegion },
                    new Entity[0],
                    (Entity)null,
                    loftOptions);

                // The volume is read while the local still owns the solid; clearing wingSolid
                // afterwards keeps the finally block from disposing the returned object.
                double vol = wingSolid.MassProperties.Volume;
                Solid3d result = wingSolid;
                wingSolid = null;

                return new CulvertWingBuildResult
                {
                    Solid = result,
                    Volume = vol,
                    BuildMethod = "PARAMETRIC_WING_LOFT_TRANSPORTED_SWEEP_END_FACE_MITER_V163"
                };
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // AutoCAD loft failures are rethrown with their ErrorStatus, and the original
                // exception is kept as the inner exception.
                throw new InvalidOperationException("Parametrik kanat 3D Solid üretilemedi (" + ex.ErrorStatus + "). Açı, uzunluk, et ve yükseklik değerlerini kontrol edin.", ex);
            }
            finally
            {
                // The regions are disposed on every path; the solid is disposed only if it was
                // never handed out.
                if (wingSolid != null) wingSolid.Dispose();
                if (startRegion != null) startRegion.Dispose();
                if (endRegion != null) endRegion.Dispose();
            }
        }


        /// <summary>
        /// Builds a vertical rectangle over the plan segment edge0Plan–edge1Plan. Its base lies on
        /// the support plane through mouthCenter, lowered by bottomDrop, and its top sits height
        /// above the support plane.
        /// </summary>
        private static Region CreateVerticalSectionOnSupportPlane(
            Point3d edge0Plan,
            Point3d edge1Plan,
            double height,
            Point3d mouthCenter,
            Vector3d outward,
            double supportSlopeOutward,
            double bottomDrop = 0.0)
        {
            if (edge0Plan.DistanceTo(edge1Plan) <= 1e-9)
                throw new InvalidOperationException("Kanat kesit genişliği sıfıra çok yakın.");

            // Each corner gets its own support Z, so on a sloped plane the bottom edge is inclined
            // while the sides stay vertical.
            Point3d e0 = WithSupportZ(edge0Plan, mouthCenter, outward, supportSlopeOutward);
            Point3d e1 = WithSupportZ(edge1Plan, mouthCenter, outward, supportSlopeOutward);

            Vector3d up = Vector3d.ZAxis;
            Point3d b0 = e0 - up * Math.Max(0.0, bottomDrop);
            Point3d b1 = e1 - up * Math.Max(0.0, bottomDrop);
            Point3d t1 = e1 + up * height;
            Point3d t0 = e0 + up * height;

            // The temporary lines are disposed in finally even if region creation throws; only the
            // created regions survive.
            DBObjectCollection objs = new DBObjectCollection();
            DBObjectCollection regions = null;
            try
            {
                objs.Add(new Line(b0, b1));
                objs.Add(new Line(b1, t1));
                objs.Add(new Line(t1, t0));
                objs.Add(new Line(t0, b0));
                regions = Region.CreateFromCurves(objs);
            }
            finally
            {
                foreach (DBObject o in objs) o.Dispose();
            }

            // Exactly one region is required. On any other count all created regions are disposed
            // before throwing.
            if (regions == null || regions.Count != 1)
            {
                if (regions != null) foreach (DBObject o in regions) o.Dispose();
                throw new InvalidOperationException("Kanat kesitinden tek bir Region üretilemedi.");
            }

            // Any extra regions are disposed; the first is returned and owned by the caller.
            Region result = regions[0] as Region;
            for (int i = 1; i < regions.Count; i++) regions[i].Dispose();
            if (result == null) throw new InvalidOperationException("Kanat Region'u oluşturulamadı.");
            return result;
        }

        /// <summary>
        /// Makes a region from four corners taken in order, closing the loop from p3 back to p0.
        /// The corners must be coplanar and in order around the quad for a single region to form.
        /// </summary>
        private static Region CreateRegionFromFourCorners(Point3d p0, Point3d p1, Point3d p2, Point3d p3)
        {
            Point3d[] pts = new Point3d[] { p0, p1, p2, p3 };
            DBObjectCollection objs = new DBObjectCollection();
            DBObjectCollection regions = null;
            try
            {
                for (int i = 0; i < pts.Length; i++)
                {
                    Point3d a = pts[i];
                    // The modulo wraps the last index to 0, and that closing edge gets the same
                    // zero-length check as the others.
                    Point3d b = pts[(i + 1) % pts.Length];
                    if (a.DistanceTo(b) <= 1e-9) throw new InvalidOperationException("Kanat kök kesitinde sıfıra yakın kenar oluştu.");
                    objs.Add(new Line(a, b));
                }
                regions = Region.CreateFromCurves(objs);
            }
            finally
            {
                foreach (DBObject o in objs) o.Dispose();
            }

            // Same ownership rule as the vertical section: every region is disposed on failure,
            // and the single result goes to the caller.
            if (regions == null || regions.Count != 1)
            {
                if (regions != null) foreach (DBObject o in regions) o.Dispose();
                throw new InvalidOperationException("3B ağız miter kanat kökünden tek bir Region üretilemedi.");
            }

            Region result = regions[0] as Region;
            for (int i = 1; i < regions.Count; i++) regions[i].Dispose();
            if (result == null) throw new InvalidOperationException("3B end-face miter kanat kök Region'u oluşturulamadı.");
            return result;
        }

        /// <summary>
        /// An orthonormal frame at a mouth of the 3D barrel path. Tangent runs along the path,
        /// Lateral is horizontal at the start, and Up is their cross product, kept non-downward.
        /// </summary>
        private struct SweepMouthFrame3d
        {
            public Point3d Origin;
            public Vector3d Tangent;
            public Vector3d Lateral;
            public Vector3d Up;
        }

        /// <summary>
        /// Computes the path frame at the start point, then for the outlet carries it segment by
        /// segment to the last point. This avoids the twist an independently built frame would have
        /// on a climbing, curving axis.
        /// </summary>
        private static SweepMouthFrame3d ResolveTransportedSweepMouthFrame(
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertMouthSide mouthSide)
        {
            if (axis == null) throw new ArgumentNullException(nameof(axis));
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (axis.Length <= 1e-9)
                throw new InvalidOperationException("Kanat SWEEP frame'i için menfez ekseni sıfıra çok yakın.");

            // Straight runs collapse to their endpoints, so a straight axis gives exactly two
            // points and the outlet frame equals the inlet frame with the last point as origin.
            List<Point3d> points = BuildSweepPathPoints(axis, profile);
            if (points.Count < 2)
                throw new InvalidOperationException("Kanat için 3B barrel SWEEP frame'i hesaplanamadı.");

            Vector3d tangent = points[1] - points[0];
            if (tangent.Length <= 1e-9)
                throw new InvalidOperationException("Kanat SWEEP başlangıç tangent'i sıfıra çok yakın.");
            tangent = tangent.GetNormal();

            // The lateral at station 0 fixes which way the lateral points; the outlet is reached
            // by transport, not by evaluating its own station.
            CulvertStationFrame mouthFrame = CulvertStationFrame.Create(axis, profile, 0.0);
            // Z × tangent is horizontal and perpendicular to the path: tangent (1,0,0) gives
            // (0,1,0), and then up = tangent × lateral = (0,0,1).
            Vector3d lateral = Vector3d.ZAxis.CrossProduct(tangent);
            if (lateral.Length <= 1e-9) lateral = mouthFrame.Lateral;
            else lateral = lateral.GetNormal();
            if (lateral.DotProduct(mouthFrame.Lateral) < 0.0) lateral = -lateral;

            Vector3d up = tangent.CrossProduct(lateral);
            if (up.Length <= 1e-9) up = Vector3d.ZAxis;
            else up = up.GetNormal();
            // Lateral and up are flipped together, which keeps the frame right-handed while making
            // up non-downward.
            if (up.DotProduct(Vector3d.ZAxis) < 0.0)
            {
                lateral = -lateral;
                up = -up;
            }

            // The inlet frame is the start frame, with its tangent pointing into the barrel.
            if (mouthSide == CulvertMouthSide.Inlet)
            {
                return new SweepMouthFrame3d
                {
                    Origin = points[0],
                    Tangent = tangent,
                    Lateral = lateral,
                    Up = up
                };
            }

            // Walks every segment after the first, rotating the lateral by the bend between
            // consecutive tangents.
            for (int i = 1; i < points.Count - 1; i++)
            {
                Vector3d segment = points[i + 1] - points[i];
                if (segment.Length <= 1e-9) continue;
                Vector3d nextTangent = segment.GetNormal();
                Vector3d transportedLateral = ParallelTransportVector(lateral, tangent, nextTangent);
                // Removes any component along the new tangent left by rounding. If nothing
                // remains, it falls back to a horizontal perpendicular and then to the previous
                // lateral.
                transportedLateral = transportedLateral - nextTangent * transportedLateral.DotProduct(nextTangent);
                if (transportedLateral.Length <= 1e-9)
                {
                    transportedLateral = Vector3d.ZAxis.CrossProduct(nextTangent);
                    if (transportedLateral.Length <= 1e-9) transportedLateral = lateral;
                }
                lateral = transportedLateral.GetNormal();
                Vector3d transportedUp = nextTangent.CrossProduct(lateral);
                if (transportedUp.Length <= 1e-9) transportedUp = up;
                else transportedUp = transportedUp.GetNormal();
                // Keeps up continuous from segment to segment; a reversal is undone by flipping
                // lateral and up together.
                if (transportedUp.DotProduct(up) < 0.0)
                {
                    lateral = -lateral;
                    transportedUp = -transportedUp;
                }
                tangent = nextTangent;
                up = transportedUp;
            }

            return new SweepMouthFrame3d
            {
                Origin = points[points.Count - 1],
                Tangent = tangent,
                Lateral = lateral,
                Up = up
            };
        }

        /// <summary>
        /// Samples the axis at its ends, at any break stations strictly inside, and at an even
        /// spacing of at most 0.25, lifting each sample to the profile elevation. For example, a
        /// length of 1.0 gives stations 0, 0.25, 0.5, 0.75 and 1.0, while a length of 0.1 gives
        /// only the two ends.
        /// </summary>
        private static List<Point3d> BuildSweepPathPoints(ICulvertAxisGeometry axis, ICulvertProfileGeometry profile)
        {
            List<double> stations = new List<double> { 0.0, axis.Length };
            ICulvertAxisBreakProvider breakProvider = axis as ICulvertAxisBreakProvider;
            // Break stations are used only when the axis offers them; those within 1e-7 of either
            // end are skipped, since the ends are already present.
            if (breakProvider != null && axis.Length > 2e-7)
            {
                foreach (double station in breakProvider.GetBreakStations(1e-7, axis.Length - 1e-7))
                {
                    if (station > 1e-7 && station < axis.Length - 1e-7) stations.Add(station);
                }
            }

            int intervals = Math.Max(1, (int)Math.Ceiling(axis.Length / 0.25));
            for (int i = 1; i < intervals; i++) stations.Add(axis.Length * i / intervals);

            // Sorting and then merging stations closer than 1e-7 keeps break stations that land on
            // grid stations from producing duplicate points.
            stations.Sort();
            List<double> unique = new List<double>();
            foreach (double s in stations)
            {
                if (unique.Count == 0 || Math.Abs(s - unique[unique.Count - 1]) > 1e-7)
                    unique.Add(s);
            }

            List<Point3d> pathPoints = new List<Point3d>();
            foreach (double station in unique)
            {
                Point2d pl = axis.GetPoint(station);
                AddSweepPointSimplified(pathPoints, new Point3d(pl.X, pl.Y, profile.GetElevation(station)));
            }
            return pathPoints;
        }

        /// <summary>
        /// Rotates vector by the minimal rotation taking oldTangent onto newTangent, about their
        /// cross product and by the angle between them. Parallel tangents return the vector
        /// unchanged; opposite tangents get a half-turn about a perpendicular axis.
        /// </summary>
        private static Vector3d ParallelTransportVector(Vector3d vector, Vector3d oldTangent, Vector3d newTangent)
        {
            Vector3d t0 = oldTangent.GetNormal();
            Vector3d t1 = newTangent.GetNormal();
            // The cosine is clamped to [-1, 1] so rounding cannot push it out of range.
            double cos = Math.Max(-1.0, Math.Min(1.0, t0.DotProduct(t1)));
            Vector3d cross = t0.CrossProduct(t1);
            double sinLength = cross.Length;
            if (sinLength <= 1e-10)
            {
                if (cos >= 0.0) return vector;
                // For opposite tangents any perpendicular axis will do: one perpendicular to Z is
                // tried first, then one perpendicular to X. If both vanish, the vector is simply
                // negated.
                Vector3d axis = t0.CrossProduct(Vector3d.ZAxis);
                if (axis.Length <= 1e-9) axis = t0.CrossProduct(Vector3d.XAxis);
                if (axis.Length <= 1e-9) return -vector;
                return RotateAroundAxis(vector, axis.GetNormal(), Math.PI);
            }

            Vector3d rotationAxis = cross * (1.0 / sinLength);
            // Atan2 of the sine and cosine gives an angle in [0, π] that stays accurate near 0 and
            // π.
            double angle = Math.Atan2(sinLength, cos);
            return RotateAroundAxis(vector, rotationAxis, angle);
        }

        /// <summary>
        /// Rodrigues' rotation: rotating X by π/2 about Z gives Y. The axis is normalized here, so
        /// callers may pass any non-zero length.
        /// </summary>
        private static Vector3d RotateAroundAxis(Vector3d vector, Vector3d axis, double angle)
        {
            Vector3d k = axis.GetNormal();
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            return vector * cos
                + k.CrossProduct(vector) * sin
                + k * (k.DotProduct(vector) * (1.0 - cos));
        }


        /// <summary>
        /// Builds the same simplified sweep path as BuildSweepPathPoints. It returns the unit
        /// direction of the first segment for the inlet and of the last segment for the outlet,
        /// without any frame transport.
        /// </summary>
        private static Vector3d ResolveSweepMouthTangent(
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertMouthSide mouthSide)
        {
            if (axis == null) throw new ArgumentNullException(nameof(axis));
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (axis.Length <= 1e-9)
                throw new InvalidOperationException("Kanat ağız tangent'i için menfez ekseni sıfıra çok yakın.");

            List<double> stations = new List<double> { 0.0, axis.Length };
            ICulvertAxisBreakProvider breakProvider = axis as ICulvertAxisBreakProvider;
            if (breakProvider != null && axis.Length > 2e-7)
            {
                foreach (double station in breakProvider.GetBreakStations(1e-7, axis.Length - 1e-7))
                {
                    if (station > 1e-7 && station < axis.Length - 1e-7) stations.Add(station);
                }
            }

            int intervals = Math.Max(1, (int)Math.Ceiling(axis.Length / 0.25));
            for (int i = 1; i < intervals; i++) stations.Add(axis.Length * i / intervals);

            stations.Sort();
            List<double> unique = new List<double>();
            foreach (double s in stations)
            {
                if (unique.Count == 0 || Math.Abs(s - unique[unique.Count - 1]) > 1e-7)
                    unique.Add(s);
            }

            List<Point3d> pathPoints = new List<Point3d>();
            foreach (double station in unique)
            {
                Point2d pl = axis.GetPoint(station);
                Point3d p = new Point3d(pl.X, pl.Y, profile.GetElevation(station));
                AddSweepPointSimplified(pathPoints, p);
            }

            if (pathPoints.Count < 2)
                throw new InvalidOperationException("Kanat için 3B barrel ağız tangent'i hesaplanamadı.");

            // At the outlet the tangent points out of the barrel, so its sign convention differs
            // from the inlet, where it points inward.
            Vector3d tangent = mouthSide == CulvertMouthSide.Inlet
                ? pathPoints[1] - pathPoints[0]
                : pathPoints[pathPoints.Count - 1] - pathPoints[pathPoints.Count - 2];
            if (tangent.Length <= 1e-9)
                throw new InvalidOperationException("Kanat için 3B barrel ağız tangent'i sıfıra çok yakın.");
            return tangent.GetNormal();
        }
        /// <summary>
        /// Appends a path point while dropping near-duplicates and collinear middle points. For
        /// example, (0,0,0), (1,0,0), then candidate (2,0,0) removes (1,0,0) and leaves (0,0,0),
        /// (2,0,0).
        /// </summary>
        private static void AddSweepPointSimplified(List<Point3d> points, Point3d candidate)
        {
            if (points.Count == 0)
            {
                points.Add(candidate);
                return;
            }

            // A candidate within 1e-8 of the last point is ignored.
            if (candidate.DistanceTo(points[points.Count - 1]) <= 1e-8) return;
            // The loop keeps removing the last point while it lies on a straight run between its
            // predecessor and the candidate, so a whole collinear run collapses to its two ends.
            while (points.Count >= 2)
            {
                Point3d a = points[points.Count - 2];
                Point3d b = points[points.Count - 1];
                Vector3d ab = b - a;
                Vector3d bc = candidate - b;
                if (ab.Length <= 1e-10 || bc.Length <= 1e-10)
                {
                    points.RemoveAt(points.Count - 1);
                    continue;
                }
                double dot = ab.GetNormal().DotProduct(bc.GetNormal());
                double cross = ab.CrossProduct(bc).Length / Math.Max(1e-12, ab.Length * bc.Length);
                // Both tests must pass: the direction must continue (dot near 1), not reverse, and
                // the normalized cross product must be negligible.
                if (dot > 0.999999999 && cross < 1e-8)
                {
                    points.RemoveAt(points.Count - 1);
                    continue;
                }
                break;
            }
            points.Add(candidate);
        }

        /// <summary>
        /// Builds a horizontal perpendicular to the tangent, oriented like referenceLateral, and
        /// returns tangent × that perpendicular. The result is the section's up vector, kept
        /// non-downward.
        /// </summary>
        private static Vector3d ResolveSweepSectionUp(Vector3d tangent, Vector3d referenceLateral)
        {
            Vector3d t = tangent.GetNormal();
            Vector3d up = Vector3d.ZAxis.CrossProduct(t);
            if (up.Length <= 1e-9) up = referenceLateral;
            else up = up.GetNormal();
            if (up.DotProduct(referenceLateral) < 0.0) up = -up;

            Vector3d n = t.CrossProduct(up);
            if (n.Length <= 1e-9) n = Vector3d.ZAxis;
            else n = n.GetNormal();
            if (n.DotProduct(Vector3d.ZAxis) < 0.0) n = -n;
            return n;
        }

        /// <summary>
        /// Intersects a line with a plane by the parametric formula t = −(w·n)/(d·n). For example,
        /// the point (0,0,1) with direction (0,0,−1) against the plane z = 0 gives t = 1 and the
        /// hit (0,0,0).
        /// </summary>
        private static Point3d IntersectLineWithPlane3d(
            Point3d linePoint,
            Vector3d lineDirection,
            Point3d planePoint,
            Vector3d planeNormal)
        {
            Vector3d n = planeNormal.GetNormal();
            double denom = lineDirection.DotProduct(n);
            if (Math.Abs(denom) <= 1e-9)
                throw new InvalidOperationException("Kanat dış kenarı gövde ağız düzlemine paralel. 3B end-face miter birleşimi hesaplanamıyor.");
            Vector3d w = linePoint - planePoint;
            double t = -w.DotProduct(n) / denom;
            Point3d hit = linePoint + lineDirection * t;
            // The hit is projected back onto the plane along the normal to remove rounding error
            // left by the division.
            Vector3d h = hit - planePoint;
            double distance = h.DotProduct(n);
            return hit - n * distance;
        }

        /// <summary>
        /// Keeps X and Y and sets Z on the support plane. Only the plan distance along outward
        /// counts: a point 2 outward with slope 0.05 gets mouthCenter.Z + 0.1, and sideways offsets
        /// do not change Z.
        /// </summary>
        private static Point3d WithSupportZ(Point3d point, Point3d mouthCenter, Vector3d outward, double supportSlopeOutward)
        {
            Vector3d rel = point - mouthCenter;
            double xOutward = rel.X * outward.X + rel.Y * outward.Y;
            return new Point3d(point.X, point.Y, mouthCenter.Z + xOutward * supportSlopeOutward);
        }

        /// <summary>
        /// The default start height is the outer loop's Z extent. Missing vertices, all-null
        /// vertices or a flat loop fall back to the fixed value.
        /// </summary>
        private static double ResolveDefaultWingStartHeight(CulvertSectionDefinition section)
        {
            if (section == null || section.OuterLoop == null || section.OuterLoop.Vertices == null || section.OuterLoop.Vertices.Count == 0)
                return 4.80;

            double minZ = double.MaxValue;
            double maxZ = double.MinValue;
            foreach (CulvertSectionVertex v in section.OuterLoop.Vertices)
            {
                if (v == null) continue;
                minZ = Math.Min(minZ, v.Z);
                maxZ = Math.Max(maxZ, v.Z);
            }

            if (maxZ == double.MinValue || minZ == double.MaxValue) return 4.80;
            double inferred = maxZ - minZ;
            return inferred > 1e-6 ? inferred : 4.80;
        }

        /// <summary>
        /// These helpers read the first or last profile value, so intermediate profile points have
        /// no effect on the wing geometry.
        /// </summary>
        private static double ProfileStart(List<CulvertWingProfilePoint> points, double fallback)
        {
            return points != null && points.Count > 0 ? points[0].Value : fallback;
        }

        private static double ProfileEnd(List<CulvertWingProfilePoint> points, double fallback)
        {
            return points != null && points.Count > 0 ? points[points.Count - 1].Value : fallback;
        }
    }
}
