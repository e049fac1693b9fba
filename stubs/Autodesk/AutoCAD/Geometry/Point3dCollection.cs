// Stand-in for AutoCAD's Point3dCollection.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points) { }
        public new int Add(Point3d p) { base.Add(p); return Count - 1; }
    }
}
