/*
 * Builds a concrete apron slab at one culvert mouth, spanning between the left and right wing
 * walls. Build places a station frame at the inlet (distance 0) or the outlet (axis length), reads
 * the lateral extent of the culvert's outer section, and asks BuildOuterEdge for the plan corners
 * of each wing from its angle, length and thickness. The four inner wing corners form a
 * quadrilateral footprint, which ValidateFootprint checks for zero area or self-crossing.
 * CreateHorizontalRegion then turns the footprint into a Region at the mouth elevation, and that
 * Region is extruded downward by the apron thickness. The returned Solid3d belongs to the caller,
 * and the temporary Region is always disposed.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using _valmeTia.MenfezModulu.Core;

namespace _valmeTia.MenfezModulu.Geometry
{
    public sealed class CulvertApronGenerator
    {
        /// <summary>
        /// Both wings must be enabled and parametric, and the apron must be enabled with a positive
        /// thickness; otherwise the method throws before any geometry is created.
        /// </summary>
        public CulvertApronBuildResult Build(
            CulvertSectionDefinition section,
            ICulvertAxisGeometry axis,
            ICulvertProfileGeometry profile,
            CulvertMouthDefinition mouth)
        {
            if (section == null || section.OuterLoop == null) throw new ArgumentNullException("section");
            if (axis == null) throw new ArgumentNullException("axis");
            if (profile == null) throw new ArgumentNullException("profile");
            if (mouth == null) throw new ArgumentNullException("mouth");
            if (!mouth.ApronEnabled) throw new InvalidOperationException("Radye/apron kapalı.");
            if (mouth.ApronThickness <= 1e-6) throw new InvalidOperationException("Radye/apron kalınlığı sıfırdan büyük olmalıdır.");
            if (mouth.LeftWing == null || !mouth.LeftWing.Enabled || mouth.RightWing == null || !mouth.RightWing.Enabled)
            {
                throw new InvalidOperationException("Otomatik kanatlar arası radye/apron için sol ve sağ kanat birlikte aktif olmalıdır.");
            }
            if (mouth.LeftWing.GeometrySource != CulvertWingGeometrySource.Parametric ||
                mouth.RightWing.GeometrySource != CulvertWingGeometrySource.Parametric)
            {
                throw new NotSupportedException("Bu sürümde otomatik radye/apron, iki kanat da Parametrik olduğunda üretilebilir.");
            }

            double station = mouth.Side == CulvertMouthSide.Inlet ? 0.0 : axis.Length;
            CulvertStationFrame frame = CulvertStationFrame.Create(axis, profile, station);
            // Outward points away from the culvert body: opposite to the axis direction at the
            // inlet and along it at the outlet.
            Vector3d outward = mouth.Side == CulvertMouthSide.Inlet ? -frame.Along : frame.Along;
            outward = new Vector3d(outward.X, outward.Y, 0).GetNormal();
            // mouthLeft is outward rotated 90° counterclockwise in plan, which is the left-hand
            // side for someone facing out of the mouth.
            Vector3d mouthLeft = new Vector3d(-outward.Y, outward.X, 0).GetNormal();

            double minRelL = double.MaxValue;
            double maxRelL = double.MinValue;
            double bottom = double.MaxValue;
            // Vertex L values are taken relative to the section axis, so minRelL and maxRelL are
            // the outer section's signed lateral edges; for example, -2.5 and +3.0.
            foreach (CulvertSectionVertex v in section.OuterLoop.Vertices)
            {
                double rel = v.L - section.AxisL;
                if (rel < minRelL) minRelL = rel;
                if (rel > maxRelL) maxRelL = rel;
                if (v.Z < bottom) bottom = v.Z;
            }
            // A loop with no vertices leaves the sentinel values unchanged, and that case is
            // reported here instead of producing infinite offsets.
            if (minRelL == double.MaxValue || maxRelL == double.MinValue || bottom == double.MaxValue)
            {
                throw new InvalidOperationException("Menfez dış kesit sınırı okunamadı.");
            }

            // The slab top sits at the profile elevation at the mouth, and the slab grows downward
            // from there.
            double initialElevation = frame.Origin.Z;
            Point3d outerOrigin = new Point3d(frame.Origin.X, frame.Origin.Y, initialElevation);
            WingOuterEdge left = BuildOuterEdge(frame, outward, mouthLeft, outerOrigin, minRelL, maxRelL, true, mouth.LeftWing);
            WingOuterEdge right = BuildOuterEdge(frame, outward, mouthLeft, outerOrigin, minRelL, maxRelL, false, mouth.RightWing);

            // The points run out along the left wing's inner face and back along the right wing's
            // inner face, so the quadrilateral closes without crossing as long as the wings do not
            // cross each other.
            Point3d[] footprint = new Point3d[]
            {
                new Point3d(left.StartInner.X, left.StartInner.Y, initialElevation),
                new Point3d(left.EndInner.X, left.EndInner.Y, initialElevation),
                new Point3d(right.EndInner.X, right.EndInner.Y, initialElevation),
                new Point3d(right.StartInner.X, right.StartInner.Y, initialElevation),
            };
            ValidateFootprint(footprint);

            Region region = null;
            Solid3d solid = null;
            try
            {
                region = CreateHorizontalRegion(footprint, initialElevation);
                solid = new Solid3d();
                solid.SetDatabaseDefaults();
                // The extrusion direction is negative Z, so the footprint elevation becomes the
                // top face and the bottom lies ApronThickness below it.
                solid.CreateExtrudedSolid(region, -Vector3d.ZAxis * mouth.ApronThickness, new SweepOptions());
                double volume = solid.MassProperties.Volume;
                // Clearing solid hands ownership to the result, so the finally block does not
                // dispose the returned object; on any failure, solid is still set and gets
                // disposed.
                Solid3d result = solid;
                solid = null;
                return new CulvertApronBuildResult
                {
                    Solid = result,
                    Volume = volume,
                    BuildMethod = "AUTO_BETWEEN_WINGS_APRON_EXTRUDE"
                };
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                throw new InvalidOperationException(
                    "Kanatlar dahil radye/apron Solid3d üretilemedi (" + ex.ErrorStatus +
                    "). Kanat açı/uzunluklarını ve apron kalınlığını kontrol edin.", ex);
            }
            finally
            {
                if (solid != null) solid.Dispose();
                if (region != null) region.Dispose();
            }
        }

        /// <summary>
        /// Plan corners of one wing wall at its start (next to the culvert) and its end; Build
        /// reads only the inner pair.
        /// </summary>
        private struct WingOuterEdge
        {
            public Point3d StartInner;
            public Point3d EndInner;
            public Point3d StartOuter;
            public Point3d EndOuter;
        }

        private static WingOuterEdge BuildOuterEdge(
            CulvertStationFrame frame,
            Vector3d outward,
            Vector3d mouthLeft,
            Point3d mouthCenter,
            double minRelL,
            double maxRelL,
            bool leftWing,
            CulvertWingDefinition wing)
        {
            double length = wing.Length.Value;
            if (length <= 1e-6)
                throw new InvalidOperationException((leftWing ? "Sol" : "Sağ") + " kanat uzunluğu sıfırdan büyük olmalıdır.");
            // The first and last thickness profile values give the wall thickness at the start and
            // end, defaulting to 0.50 and 0.30 when the profile has no points.
            double startThickness = ProfileStart(wing.ThicknessProfile, 0.50);
            double endThickness = ProfileEnd(wing.ThicknessProfile, 0.30);
            if (startThickness <= 1e-6 || endThickness <= 1e-6)
                throw new InvalidOperationException((leftWing ? "Sol" : "Sağ") + " kanat et kalınlıkları sıfırdan büyük olmalıdır.");

            // sideDir points away from the culvert centreline toward this wing's side of the
            // mouth.
            Vector3d sideDir = leftWing ? mouthLeft : -mouthLeft;
            // At the outlet, outward equals Along, so mouthLeft equals Lateral and side is
            // positive; at the inlet, mouthLeft is -Lateral. The same wing therefore takes its
            // offset from the opposite section edge at each end. For example, with L from -2.5 to
            // +3.0, the left wing starts 3.0 out at the outlet and 2.5 out at the inlet.
            double side = mouthLeft.DotProduct(frame.Lateral);
            double innerRelL;
            if (leftWing)
                innerRelL = side >= 0.0 ? maxRelL : -minRelL;
            else
                innerRelL = side >= 0.0 ? -minRelL : maxRelL;
            // Negative offsets are clamped to zero, which places the wing start on the axis point
            // when the section lies entirely on one side.
            innerRelL = Math.Max(0.0, innerRelL);

            Point3d startCenter = mouthCenter + sideDir * innerRelL;
            double angleRad = wing.AngleDeg.Value * Math.PI / 180.0;
            // An angle of 0 points the wing straight outward, and larger angles flare it toward
            // sideDir; for example, at 30° the direction is outward × 0.866 + sideDir × 0.5.
            Vector3d wingDir = outward * Math.Cos(angleRad) + sideDir * Math.Sin(angleRad);
            wingDir = new Vector3d(wingDir.X, wingDir.Y, 0);
            if (wingDir.Length <= 1e-9) throw new InvalidOperationException("Kanat doğrultusu hesaplanamadı.");
            wingDir = wingDir.GetNormal();
            Point3d endCenter = startCenter + wingDir * length;

            Vector3d thicknessDir = new Vector3d(-wingDir.Y, wingDir.X, 0).GetNormal();
            // toleft picks the sign so that the outer corners move toward sideDir (away from the
            // opening) and the inner corners move toward the opening, with the wall thickness
            // split equally about the wing centreline.
            double toleft = thicknessDir.DotProduct(sideDir) >= 0.0 ? 1.0 : -1.0;
            Point3d startOuter = startCenter + thicknessDir * (toleft * startThickness * 0.5);
            Point3d endOuter = endCenter + thicknessDir * (toleft * endThickness * 0.5);
            Point3d startInner = startCenter - thicknessDir * (toleft * startThickness * 0.5);
            Point3d endInner = endCenter - thicknessDir * (toleft * endThickness * 0.5);

            return new WingOuterEdge
            {
                StartInner = startInner,
                EndInner = endInner,
                StartOuter = startOuter,
                EndOuter = endOuter,
            };
        }

        /// <summary>
        /// The polyline exists only inside the using block and is disposed there; a clone of it is
        /// what goes to Region.CreateFromCurves, and that clone is disposed in the finally block
        /// whether region creation succeeds or fails.
        /// </summary>
        private static Region CreateHorizontalRegion(Point3d[] pts, double elevation)
        {
            using (Polyline pl = new Polyline(pts.Length))
            {
                for (int i = 0; i < pts.Length; i++)
                    pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0.0, 0.0, 0.0);
                pl.Closed = true;
                pl.Elevation = elevation;
                pl.Normal = Vector3d.ZAxis;

                DBObjectCollection curves = new DBObjectCollection();
                DBObject clone = pl.Clone() as DBObject;
                if (clone == null) throw new InvalidOperationException("Radye/apron footprint'i klonlanamadı.");
                curves.Add(clone);
                DBObjectCollection regions = null;
                try
                {
                    regions = Region.CreateFromCurves(curves);
                }
                finally
                {
                    foreach (DBObject obj in curves) obj.Dispose();
                }
                // Anything other than exactly one region is rejected, and every region produced is
                // disposed before throwing.
                if (regions == null || regions.Count != 1)
                {
                    if (regions != null) foreach (DBObject obj in regions) obj.Dispose();
                    throw new InvalidOperationException("Radye/apron footprint'inden tek bir Region üretilemedi.");
                }
                Region region = regions[0] as Region;
                for (int i = 1; i < regions.Count; i++) regions[i].Dispose();
                if (region == null) throw new InvalidOperationException("Radye/apron Region'u oluşturulamadı.");
                return region;
            }
        }

        /// <summary>
        /// The shoelace sum gives twice the signed area, so a value near zero means collinear or
        /// collapsed corners. Each pair of opposite edges is then tested for a proper crossing: the
        /// two wing faces (0-1 and 2-3) and the far and mouth edges (1-2 and 3-0). Such a crossing
        /// produces a bow-tie shape.
        /// </summary>
        private static void ValidateFootprint(Point3d[] pts)
        {
            if (pts == null || pts.Length < 4) throw new InvalidOperationException("Radye/apron footprint'i yetersiz.");
            double area = 0.0;
            for (int i = 0; i < pts.Length; i++)
            {
                Point3d a = pts[i];
                Point3d b = pts[(i + 1) % pts.Length];
                area += a.X * b.Y - b.X * a.Y;
            }
            if (Math.Abs(area) <= 1e-8) throw new InvalidOperationException("Radye/apron footprint alanı sıfıra çok yakın.");
            if (SegmentsIntersect2d(pts[0], pts[1], pts[2], pts[3]) || SegmentsIntersect2d(pts[1], pts[2], pts[3], pts[0]))
            {
                throw new InvalidOperationException("Radye/apron footprint'i kendi üzerinde kesişiyor. Kanat açılarını kontrol edin.");
            }
        }

        /// <summary>
        /// A crossing counts only when each segment's endpoints lie strictly on opposite sides of
        /// the other segment, beyond a 1e-10 tolerance, so touching or collinear segments return
        /// false.
        /// </summary>
        private static bool SegmentsIntersect2d(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            double o1 = Orient(a, b, c);
            double o2 = Orient(a, b, d);
            double o3 = Orient(c, d, a);
            double o4 = Orient(c, d, b);
            return (((o1 > 1e-10 && o2 < -1e-10) || (o1 < -1e-10 && o2 > 1e-10)) &&
                    ((o3 > 1e-10 && o4 < -1e-10) || (o3 < -1e-10 && o4 > 1e-10)));
        }

        /// <summary>
        /// Z component of (b-a)×(c-a): positive when c lies to the left of the line from a to b,
        /// negative when it lies to the right.
        /// </summary>
        private static double Orient(Point3d a, Point3d b, Point3d c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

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
