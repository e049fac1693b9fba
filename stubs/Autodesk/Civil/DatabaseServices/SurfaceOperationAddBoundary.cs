// Stand-in for Civil 3D's SurfaceOperationAddBoundary: an outer boundary removes the triangles outside it, a hide
// boundary hides those inside, a show boundary shows hidden ones again, a data clip keeps later data inside it.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceOperationAddBoundary : SurfaceOperation
    {
        private readonly List<IList<Point2d>> _polygons;
        internal SurfaceOperationAddBoundary(List<IList<Point2d>> polygons, SurfaceBoundaryType type) { _polygons = polygons; BoundaryType = type; }
        public SurfaceBoundaryType BoundaryType { get; }

        internal override void Apply(SurfaceRebuild r)
        {
            if (BoundaryType == SurfaceBoundaryType.DataClip) { r.Clips.AddRange(_polygons); return; }
            foreach (var poly in _polygons)
            {
                var pg = poly;
                if (BoundaryType == SurfaceBoundaryType.Outer) r.Edits.Add(m => m.Mark(pg, false, TinModel.Removed, s => true));
                else if (BoundaryType == SurfaceBoundaryType.Hide) r.Edits.Add(m => m.Mark(pg, true, TinModel.Hidden, s => s == TinModel.Visible));
                else r.Edits.Add(m => m.Mark(pg, true, TinModel.Visible, s => s == TinModel.Hidden));
            }
        }
    }
}
