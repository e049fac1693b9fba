// Stand-in for AutoCAD's Line2d: an unbounded line through two points.
namespace Autodesk.AutoCAD.Geometry
{
    public class Line2d
    {
        public Line2d(Point2d point1, Point2d point2) { PointOnLine = point1; Direction = (point2 - point1).GetNormal(); }
        public Point2d PointOnLine { get; }
        public Vector2d Direction { get; }
    }
}
