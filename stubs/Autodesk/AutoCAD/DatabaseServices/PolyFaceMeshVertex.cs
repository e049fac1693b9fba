// Stand-in for AutoCAD's PolyFaceMeshVertex: a vertex of a poly face mesh, owned by it.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class PolyFaceMeshVertex : Entity
    {
        public PolyFaceMeshVertex() { }
        public PolyFaceMeshVertex(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        protected override IEnumerable<Point3d> ExtentPoints() { yield return Position; }
    }
}
