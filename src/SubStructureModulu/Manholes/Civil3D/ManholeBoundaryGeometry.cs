/*
 * Models a manhole component outline in block-definition coordinates, either as a circle or as a
 * point loop, and finds where a pipe approaching from a world point meets it.
 * TryResolveOuterBoundaryPoint first gets a world reference point from
 * TryGetBoundaryReferencePoint and aims a unit direction from it toward the approach point. For a
 * circle it steps out by the scaled radius; for a loop it casts a ray against every transformed
 * edge through TryIntersectRaySegment and keeps the nearest hit. Work is done in flat XY, and only
 * the final target gets the caller's Z. On failure the methods return false, and the resolver also
 * supplies reason text.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Manholes.Civil3D
{
    internal sealed class ManholeBoundaryPoint2
    {
        internal double X;
        internal double Y;

        internal ManholeBoundaryPoint2()
        {
        }

        internal ManholeBoundaryPoint2(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    internal sealed class ManholeBoundaryGeometry
    {
        /// <summary>
        /// Kind selects which data applies: the circle fields for Circle, and Points for Polyline.
        /// </summary>
        internal ManholeBoundaryGeometryKind Kind;
        internal double CircleCenterX;
        internal double CircleCenterY;
        internal double CircleRadius;
        /// <summary>
        /// Points are block-definition coordinates in loop order, with the closing edge implied.
        /// The resolver skips null entries.
        /// </summary>
        internal readonly List<ManholeBoundaryPoint2> Points = new List<ManholeBoundaryPoint2>();

        /// <summary>
        /// A Circle needs a radius above 1e-9, and a Polyline needs at least 3 entries. Null
        /// entries count here, so the resolver rechecks after skipping them. Any other Kind is
        /// invalid.
        /// </summary>
        internal bool IsValid
        {
            get
            {
                if (Kind == ManholeBoundaryGeometryKind.Circle)
                    return CircleRadius > 1e-9;

                return Kind == ManholeBoundaryGeometryKind.Polyline &&
                       Points != null &&
                       Points.Count >= 3;
            }
        }
    }

    internal static class ManholeConnectionGeometryResolver
    {
        internal static bool TryGetBoundaryReferencePoint(BlockReference br, ManholeBoundaryGeometry boundary, out Point3d referencePoint)
        {
            referencePoint = Point3d.Origin;
            if (br == null || boundary == null || !boundary.IsValid) return false;

            if (boundary.Kind == ManholeBoundaryGeometryKind.Circle)
            {
                Point3d localCenter = new Point3d(boundary.CircleCenterX, boundary.CircleCenterY, 0.0);
                Point3d worldCenter = localCenter.TransformBy(br.BlockTransform);
                referencePoint = new Point3d(worldCenter.X, worldCenter.Y, 0.0);
                return true;
            }

            if (boundary.Kind == ManholeBoundaryGeometryKind.Polyline)
            {
                // Takes the plain average of the transformed vertices, not the area centroid, so
                // repeated vertices weigh more. For example, the square (0,0),(2,0),(2,2),(0,2)
                // with an identity transform gives (1,1).
                double sumX = 0.0;
                double sumY = 0.0;
                int count = 0;

                for (int i = 0; i < boundary.Points.Count; i++)
                {
                    ManholeBoundaryPoint2 p = boundary.Points[i];
                    if (p == null) continue;

                    Point3d local = new Point3d(p.X, p.Y, 0.0);
                    Point3d world = local.TransformBy(br.BlockTransform);
                    sumX += world.X;
                    sumY += world.Y;
                    count++;
                }

                // The count is taken after skipping nulls, so a loop with fewer than 3 real points
                // fails here even if IsValid passed.
                if (count < 3) return false;

                referencePoint = new Point3d(sumX / count, sumY / count, 0.0);
                return true;
            }

            return false;
        }

        internal static bool TryResolveOuterBoundaryPoint(
            BlockReference br,
            ManholeBoundaryGeometry boundary,
            Point3d approachPoint,
            double targetZ,
            out Point3d targetPoint,
            out string reason)
        {
            targetPoint = Point3d.Origin;
            reason = null;

            if (br == null)
            {
                reason = "Baca BlockReference NULL.";
                return false;
            }

            if (boundary == null || !boundary.IsValid)
            {
                reason = "Component sınırı geçersiz.";
                return false;
            }

            Point3d referencePoint;
            if (!TryGetBoundaryReferencePoint(br, boundary, out referencePoint))
            {
                reason = "Component referans noktası çözülemedi.";
                return false;
            }

            // Aims from the reference point toward the approach point. If they coincide it aims
            // from the insertion point instead, and failing that it uses +X, so the direction is
            // always a usable unit vector.
            Vector2d direction = new Vector2d(approachPoint.X - referencePoint.X, approachPoint.Y - referencePoint.Y);
            if (direction.Length < 1e-9)
            {
                direction = new Vector2d(approachPoint.X - br.Position.X, approachPoint.Y - br.Position.Y);
            }

            if (direction.Length < 1e-9)
                direction = new Vector2d(1.0, 0.0);

            direction = direction.GetNormal();

            if (boundary.Kind == ManholeBoundaryGeometryKind.Circle)
            {
                Point3d localCenter = new Point3d(boundary.CircleCenterX, boundary.CircleCenterY, 0.0);
                Point3d worldCenter = localCenter.TransformBy(br.BlockTransform);
                Point2d center2 = new Point2d(worldCenter.X, worldCenter.Y);

                // The local radius is scaled by the mean of the absolute X and Y scale factors;
                // for example, scales 2 and 2 turn radius 0.6 into 1.2. A zero mean falls back to
                // 1. Rotation does not affect the radius.
                double scaleX = Math.Abs(br.ScaleFactors.X);
                double scaleY = Math.Abs(br.ScaleFactors.Y);
                double uniformScale = (scaleX + scaleY) * 0.5;
                if (uniformScale <= 1e-12) uniformScale = 1.0;

                double transformedRadius = boundary.CircleRadius * uniformScale;
                if (transformedRadius <= 1e-9)
                {
                    reason = "Circle yarıçapı geçersiz.";
                    return false;
                }

                // The target is the world centre plus direction times radius. For example, centre
                // (10,0), radius 1.2 and approach (20,0) give (11.2,0).
                Point2d targetPoint2 = center2 + direction.MultiplyBy(transformedRadius);
                targetPoint = new Point3d(targetPoint2.X, targetPoint2.Y, targetZ);
                return true;
            }

            List<Point2d> worldPoly = new List<Point2d>();
            for (int i = 0; i < boundary.Points.Count; i++)
            {
                ManholeBoundaryPoint2 p = boundary.Points[i];
                if (p == null) continue;

                Point3d world = new Point3d(p.X, p.Y, 0.0).TransformBy(br.BlockTransform);
                worldPoly.Add(new Point2d(world.X, world.Y));
            }

            if (worldPoly.Count < 3)
            {
                reason = "Polyline component sınırında yeterli nokta yok.";
                return false;
            }

            // The ray starts at the reference point. Because direction is a unit vector, t is the
            // distance along the ray, and the smallest t is the first edge crossed. In the square
            // example, approach (5,1) gives direction (1,0); edge (2,0)-(2,2) is hit at t = 1,
            // giving (2,1), while the left edge would need t = −1 and is rejected.
            Point2d origin = new Point2d(referencePoint.X, referencePoint.Y);
            double bestT = double.PositiveInfinity;
            Point2d bestPoint = Point2d.Origin;
            bool found = false;

            for (int i = 0; i < worldPoly.Count; i++)
            {
                Point2d a = worldPoly[i];
                Point2d b = worldPoly[(i + 1) % worldPoly.Count];

                double t;
                Point2d hit;
                if (!TryIntersectRaySegment(origin, direction, a, b, out t, out hit))
                    continue;

                if (t < -1e-9) continue;

                if (t < bestT)
                {
                    bestT = t;
                    bestPoint = hit;
                    found = true;
                }
            }

            if (!found)
            {
                reason = "Boru yaklaşım doğrultusu component sınırıyla kesişmedi.";
                return false;
            }

            targetPoint = new Point3d(bestPoint.X, bestPoint.Y, targetZ);
            return true;
        }

        /// <summary>
        /// Solves p + t·r = q + u·s with 2D cross products: t = (q−p)×s / (r×s) and u = (q−p)×r /
        /// (r×s). A parallel or collinear edge (|r×s| &lt; 1e-12) gives no hit. The ray accepts t ≥
        /// 0 and u in [0,1], both within 1e-9, so segment endpoints count as hits.
        /// </summary>
        private static bool TryIntersectRaySegment(
            Point2d p,
            Vector2d r,
            Point2d q,
            Point2d q2,
            out double rayT,
            out Point2d hit)
        {
            rayT = 0.0;
            hit = Point2d.Origin;

            Vector2d s = q2 - q;
            double denom = Cross(r, s);
            if (Math.Abs(denom) < 1e-12)
                return false;

            Vector2d qp = q - p;
            double t = Cross(qp, s) / denom;
            double u = Cross(qp, r) / denom;

            if (t < -1e-9 || u < -1e-9 || u > 1.0 + 1e-9)
                return false;

            rayT = t;
            hit = p + r.MultiplyBy(t);
            return true;
        }

        /// <summary>
        /// This is the Z component of the 3D cross product; its sign tells whether b turns left or
        /// right of a, and zero means parallel.
        /// </summary>
        private static double Cross(Vector2d a, Vector2d b)
        {
            return (a.X * b.Y) - (a.Y * b.X);
        }
    }
}
