// Stand-in for AutoCAD's LineSegment2d (real math).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public class LineSegment2d : Curve2d
    {
        private readonly Point2d _start, _end;
        public LineSegment2d(Point2d start, Point2d end) { _start = start; _end = end; }
        public override Point2d StartPoint => _start;
        public override Point2d EndPoint => _end;
        public double Length => _start.DistanceTo(_end);
        /// <summary>Parameter 0 at the start, 1 at the end.</summary>
        public override Point2d EvaluatePoint(double param) => new Point2d(_start.X + (_end.X - _start.X) * param, _start.Y + (_end.Y - _start.Y) * param);
        public override double GetParameterOf(Point2d p)
        {
            double dx = _end.X - _start.X, dy = _end.Y - _start.Y, l2 = dx * dx + dy * dy;
            return l2 == 0 ? 0 : ((p.X - _start.X) * dx + (p.Y - _start.Y) * dy) / l2;
        }
        public override Interval GetInterval() => new Interval(0, 1);
        public Point2d MidPoint => new Point2d((_start.X + _end.X) / 2, (_start.Y + _end.Y) / 2);

        /// <summary>The crossing point of the two segments, or null when they do not cross (or overlap).</summary>
        public Point2d[] IntersectWith(LineSegment2d other)
        {
            double rx = _end.X - _start.X, ry = _end.Y - _start.Y, sx = other._end.X - other._start.X, sy = other._end.Y - other._start.Y;
            double den = rx * sy - ry * sx;
            // These fixed limits stand in for tolerance; AutoCAD's overload without a Tolerance
            // argument uses Tolerance.Global.
            if (Math.Abs(den) < 1e-14) return null;
            double qx = other._start.X - _start.X, qy = other._start.Y - _start.Y;
            double t = (qx * sy - qy * sx) / den, u = (qx * ry - qy * rx) / den;
            const double eps = 1e-12;
            if (t < -eps || t > 1 + eps || u < -eps || u > 1 + eps) return null;
            return new[] { new Point2d(_start.X + rx * t, _start.Y + ry * t) };
        }
    }
}
