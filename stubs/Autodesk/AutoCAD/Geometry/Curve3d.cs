// Stand-in for AutoCAD's geometry-library curve (the base of the Ge curves). A curve that has no ends of its own
// (e.g. an external curve) gives those of its native curve.
namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Curve3d
    {
        public virtual Point3d StartPoint => throw new System.NotSupportedException(GetType().Name + " has no start point");
        public virtual Point3d EndPoint => throw new System.NotSupportedException(GetType().Name + " has no end point");
    }
}
