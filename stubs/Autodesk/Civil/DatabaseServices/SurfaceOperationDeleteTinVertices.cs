// Stand-in for Civil 3D's vertex deletion operation: the vertices at these plan locations are removed.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceOperationDeleteTinVertices : SurfaceOperation
    {
        private readonly Point3d[] _points;
        internal SurfaceOperationDeleteTinVertices(Point3d[] points) { _points = points; }
        internal override void Apply(SurfaceRebuild r)
            => r.RemovePoints(p => Array.Exists(_points, q => Math.Abs(q.X - p.X) < 1e-6 && Math.Abs(q.Y - p.Y) < 1e-6));
    }
}
