// Stand-in for AutoCAD's ExternalCurve3d: a curve owned by another system, with its geometry-library equivalent.
namespace Autodesk.AutoCAD.Geometry
{
    public class ExternalCurve3d : Curve3d
    {
        public Curve3d NativeCurve { get; internal set; }
        public override Point3d StartPoint => NativeCurve.StartPoint;
        public override Point3d EndPoint => NativeCurve.EndPoint;
    }
}
