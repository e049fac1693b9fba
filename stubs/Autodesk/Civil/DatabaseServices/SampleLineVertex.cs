// Stand-in for Civil 3D's SampleLineVertex: a vertex of a sample line (its offset index from the alignment crossing, its location).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SampleLineVertex
    {
        internal SampleLineVertex(int index, Point2d location) { OffsetIndex = index; Location = new Point3d(location.X, location.Y, 0); }
        public int OffsetIndex { get; }
        public Point3d Location { get; }
        internal Point2d Location2d => new Point2d(Location.X, Location.Y);
    }
}
