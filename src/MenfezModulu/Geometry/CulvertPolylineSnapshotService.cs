/*
 * Turns a closed AutoCAD polyline into a section loop whose vertex coordinates are measured from a
 * given origin. Bulges are kept unchanged, and the loop's signed area is computed from its
 * vertices.
 */
using System;
using System.Collections.Generic;

using _valmeTia.MenfezModulu.Core;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.MenfezModulu.Geometry
{
    public sealed class CulvertPolylineSnapshotService
    {
        public CulvertSectionLoop Capture(Polyline polyline, Point2d origin, CulvertLoopRole role)
        {
            if (polyline == null) throw new ArgumentNullException(nameof(polyline));
            if (!polyline.Closed) throw new InvalidOperationException("Menfez kesit polyline'ı kapalı olmalıdır.");

            CulvertSectionLoop loop = new CulvertSectionLoop { Role = role };
            int count = polyline.NumberOfVertices;
            for (int i = 0; i < count; i++)
            {
                Point2d p = polyline.GetPoint2dAt(i);
                loop.Vertices.Add(new CulvertSectionVertex
                {
                    L = p.X - origin.X,
                    Z = p.Y - origin.Y,
                    Bulge = polyline.GetBulgeAt(i)
                });
            }

            loop.SignedArea = CalculateSignedArea(loop.Vertices);
            return loop;
        }

        /// <summary>
        /// Applies the shoelace formula to vertex chords only, so bulged arcs are ignored.
        /// Counter-clockwise loops give a positive area; for example, (0,0),(1,0),(1,1),(0,1) gives
        /// 1. Null input or fewer than three vertices gives 0.
        /// </summary>
        public static double CalculateSignedArea(IList<CulvertSectionVertex> vertices)
        {
            if (vertices == null || vertices.Count < 3) return 0.0;

            double sum = 0.0;
            for (int i = 0; i < vertices.Count; i++)
            {
                CulvertSectionVertex a = vertices[i];
                CulvertSectionVertex b = vertices[(i + 1) % vertices.Count];
                sum += (a.L * b.Z) - (b.L * a.Z);
            }
            return 0.5 * sum;
        }
    }
}
