// Stand-in for AutoCAD's Ray: a half-line from BasePoint along UnitDir (sampled far enough for plan work).
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Ray : Curve
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;
        protected override IList<KeyValuePair<double, Point3d>> Samples()
            => new[] { new KeyValuePair<double, Point3d>(0, BasePoint), new KeyValuePair<double, Point3d>(1e8, BasePoint + UnitDir.GetNormal() * 1e8) };
        public override void TransformBy(Matrix3d m) { BasePoint = m.Transform(BasePoint); UnitDir = m.Transform(UnitDir); }
    }
}
