// Stand-in for Civil 3D's FeatureLine: a named 3D line made from a polyline; it keeps that polyline's points.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class FeatureLine : Entity
    {
        private readonly List<Point3d> _points = new List<Point3d>();

        /// <summary>Makes a feature line from the points of a Line/Polyline/Polyline3d, in the same space as that curve.</summary>
        public static ObjectId Create(string name, ObjectId curveId)
        {
            var curve = (Curve)curveId.GetObject(OpenMode.ForRead);
            var fl = new FeatureLine { Name = name };
            fl.CopyLayerFrom(curve);
            if (curve is Polyline3d p3)
                foreach (ObjectId v in p3) fl._points.Add(((PolylineVertex3d)v.GetObject(OpenMode.ForRead)).Position);
            else
                for (double t = curve.StartParam; t <= curve.EndParam + 1e-9; t += 1) fl._points.Add(curve.GetPointAtParameter(t));
            if (curve.Closed && fl._points.Count > 1) fl._points.Add(fl._points[0]);
            var space = (BlockTableRecord)curve.OwnerId.GetObject(OpenMode.ForWrite);
            return space.AppendEntity(fl);
        }

        public int PointsCount => _points.Count;
        /// <summary>The feature line's points; every point counts as a PI and an elevation point here.</summary>
        public Point3dCollection GetPoints(Autodesk.Civil.FeatureLinePointType type) => new Point3dCollection(_points.ToArray());

        /// <summary>Segments are straight: no bulge.</summary>
        public double GetBulge(int index) => 0;

        public double Length2D
        {
            get { double l = 0; for (int i = 1; i < _points.Count; i++) l += new Point2d(_points[i].X, _points[i].Y).DistanceTo(new Point2d(_points[i - 1].X, _points[i - 1].Y)); return l; }
        }

        protected override IEnumerable<Point3d> ExtentPoints() => _points;
    }
}
