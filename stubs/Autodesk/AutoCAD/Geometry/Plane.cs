// Stand-in for AutoCAD's Plane (origin and normal); 2D conversions here use the XY plane.
namespace Autodesk.AutoCAD.Geometry
{
    public class Plane : System.IDisposable
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal) { PointOnPlane = origin; Normal = normal.GetNormal(); }
        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
        public void Dispose() { }
    }
}
