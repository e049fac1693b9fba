// Stand-in for AutoCAD's WorldGeometry: preview primitives of a jig; the host has no screen, so they are counted, not shown.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class WorldGeometry
    {
        public int PrimitiveCount { get; private set; }
        public bool Circle(Point3d center, double radius, Vector3d normal) { PrimitiveCount++; return true; }
        public bool WorldLine(Point3d start, Point3d end) { PrimitiveCount++; return true; }
    }
}
