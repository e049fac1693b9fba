// Stand-in for AutoCAD's Curve3d: a 3D geometric curve (no database object).
namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Curve3d
    {
        public abstract Point3d StartPoint { get; }
        public abstract Point3d EndPoint { get; }
    }
}
