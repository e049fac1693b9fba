// Stand-in for AutoCAD's PointOnCurve3d: a point found on a curve.
namespace Autodesk.AutoCAD.Geometry
{
    public class PointOnCurve3d
    {
        public PointOnCurve3d(Point3d point) { Point = point; }
        public Point3d Point { get; }
    }
}
