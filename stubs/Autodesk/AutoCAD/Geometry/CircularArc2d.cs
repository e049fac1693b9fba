// Stand-in for AutoCAD's CircularArc2d (real math): centre, radius, start/end angles from the reference x axis.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public class CircularArc2d : Curve2d
    {
        public CircularArc2d() : this(Point2d.Origin, 1, 0, 2 * Math.PI, false) { }
        public CircularArc2d(Point2d center, double radius, double startAngle, double endAngle, bool isClockWise)
        {
            Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; IsClockWise = isClockWise;
        }
        public Point2d Center { get; }
        public double Radius { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
        public bool IsClockWise { get; }
        /// <summary>The parameter is the angle.</summary>
        public override Point2d EvaluatePoint(double param) => new Point2d(Center.X + Radius * Math.Cos(param), Center.Y + Radius * Math.Sin(param));
        public override double GetParameterOf(Point2d p)
        {
            double a = Math.Atan2(p.Y - Center.Y, p.X - Center.X);
            double lo = Math.Min(StartAngle, EndAngle);
            while (a < lo - 1e-12) a += 2 * Math.PI;
            while (a > lo + 2 * Math.PI) a -= 2 * Math.PI;
            return a;
        }
        public override Interval GetInterval() => new Interval(StartAngle, EndAngle);
        public override Point2d StartPoint => new Point2d(Center.X + Radius * Math.Cos(StartAngle), Center.Y + Radius * Math.Sin(StartAngle));
        public override Point2d EndPoint => new Point2d(Center.X + Radius * Math.Cos(EndAngle), Center.Y + Radius * Math.Sin(EndAngle));
    }
}
