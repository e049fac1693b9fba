// Stand-in for Civil 3D's Section: a surface sampled along a sample line. Its points are where the sample line
// crosses the surface's triangle edges (offset measured from the alignment crossing, left negative, elevation
// from the triangles), in offset order.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class Section : Entity
    {
        public ObjectId SampleLineId { get; internal set; }
        public ObjectId SourceId { get; internal set; }

        /// <summary>
        /// Points are resampled from the surface on every read, so a Static update mode changes
        /// nothing here, unlike Civil 3D, where a static section keeps its sampled data.
        /// </summary>
        public SectionPointCollection SectionPoints
        {
            get
            {
                var result = new SectionPointCollection();
                var line = SampleLineId.GetObject(OpenMode.ForRead) as SampleLine;
                var surface = SourceId.GetObject(OpenMode.ForRead) as TinSurface;
                if (line == null || surface == null || line.Vertices.Count < 2) return result;
                var group = (SampleLineGroup)line.GroupId.GetObject(OpenMode.ForRead);
                var alignment = (Alignment)group.ParentAlignmentId.GetObject(OpenMode.ForRead);
                var hits = new List<KeyValuePair<double, double>>();
                var triangles = surface.GetTriangles(false).Cast<TinSurfaceTriangle>().ToList();
                for (int i = 1; i < line.Vertices.Count; i++)
                {
                    Point2d a = line.Vertices[i - 1].Location2d, b = line.Vertices[i].Location2d;
                    foreach (var t in triangles)
                    {
                        var v = new[] { t.Vertex1.Location, t.Vertex2.Location, t.Vertex3.Location };
                        for (int k = 0; k < 3; k++)
                        {
                            Point3d p = v[k], q = v[(k + 1) % 3];
                            if (Cross(a, b, new Point2d(p.X, p.Y), new Point2d(q.X, q.Y), out double s, out double u))
                            {
                                var at = new Point2d(a.X + s * (b.X - a.X), a.Y + s * (b.Y - a.Y));
                                double station = 0, offset = 0;
                                alignment.StationOffset(at.X, at.Y, ref station, ref offset);
                                hits.Add(new KeyValuePair<double, double>(offset, p.Z + u * (q.Z - p.Z)));
                            }
                        }
                    }
                }
                foreach (var h in hits.OrderBy(x => x.Key))
                    if (result.Count == 0 || Math.Abs(result[result.Count - 1].Location.X - h.Key) > 1e-6) result.Add(new SectionPoint(h.Key, h.Value));
                return result;
            }
        }

        public double Station => ((SampleLine)SampleLineId.GetObject(OpenMode.ForRead)).Station;
        public double MaximumElevation => SectionPoints.Count == 0 ? throw new InvalidOperationException("The section holds no data.") : SectionPoints.Max(p => p.Location.Y);
        public double MinmumElevation => SectionPoints.Count == 0 ? throw new InvalidOperationException("The section holds no data.") : SectionPoints.Min(p => p.Location.Y);
        public double LeftOffset => SectionPoints.Count == 0 ? 0 : SectionPoints[0].Location.X;
        public double RightOffset => SectionPoints.Count == 0 ? 0 : SectionPoints[SectionPoints.Count - 1].Location.X;

        private static bool Cross(Point2d a, Point2d b, Point2d c, Point2d d, out double s, out double u)
        {
            s = u = 0;
            double den = (b.X - a.X) * (d.Y - c.Y) - (b.Y - a.Y) * (d.X - c.X);
            if (Math.Abs(den) < 1e-12) return false;
            s = ((c.X - a.X) * (d.Y - c.Y) - (c.Y - a.Y) * (d.X - c.X)) / den;
            u = ((c.X - a.X) * (b.Y - a.Y) - (c.Y - a.Y) * (b.X - a.X)) / den;
            return s >= -1e-9 && s <= 1 + 1e-9 && u >= -1e-9 && u <= 1 + 1e-9;
        }
    }
}
