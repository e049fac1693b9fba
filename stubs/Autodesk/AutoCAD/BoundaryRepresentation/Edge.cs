// Stand-in for AutoCAD's Brep edge: its geometry as a geometry-library curve.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Edge
    {
        public Curve3d Curve { get; internal set; }
        public Vertex Vertex1 => new Vertex { Point = Curve.StartPoint };
        public Vertex Vertex2 => new Vertex { Point = Curve.EndPoint };
    }
}
