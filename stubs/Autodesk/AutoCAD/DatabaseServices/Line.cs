// Stand-in for AutoCAD's Line.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Line : Curve
    {
        private Point3d _start, _end;
        public Line() { }
        public Line(Point3d start, Point3d end) { _start = start; _end = end; }
        public override Point3d StartPoint { get => _start; set => _start = value; }
        public override Point3d EndPoint { get => _end; set => _end = value; }
        public double Length => _start.DistanceTo(_end);
        public Vector3d Delta => _end - _start;
        public double Angle { get { var a = System.Math.Atan2(_end.Y - _start.Y, _end.X - _start.X); return a < 0 ? a + 2 * System.Math.PI : a; } }
        protected override IList<KeyValuePair<double, Point3d>> Samples()
            => new[] { new KeyValuePair<double, Point3d>(0, _start), new KeyValuePair<double, Point3d>(Length, _end) };
        public override void TransformBy(Matrix3d m) { _start = m.Transform(_start); _end = m.Transform(_end); }
    }
}
