// Stand-in for Civil 3D's FeatureLine: a named 3D line of points kept in the drawing (siteless here).
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class FeatureLine : Entity
    {
        private readonly Point3dCollection _points = new Point3dCollection();
        public FeatureLine() { }
        public FeatureLine(Point3dCollection points) { _points.AddRange(points); }
        public int PointsCount => _points.Count;
        public double Length2D
        {
            get { double l = 0; for (int i = 1; i < _points.Count; i++) l += new Point2d(_points[i].X, _points[i].Y).DistanceTo(new Point2d(_points[i - 1].X, _points[i - 1].Y)); return l; }
        }
        protected override System.Collections.Generic.IEnumerable<Point3d> ExtentPoints() => _points;
    }
}
