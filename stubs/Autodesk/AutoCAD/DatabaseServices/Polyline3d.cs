// Stand-in for AutoCAD's Polyline3d: straight pieces through 3D vertices; parameter i is vertex i.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Polyline3d : Curve
    {
        private List<Point3d> _pts = new List<Point3d>();
        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed) { _pts.AddRange(vertices); Closed = closed; }
        public Poly3dType PolyType { get; set; }
        public double Length => GetDistanceAtParameter(EndParam);

        protected override IList<KeyValuePair<double, Point3d>> Samples()
        {
            if (_pts.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            var s = new List<KeyValuePair<double, Point3d>>();
            for (int i = 0; i < _pts.Count; i++) s.Add(new KeyValuePair<double, Point3d>(i, _pts[i]));
            if (Closed) s.Add(new KeyValuePair<double, Point3d>(_pts.Count, _pts[0]));
            return s;
        }

        public override void TransformBy(Matrix3d m) { for (int i = 0; i < _pts.Count; i++) _pts[i] = m.Transform(_pts[i]); }

        public override object Clone()
        {
            var c = (Polyline3d)base.Clone();
            c._pts = new List<Point3d>(_pts);
            return c;
        }
    }
}
