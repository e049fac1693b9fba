/*
 * Builds the concrete apron (base slab) at one culvert mouth as an AutoCAD Solid3d. A station
 * frame is taken at station 0 for the inlet or at the axis length for the outlet, and it yields
 * horizontal outward and left vectors. It also yields a mouth centre set at the bottom of the
 * outer section. A custom plan footprint, stored in mouth-local coordinates, is tessellated,
 * tilted by the outward slope, turned into a Region and extruded downward by the apron thickness.
 * The automatic path instead derives an edge for each parametric wing and lofts a vertical
 * thickness section at the wing roots to one at the wing ends. Temporary curves and regions are
 * disposed in finally blocks, and the returned solid belongs to the caller.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Geometry;

namespace _valmeTia.MenfezModulu.Services {
    public sealed partial class CulvertAssemblyBuildService {
        private static Solid3d BuildApronSolidInline(CulvertSectionDefinition section, ICulvertAxisGeometry axis, ICulvertProfileGeometry profile, CulvertMouthDefinition mouth, bool profileNormalMouthRoot) {
            if (section == null || section.OuterLoop == null) throw new ArgumentNullException("section");
            if (axis == null) throw new ArgumentNullException("axis");
            if (profile == null) throw new ArgumentNullException("profile");
            if (mouth == null) throw new ArgumentNullException("mouth");
            if (!mouth.ApronEnabled) throw new InvalidOperationException("Apron/taban betonu kapalı.");
            if (mouth.ApronThickness <= 1e-6) throw new InvalidOperationException("Apron/taban betonu kalınlığı sıfırdan büyük olmalıdır.");
            // The mouth station is where the frame is sampled: 0 for the inlet, the full axis
            // length for every other side.
            double mouthStation = mouth.Side == CulvertMouthSide.Inlet ? 0.0 : axis.Length;
            CulvertStationFrame frame = CulvertStationFrame.Create(axis, profile, mouthStation);
            // Along points into the culvert at the inlet, so it is negated there; Z is then
            // dropped so that all plan offsets below are horizontal.
            Vector3d outward = mouth.Side == CulvertMouthSide.Inlet ? -frame.Along : frame.Along;
            outward = new Vector3d(outward.X, outward.Y, 0.0);
            // A vertical Along vector would leave a zero plan vector, and GetNormal could not give
            // a direction.
            if (outward.Length <= 1e-9) throw new InvalidOperationException("Apron ağız doğrultusu hesaplanamadı.");
            outward = outward.GetNormal();
            // mouthLeft is outward turned 90° counterclockwise in plan, e.g. outward (1,0,0) gives
            // left (0,1,0).
            Vector3d mouthLeft = new Vector3d(-outward.Y, outward.X, 0.0).GetNormal();
            double mouthBottomZ = ResolveWingBottomElevationAtMouth(section, frame);
            Point3d mouthCenter = new Point3d(frame.Origin.X, frame.Origin.Y, mouthBottomZ);
            // The slope is a rise per unit of horizontal distance along outward, e.g. 0.02 means 2
            // cm up per metre away from the mouth.
            double supportSlopeOutward = ResolveApronOutwardSlope(axis, profile, mouth, mouthStation);

            if (mouth.ApronFootprintSource == CulvertApronFootprintSource.CustomPlanPolyline) {
                CulvertFootprintDefinition fp = mouth.ApronCustomFootprint;
                if (fp == null || fp.Vertices == null || fp.Vertices.Count < 3)
                    throw new InvalidOperationException("Apron için seçilmiş kapalı plan polyline dış sınırı bulunamadı.");
                // Local X runs along outward, Y along mouthLeft, and heights follow the outward
                // slope from mouthCenter.
                List<Point3d> customPoints = BuildApronWorldPoints(fp, mouthCenter, outward, mouthLeft, supportSlopeOutward);
                if (customPoints.Count < 3) throw new InvalidOperationException("Apron footprint'i yetersiz.");
                Region customApronRegion = null;
                Solid3d customApronSolid = null;
                try {
                    customApronRegion = CreateRegionFromClosedPointLoop(customPoints, "Apron");
                    customApronSolid = new Solid3d();
                    customApronSolid.SetDatabaseDefaults();
                    // The extrusion runs downward, so the footprint is the slab's top surface and
                    // the thickness hangs below it.
                    customApronSolid.CreateExtrudedSolid(customApronRegion, -Vector3d.ZAxis * mouth.ApronThickness, new SweepOptions());
                    // Clearing the local before returning keeps the finally block from disposing
                    // the solid handed to the caller.
                    Solid3d customResult = customApronSolid;
                    customApronSolid = null;
                    return customResult;
                } catch (Autodesk.AutoCAD.Runtime.Exception ex) {
                    throw new InvalidOperationException("Apron/taban betonu Solid3d üretilemedi (" + ex.ErrorStatus.ToString() + "). Footprint, eğim ve kalınlık değerlerini kontrol edin.", ex);
                } finally {
                    if (customApronSolid != null) customApronSolid.Dispose();
                    if (customApronRegion != null) customApronRegion.Dispose();
                }
            }

            // The automatic apron is bounded by both wings, so either wing missing or disabled
            // stops the build.
            if (mouth.LeftWing == null || !mouth.LeftWing.Enabled || mouth.RightWing == null || !mouth.RightWing.Enabled)
                throw new InvalidOperationException("Otomatik apron için sol ve sağ kanat birlikte aktif olmalıdır.");
            if (mouth.LeftWing.GeometrySource != CulvertWingGeometrySource.Parametric || mouth.RightWing.GeometrySource != CulvertWingGeometrySource.Parametric)
                throw new NotSupportedException("Otomatik apron için iki kanadın da Parametrik olması gerekir.");

            // Collects the range of outer-loop offsets measured from the section axis; an empty
            // loop leaves the sentinels untouched and trips the check below.
            double minL = double.MaxValue;
            double maxL = double.MinValue;
            foreach (CulvertSectionVertex vertex in section.OuterLoop.Vertices) {
                double rel = vertex.L - section.AxisL;
                minL = Math.Min(minL, rel);
                maxL = Math.Max(maxL, rel);
            }
            if (minL == double.MaxValue || maxL == double.MinValue) throw new InvalidOperationException("Menfez dış kesit sınırı okunamadı.");

            // The boolean picks the wing side (true for left), and the forward extension lengthens
            // both wing edges equally.
            InlineApronWingOuterEdge leftWing = BuildInlineApronOuterEdge(section, axis, profile, mouth.Side, profileNormalMouthRoot, frame, outward, mouthLeft, mouthCenter, supportSlopeOutward, minL, maxL, true, mouth.LeftWing, mouth.ApronForwardExtension);
            InlineApronWingOuterEdge rightWing = BuildInlineApronOuterEdge(section, axis, profile, mouth.Side, profileNormalMouthRoot, frame, outward, mouthLeft, mouthCenter, supportSlopeOutward, minL, maxL, false, mouth.RightWing, mouth.ApronForwardExtension);

            return BuildAutoApronSolidFromWingEdges(leftWing, rightWing, mouth.ApronThickness);
        }

        /// <summary>
        /// The root section joins the two wings' inner start points and the end section joins their
        /// inner end points. Lofting these gives a slab that follows the wings' splay and the
        /// support slope. The slab spans only between the inner edges.
        /// </summary>
        private static Solid3d BuildAutoApronSolidFromWingEdges(InlineApronWingOuterEdge left, InlineApronWingOuterEdge right, double thickness) {
            if (thickness <= 1e-6) throw new InvalidOperationException("Apron/taban betonu kalınlığı sıfırdan büyük olmalıdır.");
            Region rootRegion = null;
            Region endRegion = null;
            Solid3d resultSolid = null;
            try {
                rootRegion = CreateVerticalThicknessRegion(left.StartInner, right.StartInner, thickness, "Apron kök");
                endRegion = CreateVerticalThicknessRegion(left.EndInner, right.EndInner, thickness, "Apron uç");
                resultSolid = new Solid3d();
                resultSolid.SetDatabaseDefaults();
                // The loft uses the two sections only, with no guide curves and no path.
                resultSolid.CreateLoftedSolid(new Entity[] { rootRegion, endRegion }, new Entity[0], null, new LoftOptions());
                Solid3d returned3d = resultSolid;
                resultSolid = null;
                return returned3d;
            } catch (Autodesk.AutoCAD.Runtime.Exception ex) {
                throw new InvalidOperationException("AUTO_FROM_WINGS apron 3B loft üretilemedi (" + ex.ErrorStatus.ToString() + ").", ex);
            } finally {
                if (resultSolid != null) resultSolid.Dispose();
                if (rootRegion != null) rootRegion.Dispose();
                if (endRegion != null) endRegion.Dispose();
            }
        }

        /// <summary>
        /// The loop runs inner start, outer start, outer end, inner end, so it walks around the
        /// strip under one wing. It is then extruded downward by thickness. AutoCAD errors are not
        /// wrapped here.
        /// </summary>
        private static Solid3d CreateWingSupportPadSolid(InlineApronWingOuterEdge wing, double thickness, string label) {
            Region region = null;
            Solid3d solid = null;
            try {
                List<Point3d> pts = new List<Point3d> { wing.StartInner, wing.StartOuter, wing.EndOuter, wing.EndInner };
                region = CreateRegionFromClosedPointLoop(pts, label);
                solid = new Solid3d();
                solid.SetDatabaseDefaults();
                solid.CreateExtrudedSolid(region, -Vector3d.ZAxis * thickness, new SweepOptions());
                Solid3d returned = solid;
                solid = null;
                return returned;
            } finally {
                if (solid != null) solid.Dispose();
                if (region != null) region.Dispose();
            }
        }

        /// <summary>
        /// Forms a rectangle in the vertical plane through two top points, e.g. leftTop (0,2,10),
        /// rightTop (0,-2,10.2) and thickness 0.3 give bottoms at Z 9.7 and 9.9. Unlike
        /// CreateRegionFromClosedPointLoop, a near-zero edge throws, which happens when the two top
        /// points coincide in plan.
        /// </summary>
        private static Region CreateVerticalThicknessRegion(Point3d leftTop, Point3d rightTop, double thickness, string label) {
            Point3d rightBottom = rightTop - Vector3d.ZAxis * thickness;
            Point3d leftBottom = leftTop - Vector3d.ZAxis * thickness;
            Point3d[] pts = new Point3d[] { leftTop, rightTop, rightBottom, leftBottom };
            DBObjectCollection curves = new DBObjectCollection();
            DBObjectCollection regions = null;
            try {
                for (int i = 0; i < pts.Length; i++) {
                    Point3d a = pts[i];
                    Point3d b = pts[(i + 1) % pts.Length];
                    if (a.DistanceTo(b) <= 1e-9) throw new InvalidOperationException(label + " kesitinde sıfıra yakın kenar oluştu.");
                    curves.Add(new Line(a, b));
                }
                // The Line objects are only temporary inputs and are disposed whether region
                // creation succeeds or throws.
                regions = Region.CreateFromCurves(curves);
            } finally {
                foreach (DBObject obj in curves) obj.Dispose();
            }
            // Exactly one region must come back; any other count disposes what was made before
            // throwing.
            if (regions == null || regions.Count != 1) {
                if (regions != null) {
                    foreach (DBObject obj in regions) obj.Dispose();
                }
                throw new InvalidOperationException(label + " kesitinden tek Region üretilemedi.");
            }
            Region result = regions[0] as Region;
            // Extra entries are disposed; this loop does not run, since the check above allows
            // only one region.
            for (int i = 1; i < regions.Count; i++) regions[i].Dispose();
            if (result == null) throw new InvalidOperationException(label + " Region'u oluşturulamadı.");
            return result;
        }

        /// <summary>
        /// Takes the lowest outer-loop vertex, measures it from the section's InvertZ, and applies
        /// that drop to the frame origin. For example InvertZ 0, lowest vertex -0.25 and origin Z
        /// 100 give 99.75. A missing or empty loop, or one with only null vertices, falls back to
        /// the origin Z.
        /// </summary>
        private static double ResolveWingBottomElevationAtMouth(CulvertSectionDefinition section, CulvertStationFrame frame) {
            if (section == null || section.OuterLoop == null || section.OuterLoop.Vertices == null || section.OuterLoop.Vertices.Count == 0) return frame.Origin.Z;
            double minZ = double.MaxValue;
            foreach (CulvertSectionVertex v in section.OuterLoop.Vertices) {
                if (v == null) continue;
                if (v.Z < minZ) minZ = v.Z;
            }
            if (minZ == double.MaxValue) return frame.Origin.Z;
            return frame.Origin.Z + (minZ - section.InvertZ);
        }

        private static double ResolveApronOutwardSlope(ICulvertAxisGeometry axis, ICulvertProfileGeometry profile, CulvertMouthDefinition mouth, double mouthStation) {
            if (mouth.ApronSlopeMode == CulvertApronSlopeMode.Horizontal) return 0.0;
            // The manual value is a percentage, so 2 becomes 0.02.
            if (mouth.ApronSlopeMode == CulvertApronSlopeMode.Manual) return mouth.ApronManualSlopePercent / 100.0;
            // The sample step is 0.1% of the axis length, clamped to 0.001..0.1, e.g. a 50 m axis
            // gives 0.05 and a 200 m axis hits the 0.1 cap. At either end one sample clamps to the
            // axis, so the difference becomes one-sided.
            double step = Math.Max(0.001, Math.Min(0.1, axis.Length * 0.001));
            double s1 = Math.Max(0.0, mouthStation - step);
            double s2 = Math.Min(axis.Length, mouthStation + step);
            // Guards a near-zero-length axis where both samples collapse to the same station.
            if (s2 - s1 <= 1e-9) return 0.0;
            double inward = (profile.GetElevation(s2) - profile.GetElevation(s1)) / (s2 - s1);
            // Profile grade is measured with increasing station, which points into the culvert at
            // the inlet. The sign is therefore flipped there: a 1% rising profile gives -0.01 at
            // the inlet and 0.01 at the outlet.
            return mouth.Side == CulvertMouthSide.Inlet ? -inward : inward;
        }

        /// <summary>
        /// Does the inverse of the plan mapping in BuildApronWorldPoints by projecting the world
        /// offset onto outward and mouthLeft. Z drops out because both vectors are horizontal. The
        /// vertex is stored as a straight segment and appended to footprint.Vertices.
        /// </summary>
        private static void AddApronLocalVertex(CulvertFootprintDefinition footprint, Point3d world, Point3d mouthCenter, Vector3d outward, Vector3d mouthLeft) {
            Vector3d d = world - mouthCenter;
            footprint.Vertices.Add(new CulvertPlanVertex { X = d.DotProduct(outward), Y = d.DotProduct(mouthLeft), Bulge = 0.0 });
        }

        /// <summary>
        /// A local point (3,1) with slope -0.02 lands 3 units outward and 1 unit left of
        /// mouthCenter, 0.06 below it. Only MouthLocal footprints are accepted.
        /// </summary>
        private static List<Point3d> BuildApronWorldPoints(CulvertFootprintDefinition footprint, Point3d mouthCenter, Vector3d outward, Vector3d mouthLeft, double slope) {
            if (footprint.CoordinateMode != CulvertFootprintCoordinateMode.MouthLocal) throw new NotSupportedException("Apron custom footprint'i MouthLocal koordinatında saklanmalıdır.");
            List<Point2d> points2 = TessellatePlanFootprint(footprint.Vertices);
            List<Point3d> result = new List<Point3d>();
            foreach (Point2d p in points2) {
                Point3d world = mouthCenter + outward * p.X + mouthLeft * p.Y + Vector3d.ZAxis * (p.X * slope);
                result.Add(world);
            }
            return result;
        }

        /// <summary>
        /// Fits a plane that has the given outward slope and passes through both wing roots, then
        /// places the footprint on it. Subtracting the outward rise gives each root's height on the
        /// X = 0 line. Those two heights fix a cross slope and the height at Y = 0. For example
        /// leftBase 10.0 at Y 2 and rightBase 9.8 at Y -2 give slopeY 0.05 and 9.9 at the centre.
        /// </summary>
        private static List<Point3d> BuildApronWorldPointsFromWingRoots(CulvertFootprintDefinition footprint, Point3d mouthCenter, Vector3d outward, Vector3d mouthLeft, double outwardSlope, Point3d leftRoot, Point3d rightRoot) {
            if (footprint.CoordinateMode != CulvertFootprintCoordinateMode.MouthLocal) throw new NotSupportedException("Apron custom footprint'i MouthLocal koordinatında saklanmalıdır.");

            Vector3d leftRel = leftRoot - mouthCenter;
            Vector3d rightRel = rightRoot - mouthCenter;

            // Plan-only dot products, so the roots' Z offsets do not leak into the local X and Y.
            double leftX = leftRel.X * outward.X + leftRel.Y * outward.Y;
            double leftY = leftRel.X * mouthLeft.X + leftRel.Y * mouthLeft.Y;
            double rightX = rightRel.X * outward.X + rightRel.Y * outward.Y;
            double rightY = rightRel.X * mouthLeft.X + rightRel.Y * mouthLeft.Y;

            double leftBase = leftRoot.Z - outwardSlope * leftX;
            double rightBase = rightRoot.Z - outwardSlope * rightX;

            double slopeY = 0.0;
            double zAtMouthCenter;
            // When both roots share the same local Y, no cross slope can be found, and their base
            // heights are averaged.
            if (Math.Abs(rightY - leftY) > 1e-9) {
                slopeY = (rightBase - leftBase) / (rightY - leftY);
                zAtMouthCenter = leftBase - slopeY * leftY;
            } else {
                zAtMouthCenter = 0.5 * (leftBase + rightBase);
            }

            List<Point2d> points2 = TessellatePlanFootprint(footprint.Vertices);
            List<Point3d> result = new List<Point3d>();

            foreach (Point2d p in points2) {
                Point3d horizontal = mouthCenter + outward * p.X + mouthLeft * p.Y;
                // Height is linear in local X and Y, so every point lies on one plane, as a single
                // Region needs.
                double z = zAtMouthCenter + outwardSlope * p.X + slopeY * p.Y;
                result.Add(new Point3d(horizontal.X, horizontal.Y, z));
            }

            return result;
        }

        /// <summary>
        /// Walks the vertices as a closed loop in which each vertex's bulge describes the segment
        /// to the next vertex. A straight edge contributes only its start point, while an arc
        /// contributes its start plus intermediate points; the end point comes from the next edge.
        /// Fewer than three vertices return an empty list.
        /// </summary>
        private static List<Point2d> TessellatePlanFootprint(List<CulvertPlanVertex> vertices) {
            List<Point2d> result = new List<Point2d>();
            if (vertices == null || vertices.Count < 3) return result;
            for (int i = 0; i < vertices.Count; i++) {
                CulvertPlanVertex a = vertices[i];
                CulvertPlanVertex b = vertices[(i + 1) % vertices.Count];
                Point2d p1 = new Point2d(a.X, a.Y);
                Point2d p2 = new Point2d(b.X, b.Y);
                double bulge = a.Bulge;
                if (Math.Abs(bulge) <= 1e-10 || p1.GetDistanceTo(p2) <= 1e-10) {
                    result.Add(p1);
                    continue;
                }
                // Bulge is the tangent of a quarter of the arc angle, so a bulge of 1 is a
                // semicircle (π) and negative bulge sweeps clockwise.
                double includedAngle = 4.0 * Math.Atan(bulge);
                Vector2d chord = p2 - p1;
                double chordLength = chord.Length;
                Vector2d normal = new Vector2d(-chord.Y, chord.X).GetNormal();
                Point2d mid = new Point2d((p1.X + p2.X) * 0.5, (p1.Y + p2.Y) * 0.5);
                // Gives the signed offset from the chord midpoint to the arc centre along the
                // chord's left normal. For example chord 2 and bulge 0.4142 (a 90° arc) put the
                // centre 1.0 from the midpoint with radius √2. A bulge of 1 puts the centre on the
                // midpoint.
                double signedSagitta = chordLength * (1.0 - bulge * bulge) / (4.0 * bulge);
                Point2d center = mid + normal * signedSagitta;
                double radius = center.GetDistanceTo(p1);
                double startAngle = Math.Atan2(p1.Y - center.Y, p1.X - center.X);
                // Each piece spans at most 10°, with at least two, e.g. 90° gives 9 pieces and a
                // semicircle 18.
                int segments = Math.Max(2, (int)Math.Ceiling(Math.Abs(includedAngle) / (Math.PI / 18.0)));
                for (int seg = 0; seg < segments; seg++) {
                    // seg stops before segments, so the arc's end point is left to the next edge.
                    double a2 = startAngle + includedAngle * ((double)seg / segments);
                    result.Add(new Point2d(center.X + radius * Math.Cos(a2), center.Y + radius * Math.Sin(a2)));
                }
            }
            return result;
        }

        /// <summary>
        /// Near-zero edges are skipped rather than rejected, so repeated consecutive points are
        /// tolerated. Region.CreateFromCurves still needs the remaining lines to form one closed
        /// planar loop.
        /// </summary>
        private static Region CreateRegionFromClosedPointLoop(List<Point3d> pts, string label) {
            if (pts == null || pts.Count < 3) throw new InvalidOperationException(label + " footprint'i yetersiz.");
            DBObjectCollection curves = new DBObjectCollection();
            DBObjectCollection regions = null;
            try {
                for (int i = 0; i < pts.Count; i++) {
                    Point3d a = pts[i];
                    Point3d b = pts[(i + 1) % pts.Count];
                    if (a.DistanceTo(b) <= 1e-9) continue;
                    curves.Add(new Line(a, b));
                }
                regions = Region.CreateFromCurves(curves);
            } finally {
                foreach (DBObject obj in curves) obj.Dispose();
            }
            if (regions == null || regions.Count != 1) {
                if (regions != null) {
                    foreach (DBObject obj in regions) obj.Dispose();
                }
                throw new InvalidOperationException(label + " footprint'inden tek bir Region üretilemedi.");
            }
            Region result = regions[0] as Region;
            for (int i = 1; i < regions.Count; i++) regions[i].Dispose();
            if (result == null) throw new InvalidOperationException(label + " Region'u oluşturulamadı.");
            return result;
        }

        private static InlineApronWingOuterEdge BuildInlineApronOuterEdge(
            CulvertSectionDefinition section, ICulvertAxisGeometry axis, ICulvertProfileGeometry profile,
            CulvertMouthSide mouthSide, bool profileNormalMouthRoot, CulvertStationFrame frame, Vector3d outward, Vector3d mouthLeft, Point3d mouthCenter,
            double supportSlopeOutward, double minRelL, double maxRelL, bool leftWing, CulvertWingDefinition wing, double forwardExtension = 0.0) {
            // A negative forward extension is ignored, never shortening the wing.
            double length = wing.Length.Value + Math.Max(0.0, forwardExtension);
            if (length <= 1e-6) throw new InvalidOperationException((leftWing ? "Sol" : "Sağ") + " kanat uzunluğu sıfırdan büyük olmalıdır.");
            double rootThickness = InlineProfileStart(wing.ThicknessProfile, 0.5);
            double tipThickness = InlineProfileEnd(wing.ThicknessProfile, 0.3);
            // Only tipThickness shapes the edge built here; both values must still be positive.
            if (rootThickness <= 1e-6 || tipThickness <= 1e-6) throw new InvalidOperationException((leftWing ? "Sol" : "Sağ") + " kanat et kalınlıkları sıfırdan büyük olmalıdır.");

            Vector3d sideDir = leftWing ? mouthLeft : -mouthLeft;
            Point3d innerStart = CulvertWingGenerator.ResolveBodyRootBottomPoint(section, axis, profile, mouthSide, leftWing, profileNormalMouthRoot);
            Point3d mountingStart = innerStart;
            // An angle of 0 runs the wing straight outward and 90° runs it along sideDir; 45°
            // gives about 0.707 of each.
            double angle = wing.AngleDeg.Value * Math.PI / 180.0;
            Vector3d wingDir = outward * Math.Cos(angle) + sideDir * Math.Sin(angle);
            wingDir = new Vector3d(wingDir.X, wingDir.Y, 0.0);
            if (wingDir.Length <= 1e-9) throw new InvalidOperationException("Kanat doğrultusu hesaplanamadı.");
            wingDir = wingDir.GetNormal();
            // The perpendicular to the wing is flipped when needed so it points toward the wing's
            // own side, and tip thickness is laid off that way.
            Vector3d outwardWingDir = new Vector3d(-wingDir.Y, wingDir.X, 0.0).GetNormal();
            double outwardSign = outwardWingDir.DotProduct(sideDir) >= 0.0 ? 1.0 : -1.0;
            Vector3d thicknessDir = outwardWingDir * outwardSign;

            // The outer root point comes from the wing generator with the same support slope and
            // root-choice flag, so the pad meets the wing's base.
            Point3d outerRootBottom = CulvertWingGenerator.ResolveWingOuterRootBottomPoint(section, axis, profile, mouthSide, leftWing, wing, supportSlopeOutward, profileNormalMouthRoot);
            Point3d innerStart2 = mountingStart;
            Point3d innerEnd = mountingStart + wingDir * length;
            // The end height is recomputed on the support plane through the mounting point. Only
            // the horizontal distance along outward changes Z, e.g. a 5 m wing at 45° moves 3.54
            // outward and rises 0.071 at slope 0.02.
            Point3d innerEnd2 = new Point3d(innerEnd.X, innerEnd.Y, mountingStart.Z + ((innerEnd.X - mountingStart.X) * outward.X + (innerEnd.Y - mountingStart.Y) * outward.Y) * supportSlopeOutward);
            Point3d outerEnd = innerEnd + thicknessDir * tipThickness;
            Point3d outerEnd2 = new Point3d(outerEnd.X, outerEnd.Y, mountingStart.Z + ((outerEnd.X - mountingStart.X) * outward.X + (outerEnd.Y - mountingStart.Y) * outward.Y) * supportSlopeOutward);

            return new InlineApronWingOuterEdge {
                StartInner = innerStart2, EndInner = innerEnd2,
                StartOuter = outerRootBottom, EndOuter = outerEnd2,
                WingDirection = wingDir, OutsideWidth = thicknessDir
            };
        }

        /// <summary>
        /// Solves the line-plane intersection with t = -((P - Q)·n)/(d·n), then subtracts any
        /// leftover offset along planeNormal to snap the point onto the plane. A direction almost
        /// parallel to the plane throws instead.
        /// </summary>
        private static Point3d IntersectLineWithMouthPlane(Point3d linePoint, Vector3d lineDirection, Point3d planePoint, Vector3d planeNormal) {
            double denom = lineDirection.DotProduct(planeNormal);
            if (Math.Abs(denom) <= 1e-8) throw new InvalidOperationException("Kanat doğrultusu ağız düzlemine çok yakın. Apron/kanat kök birleşimi hesaplanamıyor.");
            Vector3d fromPlane = linePoint - planePoint;
            double planeT = -fromPlane.DotProduct(planeNormal) / denom;
            Point3d onPlane = linePoint + lineDirection * planeT;
            Vector3d delta = onPlane - planePoint;
            double distToPlane = delta.DotProduct(planeNormal);
            return onPlane - planeNormal * distToPlane;
        }
    }
}
