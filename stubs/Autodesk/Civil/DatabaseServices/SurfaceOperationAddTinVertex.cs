// Stand-in for Civil 3D's SurfaceOperationAddTinVertex: one vertex added to a TIN.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceOperationAddTinVertex : SurfaceOperation
    {
        internal SurfaceOperationAddTinVertex(Point3d location) { Location = location; }
        public Point3d Location { get; }
        internal override void Apply(SurfaceRebuild r) => r.AddPoints(new[] { Location });
    }
}
