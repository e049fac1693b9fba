/*
 * Compares each pair of bottom zones once and finds the collinear, overlapping pieces of their
 * boundaries. It samples both bottoms at the middle of the first piece. If they differ by more
 * than the elevation tolerance, it records one transition from the higher zone to the lower,
 * classified by the resolver. For each shared piece it adds two points to the upper edge, two to
 * the lower edge and two to a guide line at mean height. SharedEdge finds the pieces, and
 * PointInPolygon picks which side of a piece the lower zone lies on.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using _valmeTia.KaziModelleyici.Core;

namespace _valmeTia.KaziModelleyici.Geometry
{
    /// <summary>
    /// Finds where two bottom zones share boundary and their bottoms differ in height, and records the
    /// transition between them: a slope where the plan distance allows it, otherwise a step whose lower edge
    /// sits the step's plan width inside the lower zone.
    /// </summary>
    public sealed class TransitionTopologyEngine
    {
        private readonly TransitionResolver _resolver = new TransitionResolver();

        public void Build(ExcavationGroupModel model, ExcavationSettings settings)
        {
            model.Transitions.Clear();
            // A PlanIntersectionTolerance of 0.001 gives 0.1. The 1e-5 floor keeps the tolerance
            // positive when the setting is zero or negative.
            double tol = Math.Max(settings.PlanIntersectionTolerance * 100.0, 1e-5);
            var zones = model.BottomZones;
            for (int i = 0; i < zones.Count; i++)
                for (int j = i + 1; j < zones.Count; j++)
                {
                    List<Point2d> shared = SharedEdge(zones[i].Boundary, zones[j].Boundary, tol);
                    if (shared.Count < 2 || zones[i].BottomElevationResolver == null || zones[j].BottomElevationResolver == null) continue;
                    // Only the first shared piece's midpoint is sampled. It decides the heights,
                    // which zone is high and the kind for every piece of this pair.
                    Point2d mid = new Point2d((shared[0].X + shared[1].X) / 2, (shared[0].Y + shared[1].Y) / 2);
                    double zi = zones[i].BottomElevationResolver(mid), zj = zones[j].BottomElevationResolver(mid);
                    if (Math.Abs(zi - zj) <= settings.ElevationTolerance) continue;
                    ExcavationPlanZone high = zi > zj ? zones[i] : zones[j], low = zi > zj ? zones[j] : zones[i];
                    // The floor keeps the ratio positive when the slope is zero or negative.
                    // RequiredSlopeDistance is dz·hv, e.g. 2 × 1.5 = 3.
                    double hv = Math.Max(0.000001, high.DominantSlopeHorizontalPerVertical);
                    double dz = Math.Abs(zi - zj);
                    var t = new ExcavationTransition
                    {
                        Kind = _resolver.Classify(0.0, zi, zj, hv),
                        FromZoneId = high.Id,
                        ToZoneId = low.Id,
                        BottomPlanDistance = 0.0,
                        AvailableSlopeDistance = 0.0,
                        RequiredSlopeDistance = dz * hv,
                        ElevationDifference = dz
                    };
                    // Non-step transitions get a width of zero, so in plan their lower edge lies
                    // on the shared line.
                    t.StepPlanWidth = t.Kind == ExcavationTransitionKind.Step ? _resolver.ResolveStepWidth(zi, zj, settings) : 0.0;
                    t.ResolutionMode = t.Kind == ExcavationTransitionKind.Step ? "STEP_AT_SHARED_EDGE" : "DIRECT_SLOPE";
                    // shared is a flat list of start/end pairs, hence the step of two.
                    for (int k = 0; k + 1 < shared.Count; k += 2)
                    {
                        Point2d a = shared[k], b = shared[k + 1];
                        Vector2d d = (b - a).GetNormal();
                        Vector2d n = new Vector2d(-d.Y, d.X);
                        Point2d m = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                        // n starts as the left normal of a→b. A probe point tol·10 off the piece's
                        // midpoint (1.0 when tol is 0.1) tests whether that side is inside the low
                        // zone; if it isn't, n is flipped.
                        if (!PointInPolygon(m + n * (tol * 10), low.Boundary)) n = -n;
                        foreach (Point2d p in new[] { a, b })
                        {
                            Point2d q = p + n * t.StepPlanWidth;
                            t.UpperEdge.Add(new Point3d(p.X, p.Y, high.BottomElevationResolver(p)));
                            // The low zone's height is sampled at the shared-edge point p but
                            // placed at the offset point q. The upper and lower edges grow in
                            // step, two points per piece.
                            t.LowerEdge.Add(new Point3d(q.X, q.Y, low.BottomElevationResolver(p)));
                            t.GuideLine.Add(new Point3d(p.X, p.Y, (high.BottomElevationResolver(p) + low.BottomElevationResolver(p)) / 2));
                        }
                    }
                    model.Transitions.Add(t);
                }
        }

        /// <summary>The pieces (pairs of points) where an edge of one loop lies along an edge of the other.</summary>
        private static List<Point2d> SharedEdge(IList<Point2d> a, IList<Point2d> b, double tol)
        {
            var result = new List<Point2d>();
            for (int i = 0; i < a.Count; i++)
            {
                Point2d a1 = a[i], a2 = a[(i + 1) % a.Count];
                Vector2d ad = a2 - a1; double len = ad.Length;
                if (len <= tol) continue;
                Vector2d u = ad / len;
                for (int j = 0; j < b.Count; j++)
                {
                    Point2d b1 = b[j], b2 = b[(j + 1) % b.Count];
                    // A cross product with the unit direction is the perpendicular distance from
                    // a's line. Both ends of b's edge must lie within tol of that line.
                    if (Math.Abs(Cross(u, b1 - a1)) > tol || Math.Abs(Cross(u, b2 - a1)) > tol) continue;
                    double t1 = (b1 - a1).DotProduct(u), t2 = (b2 - a1).DotProduct(u);
                    // Projects b's edge onto a's edge and clips it to [0, len]. For a from (0,0)
                    // to (10,0) and b from (12,0) to (4,0): t1=12, t2=4, lo=4, hi=10, giving the
                    // piece (4,0)–(10,0).
                    double lo = Math.Max(0.0, Math.Min(t1, t2)), hi = Math.Min(len, Math.Max(t1, t2));
                    if (hi - lo <= tol) continue;
                    result.Add(a1 + u * lo);
                    result.Add(a1 + u * hi);
                }
            }
            return result;
        }

        private static double Cross(Vector2d u, Vector2d v) => u.X * v.Y - u.Y * v.X;

        private static bool PointInPolygon(Point2d p, IList<Point2d> poly)
        {
            bool inside = false;
            // Even-odd ray cast toward +X. Because j trails i, the closing edge is tested too. The
            // Y test skips horizontal edges before the division.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }
    }
}
