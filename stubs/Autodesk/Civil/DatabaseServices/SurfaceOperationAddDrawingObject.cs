// Stand-in for Civil 3D's SurfaceOperationAddDrawingObject: the vertices of drawing objects (3D faces, poly face
// meshes, points) join the surface data.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceOperationAddDrawingObject : SurfaceOperation
    {
        private readonly List<Point3d> _points;
        internal SurfaceOperationAddDrawingObject(List<Point3d> points, string description) { _points = points; Description = description; }
        public string Description { get; }
        internal override void Apply(SurfaceRebuild r) => r.AddPoints(_points);
    }
}
