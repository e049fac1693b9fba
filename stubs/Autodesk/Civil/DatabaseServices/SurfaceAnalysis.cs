// Stand-in for Civil 3D's SurfaceAnalysis: the elevation bands (ranges and colours) a surface is shown with, and the
// water-drop path (steepest descent over the surface's elevations).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceAnalysis
    {
        private readonly List<SurfaceAnalysisElevationData> _elevations = new List<SurfaceAnalysisElevationData>();
        internal SurfaceAnalysis() { }
        public SurfaceAnalysisElevationData[] GetElevationData() => _elevations.ToArray();
        public void SetElevationData(SurfaceAnalysisElevationData[] data) { _elevations.Clear(); _elevations.AddRange(data); }
        internal Surface Owner { get; set; }

        /// <summary>
        /// The path water takes from the point: small steps down the steepest slope until it leaves the surface or
        /// reaches a low point; drawn as a (3D) polyline in model space.
        /// </summary>
        public ObjectIdCollection CreateWaterdrop(Point2d location, WaterdropObjectType objectType)
        {
            var ids = new ObjectIdCollection();
            double z0;
            if (Owner == null || !TryZ(location.X, location.Y, out z0)) return ids;
            var ext = Owner.GeometricExtents;
            double step = Math.Max(1e-3, Math.Max(ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y) / 500.0), h = step / 4;
            var pts = new List<Point3d> { new Point3d(location.X, location.Y, z0) };
            double x = location.X, y = location.Y, z = z0;
            for (int i = 0; i < 5000; i++)
            {
                double zx1, zx0, zy1, zy0;
                if (!TryZ(x + h, y, out zx1) || !TryZ(x - h, y, out zx0) || !TryZ(x, y + h, out zy1) || !TryZ(x, y - h, out zy0)) break;
                double gx = (zx1 - zx0) / (2 * h), gy = (zy1 - zy0) / (2 * h), g = Math.Sqrt(gx * gx + gy * gy);
                if (g < 1e-9) break;
                double nx = x - gx / g * step, ny = y - gy / g * step, nz;
                if (!TryZ(nx, ny, out nz) || nz >= z) break;
                x = nx; y = ny; z = nz;
                pts.Add(new Point3d(x, y, z));
            }
            if (pts.Count < 2) return ids;
            if (objectType == WaterdropObjectType.Polyline3D)
                ids.Add(Owner.AddToSpace(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(pts.ToArray()), false)));
            else
            {
                var pl = new Polyline();
                for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                ids.Add(Owner.AddToSpace(pl));
            }
            return ids;
        }

        private bool TryZ(double x, double y, out double z)
        {
            z = double.NaN;
            try { z = Owner.FindElevationAtXY(x, y); return true; }
            catch (PointNotOnEntityException) { return false; }
        }
    }
}
