// Stand-in for Civil 3D's SurfaceOperationAddBreakline: the vertices of the breakline objects join the surface data
// (triangulated with the other points, plain Delaunay) and its pieces are made edges where one edge swap does it.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceOperationAddBreakline : SurfaceOperation
    {
        private readonly List<Point3d> _points;
        internal SurfaceOperationAddBreakline(List<Point3d> points) { _points = points; }
        /// <summary>The points join the data; each piece of the breakline is forced in as an edge, and the triangles on it
        /// are restored where lines had been deleted.</summary>
        internal override void Apply(SurfaceRebuild r)
        {
            r.AddPoints(_points);
            var pts = _points;
            r.Edits.Add(m =>
            {
                for (int i = 1; i < pts.Count; i++)
                {
                    int a = m.IndexOf(pts[i - 1], 1e-9), b = m.IndexOf(pts[i], 1e-9);
                    if (a < 0 || b < 0 || a == b) continue;
                    m.AddLine(a, b);
                    for (int t = 0; t < m.Triangles.Count; t++)
                        if (m.States[t] == TinModel.Removed && System.Array.IndexOf(m.Triangles[t], a) >= 0 && System.Array.IndexOf(m.Triangles[t], b) >= 0) m.States[t] = TinModel.Visible;
                }
            });
        }
    }
}
