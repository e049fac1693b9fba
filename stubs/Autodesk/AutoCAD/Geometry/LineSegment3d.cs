// Stand-in for AutoCAD's LineSegment3d (real math).
namespace Autodesk.AutoCAD.Geometry
{
    public class LineSegment3d : Curve3d
    {
        private readonly Point3d _start, _end;
        public LineSegment3d(Point3d start, Point3d end) { _start = start; _end = end; }
        public override Point3d StartPoint => _start;
        public override Point3d EndPoint => _end;
        public double Length => _start.DistanceTo(_end);
        public Point3d MidPoint => new Point3d((_start.X + _end.X) / 2, (_start.Y + _end.Y) / 2, (_start.Z + _end.Z) / 2);
    }
}
