// Stand-in for AutoCAD's BoundBlock3d: an axis-aligned box.
namespace Autodesk.AutoCAD.Geometry
{
    public class BoundBlock3d
    {
        private readonly Point3d _min, _max;
        public BoundBlock3d(Point3d min, Point3d max) { _min = min; _max = max; }
        public Point3d GetMinimumPoint() => _min;
        public Point3d GetMaximumPoint() => _max;
    }
}
