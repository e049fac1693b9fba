// Stand-in for AutoCAD's Brep vertex: a point of the boundary.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Vertex
    {
        public Point3d Point { get; internal set; }
    }
}
