// Stand-in for AutoCAD's Line3d: an unbounded line through two points (real math).
namespace Autodesk.AutoCAD.Geometry
{
    public class Line3d : Curve3d
    {
        private readonly Point3d _a, _b;
        public Line3d(Point3d point1, Point3d point2) { _a = point1; _b = point2; }
        public override Point3d StartPoint => _a;
        public override Point3d EndPoint => _b;

        /// <summary>The foot of the perpendicular from the point (beyond the two points too).</summary>
        public PointOnCurve3d GetClosestPointTo(Point3d point)
        {
            var d = _b - _a;
            double l2 = d.DotProduct(d);
            double t = l2 == 0 ? 0 : (point - _a).DotProduct(d) / l2;
            return new PointOnCurve3d(_a + d * t);
        }
    }
}
