// Stand-in for Civil 3D's TinVolumeSurface: the difference comparison minus base, triangulated over the vertices of
// both surfaces and the crossings of their edges, where both exist; cut and fill volumes come from its triangles.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class TinVolumeSurface : Surface
    {
        public ObjectId BaseSurfaceId { get; private set; }
        public ObjectId ComparisonSurfaceId { get; private set; }
        public override bool IsVolumeSurface => true;

        public static ObjectId Create(string surfaceName, ObjectId baseSurfaceId, ObjectId comparisonSurfaceId)
            => Create(HostApplicationServices.WorkingDatabase, surfaceName, baseSurfaceId, comparisonSurfaceId);
        public static ObjectId Create(Database database, string surfaceName, ObjectId baseSurfaceId, ObjectId comparisonSurfaceId)
            => AddNew(database, new TinVolumeSurface { BaseSurfaceId = baseSurfaceId, ComparisonSurfaceId = comparisonSurfaceId }, surfaceName, ObjectId.Null);

        internal override void BeginRebuild(SurfaceRebuild r)
        {
            var a = ((Surface)BaseSurfaceId.GetObject(OpenMode.ForRead)).Model;
            var b = ((Surface)ComparisonSurfaceId.GetObject(OpenMode.ForRead)).Model;
            var xy = new List<Point2d>();
            foreach (var m in new[] { a, b })
                for (int t = 0; t < m.Triangles.Count; t++)
                    if (m.States[t] == TinModel.Visible) foreach (int v in m.Triangles[t]) xy.Add(new Point2d(m.Points[v].X, m.Points[v].Y));
            foreach (var ea in Edges(a)) foreach (var eb in Edges(b))
            {
                Point2d x;
                if (Cross(ea[0], ea[1], eb[0], eb[1], out x)) xy.Add(x);
            }
            var pts = new List<Point3d>();
            foreach (var p in xy)
            {
                double za, zb;
                if (a.Find(p.X, p.Y, out za) >= 0 && b.Find(p.X, p.Y, out zb) >= 0) pts.Add(new Point3d(p.X, p.Y, zb - za));
            }
            r.AddPoints(pts);
            // Triangles over a gap of either surface are left out.
            r.Edits.Add(m =>
            {
                double z;
                for (int t = 0; t < m.Triangles.Count; t++)
                {
                    var c = m.Centroid(t);
                    if (a.Find(c.X, c.Y, out z) < 0 || b.Find(c.X, c.Y, out z) < 0) m.States[t] = TinModel.Removed;
                }
            });
        }

        private static IEnumerable<Point2d[]> Edges(TinModel m)
        {
            var seen = new HashSet<long>();
            for (int t = 0; t < m.Triangles.Count; t++)
            {
                if (m.States[t] != TinModel.Visible) continue;
                var tri = m.Triangles[t];
                for (int k = 0; k < 3; k++)
                    if (seen.Add(TinModel.EdgeKey(tri[k], tri[(k + 1) % 3])))
                    {
                        var p = m.Points[tri[k]]; var q = m.Points[tri[(k + 1) % 3]];
                        yield return new[] { new Point2d(p.X, p.Y), new Point2d(q.X, q.Y) };
                    }
            }
        }

        private static bool Cross(Point2d p, Point2d p2, Point2d q, Point2d q2, out Point2d x)
        {
            x = default(Point2d);
            double rx = p2.X - p.X, ry = p2.Y - p.Y, sx = q2.X - q.X, sy = q2.Y - q.Y;
            double den = rx * sy - ry * sx;
            if (Math.Abs(den) < 1e-12) return false;
            double t = ((q.X - p.X) * sy - (q.Y - p.Y) * sx) / den, u = ((q.X - p.X) * ry - (q.Y - p.Y) * rx) / den;
            if (t <= 1e-9 || t >= 1 - 1e-9 || u <= 1e-9 || u >= 1 - 1e-9) return false;
            x = new Point2d(p.X + rx * t, p.Y + ry * t);
            return true;
        }

        public VolumeSurfaceProperties GetVolumeProperties()
        {
            double fill, cut, area;
            Model.Volumes(out fill, out cut, out area);
            return new VolumeSurfaceProperties(cut, fill, area);
        }

        public TinSurfaceTriangleCollection GetTriangles(bool includeHidden) => new TinSurfaceTriangleCollection(this, Model, includeHidden);
    }
}
