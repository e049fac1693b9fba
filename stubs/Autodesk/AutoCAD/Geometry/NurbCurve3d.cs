// Stand-in for AutoCAD's NurbCurve3d: kept as its fit points (no NURBS evaluation), as the stand-in Spline is.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public class NurbCurve3d : Curve3d
    {
        internal NurbCurve3d(IEnumerable<Point3d> fitPoints) { FitPoints = new List<Point3d>(fitPoints); }
        internal List<Point3d> FitPoints { get; }
        public override Point3d StartPoint => FitPoints[0];
        public override Point3d EndPoint => FitPoints[FitPoints.Count - 1];
    }
}
