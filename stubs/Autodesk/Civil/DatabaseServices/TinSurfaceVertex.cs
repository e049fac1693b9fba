// Stand-in for Civil 3D's TinSurfaceVertex: a vertex of a TIN; equal vertices stand at the same location.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class TinSurfaceVertex
    {
        internal TinSurfaceVertex(Surface surface, TinModel model, int index) { Surface = surface; Index = index; Location = model.Points[index]; }
        internal Surface Surface { get; }
        internal int Index { get; }
        public Point3d Location { get; }
        public override bool Equals(object obj) => obj is TinSurfaceVertex v && v.Location.Equals(Location);
        public override int GetHashCode() => Location.GetHashCode();
    }
}
