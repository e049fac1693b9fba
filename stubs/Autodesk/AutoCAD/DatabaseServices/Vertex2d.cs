// Stand-in for AutoCAD's Vertex2d: a vertex of a 2D (heavy) polyline, owned by it.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Vertex2d : Entity
    {
        public Vertex2d() { }
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent) { Position = position; Bulge = bulge; }
        public Point3d Position { get; set; }
        public double Bulge { get; set; }
        public Vertex2dType VertexType { get; set; } = Vertex2dType.SimpleVertex;
        protected override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
    }

    public enum Vertex2dType { SimpleVertex, SplineControlVertex }
}
