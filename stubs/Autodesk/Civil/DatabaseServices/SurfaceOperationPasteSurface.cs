// Stand-in for Civil 3D's paste surface operation: the pasted surface replaces the area it covers.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceOperationPasteSurface : SurfaceOperation
    {
        internal SurfaceOperationPasteSurface(ObjectId surfaceId) { SurfaceId = surfaceId; }
        public ObjectId SurfaceId { get; }

        internal override void Apply(SurfaceRebuild r)
        {
            if (SurfaceId.IsNull || SurfaceId.IsErased) return;
            var m = ((Surface)SurfaceId.GetObject(OpenMode.ForRead)).Model;
            double z;
            // Only points swap here and everything is retriangulated, whereas Civil 3D keeps the
            // pasted surface's triangles.
            r.RemovePoints(p => m.Find(p.X, p.Y, out z) >= 0);
            var used = new System.Collections.Generic.HashSet<int>();
            for (int t = 0; t < m.Triangles.Count; t++) if (m.States[t] == TinModel.Visible) foreach (int v in m.Triangles[t]) used.Add(v);
            var pts = new System.Collections.Generic.List<AutoCAD.Geometry.Point3d>();
            foreach (int v in used) pts.Add(m.Points[v]);
            r.AddPoints(pts);
        }
    }
}
