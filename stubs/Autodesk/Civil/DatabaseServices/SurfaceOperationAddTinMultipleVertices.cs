// Stand-in for Civil 3D's SurfaceOperationAddTinMultipleVertices: several vertices added to a TIN at once.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceOperationAddTinMultipleVertices : SurfaceOperation
    {
        private readonly Point3d[] _points;
        internal SurfaceOperationAddTinMultipleVertices(Point3dCollection points) { _points = points.ToArray(); }
        public Point3dCollection Locations => new Point3dCollection(_points);
        internal override void Apply(SurfaceRebuild r) => r.AddPoints(_points);
    }
}
