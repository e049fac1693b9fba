// Stand-in for AutoCAD's Curve2d: a 2D geometric curve (no database object).
namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Curve2d
    {
        public abstract Point2d StartPoint { get; }
        public abstract Point2d EndPoint { get; }
        public abstract Point2d EvaluatePoint(double param);
        public abstract double GetParameterOf(Point2d point);
        public abstract Interval GetInterval();
    }
}
