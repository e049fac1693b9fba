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
        /// <summary>Edges to keep: each is made an edge of the network, and triangles with any other edge are removed.</summary>
        internal List<Point3d[]> Edges;

        internal override void Apply(SurfaceRebuild r)
        {
            r.AddPoints(_points);
            if (Edges == null) return;
            var edges = Edges;
            r.Edits.Add(m =>
            {
                var keep = new HashSet<long>();
                foreach (var e in edges)
                {
                    int a = m.IndexOf(e[0], 1e-9), b = m.IndexOf(e[1], 1e-9);
                    if (a < 0 || b < 0) continue;
                    m.AddLine(a, b);
                    keep.Add(TinModel.EdgeKey(a, b));
                }
                for (int t = 0; t < m.Triangles.Count; t++)
                {
                    var tri = m.Triangles[t];
                    for (int k = 0; k < 3; k++) if (!keep.Contains(TinModel.EdgeKey(tri[k], tri[(k + 1) % 3]))) m.States[t] = TinModel.Removed;
                }
            });
        }
    }
}
