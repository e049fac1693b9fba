// Stand-in for Civil 3D's SurfaceOperationAddBreakline: the vertices of the breakline objects join the surface data
// (the stand-in triangulates them with the other points, plain Delaunay).
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceOperationAddBreakline : SurfaceOperation
    {
        private readonly List<Point3d> _points;
        internal SurfaceOperationAddBreakline(List<Point3d> points) { _points = points; }
        internal override void Apply(SurfaceRebuild r) => r.AddPoints(_points);
    }
}
