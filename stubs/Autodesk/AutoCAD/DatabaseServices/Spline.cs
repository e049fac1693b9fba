// Stand-in for AutoCAD's Spline: kept as its fit points, drawn through them as a polyline (no NURBS evaluation).
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// This stub ignores order and fit tolerance, which AutoCAD uses for the spline's degree and
    /// fit accuracy.
    /// </summary>
    public class Spline : Curve
    {
        private readonly List<Point3d> _fit = new List<Point3d>();

        public Spline() { }
        public Spline(Point3dCollection fitPoints, int order, double fitTolerance) { foreach (Point3d p in fitPoints) _fit.Add(p); }
        public int NumFitPoints => _fit.Count;
        public Point3d GetFitPointAt(int index) => _fit[index];

        protected override IList<KeyValuePair<double, Point3d>> Samples()
        {
            var s = new List<KeyValuePair<double, Point3d>>();
            for (int i = 0; i < _fit.Count; i++) s.Add(new KeyValuePair<double, Point3d>(i, _fit[i]));
            return s;
        }

        public override void TransformBy(Matrix3d m) { for (int i = 0; i < _fit.Count; i++) _fit[i] = m.Transform(_fit[i]); }
    }
}
