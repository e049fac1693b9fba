/*
 * Drapes polyline vertices onto a TIN surface: each vertex keeps its X and Y and takes the surface
 * elevation there as Z. ProjectToSurface gathers points from a 2D polyline and a 3D polyline,
 * either of which may be null, and GetElevationSafe turns failed lookups into NaN so those
 * vertices are dropped.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    public static class SurfaceProjectionTool
    {
        /// <summary>
        /// Points from the 2D polyline come first, then those of the 3D polyline, all joined into
        /// one open simple polyline. Only vertices are sampled, so arc segments become straight
        /// runs. The returned Polyline3d is new and not added to the database.
        /// </summary>
        public static Polyline3d ProjectToSurface(
     Polyline input2d,
     Polyline3d input3d,
     TinSurface surf,
     Transaction tr)
        {
            var pts = new List<Point3d>();

            // -------- Polyline 2D --------
            if (input2d != null)
            {
                for (int i = 0; i < input2d.NumberOfVertices; i++)
                {
                    var p = input2d.GetPoint3dAt(i);

                    // A point off the surface or one that fails lookup has no elevation and is
                    // skipped instead of stopping the projection.
                    double z = GetElevationSafe(surf, p.X, p.Y);
                    if (double.IsNaN(z)) continue;

                    pts.Add(new Point3d(p.X, p.Y, z));
                }
            }

            // -------- Polyline3d --------
            if (input3d != null)
            {
                // Entries that are not PolylineVertex3d, or off the surface, are skipped.
                foreach (ObjectId id in input3d)
                {
                    // Enumerating a Polyline3d yields vertex ids, which are opened through the
                    // caller's transaction.
                    var v = tr.GetObject(id, OpenMode.ForRead)
                              as PolylineVertex3d;

                    if (v == null) continue;

                    double z = GetElevationSafe(surf, v.Position.X, v.Position.Y);
                    if (double.IsNaN(z)) continue;

                    pts.Add(new Point3d(v.Position.X, v.Position.Y, z));
                }
            }

            // Fewer than two draped points cannot form a polyline, so null is returned.
            if (pts.Count < 2) return null;

            var col = new Point3dCollection();
            foreach (var p in pts) col.Add(p);

            var p3 = new Polyline3d(
                Poly3dType.SimplePoly,
                col,
                false);

            return p3;
        }

        private static double GetElevationSafe(
            TinSurface surf,
            double x,
            double y)
        {
            try
            {
                // Any exception from the lookup gives NaN.
                return surf.FindElevationAtXY(x, y);
            }
            catch
            {
                return double.NaN;
            }
        }
    }
}
