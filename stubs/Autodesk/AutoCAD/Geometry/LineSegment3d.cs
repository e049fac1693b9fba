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
        /// <summary>The point where the two segments cross (within 1e-9 of both), or null when they do not.</summary>
        public Point3d[] IntersectWith(LineSegment3d other)
        {
            Vector3d r = _end - _start, q = other._end - other._start, w = other._start - _start;
            Vector3d n = r.CrossProduct(q);
            double nn = n.DotProduct(n);
            // AutoCAD's overload without a Tolerance argument uses Tolerance.Global rather than
            // these fixed limits.
            if (nn < 1e-18) return null;
            double t = w.CrossProduct(q).DotProduct(n) / nn, u = w.CrossProduct(r).DotProduct(n) / nn;
            if (t < -1e-9 || t > 1 + 1e-9 || u < -1e-9 || u > 1 + 1e-9) return null;
            Point3d p = _start + r * t, p2 = other._start + q * u;
            return p.DistanceTo(p2) > 1e-9 ? null : new[] { p };
        }
        public Point3d MidPoint => new Point3d((_start.X + _end.X) / 2, (_start.Y + _end.Y) / 2, (_start.Z + _end.Z) / 2);
    }
}
