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
    }
}
