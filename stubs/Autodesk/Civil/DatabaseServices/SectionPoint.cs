// Stand-in for Civil 3D's SectionPoint: a point of a sampled section; Location is (offset, elevation, 0).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SectionPoint
    {
        internal SectionPoint(double offset, double elevation) { Location = new Point3d(offset, elevation, 0); }
        public Point3d Location { get; }
    }
}
