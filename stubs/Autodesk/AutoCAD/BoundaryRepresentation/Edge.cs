// Stand-in for AutoCAD's BoundaryRepresentation Edge: an edge of a solid, with its curve.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Edge
    {
        internal Edge(Curve3d curve) { Curve = curve; }
        public Curve3d Curve { get; }
    }
}
