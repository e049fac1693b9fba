// Stand-in for AutoCAD's Brep (boundary representation). The solid modeller is not rebuilt and the stand-in Solid3d
// keeps no faces: a Brep here has no vertices or faces. An extruded solid (the stand-in keeps its profile points at
// both ends) gives its profile edges at both ends and the edges between them; solids of other kinds give no edges.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Brep : IDisposable
    {
        private readonly List<Edge> _edges = new List<Edge>();

        public Brep(Entity entity)
        {
            Entity = entity ?? throw new ArgumentNullException(nameof(entity));
            if (entity is Surface surface)
            {
                foreach (var e in surface.StandInEdges)
                    _edges.Add(new Edge { Curve = new ExternalCurve3d { NativeCurve = new LineSegment3d(e.Key, e.Value) } });
                foreach (var c in surface.StandInCurves)
                    _edges.Add(new Edge { Curve = new ExternalCurve3d { NativeCurve = new NurbCurve3d(c) } });
                return;
            }
            var solid = entity as Solid3d;
            if (solid == null || solid.Kind != "Extrude") return;
            var pts = solid.StandInPoints();
            int n = pts.Count / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                if (!pts[i].IsEqualTo(pts[j]))
                {
                    _edges.Add(new Edge { Curve = new LineSegment3d(pts[i], pts[j]) });
                    _edges.Add(new Edge { Curve = new LineSegment3d(pts[n + i], pts[n + j]) });
                }
                _edges.Add(new Edge { Curve = new LineSegment3d(pts[i], pts[n + i]) });
            }
        }

        public Entity Entity { get; }
        public IEnumerable<Vertex> Vertices => new Vertex[0];
        public IEnumerable<Edge> Edges => _edges;
        public IEnumerable<Face> Faces => new Face[0];
        public void Dispose() { }

        public BoundBlock3d BoundBlock
        {
            get
            {
                var e = Entity.GeometricExtents;
                return new BoundBlock3d(e.MinPoint, e.MaxPoint);
            }
        }

        /// <summary>
        /// Where a point lies against an extruded solid: its profile (the first half of the solid's points) is
        /// tested in the profile's plane; within 1e-6 of an edge counts as on the boundary.
        /// </summary>
        public BrepEntity GetPointContainment(Point3d point, out PointContainment containment)
        {
            containment = PointContainment.Outside;
            var solid = Entity as Solid3d;
            if (solid == null) return new BrepEntity();
            var pts = solid.StandInPoints();
            int n = solid.Kind == "Extrude" ? pts.Count / 2 : pts.Count;
            bool inside = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                Point3d a = pts[i], b = pts[j];
                var ab = new Vector3d(b.X - a.X, b.Y - a.Y, 0);
                double t = ab.Length < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((point.X - a.X) * ab.X + (point.Y - a.Y) * ab.Y) / (ab.Length * ab.Length)));
                if (new Point3d(a.X + t * ab.X, a.Y + t * ab.Y, 0).DistanceTo(new Point3d(point.X, point.Y, 0)) <= 1e-6) { containment = PointContainment.OnBoundary; return new BrepEntity(); }
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            containment = inside ? PointContainment.Inside : PointContainment.Outside;
            return new BrepEntity();
        }
    }
}
