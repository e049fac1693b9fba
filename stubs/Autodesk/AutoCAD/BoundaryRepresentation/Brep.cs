// Stand-in for AutoCAD's Brep (boundary representation) of a solid. The solid modeller is not rebuilt: an extruded
// solid (the stand-in Solid3d keeps its profile points at both ends) gives its profile edges at both ends and the
// edges between them; solids of other kinds give no edges.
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
            var solid = entity as Solid3d;
            if (solid == null || solid.Kind != "Extrude") return;
            var pts = solid.StandInPoints();
            int n = pts.Count / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                if (!pts[i].IsEqualTo(pts[j])) { _edges.Add(new Edge(new LineSegment3d(pts[i], pts[j]))); _edges.Add(new Edge(new LineSegment3d(pts[n + i], pts[n + j]))); }
                _edges.Add(new Edge(new LineSegment3d(pts[i], pts[n + i])));
            }
        }

        public List<Edge> Edges => _edges;
        public void Dispose() { }
    }
}
