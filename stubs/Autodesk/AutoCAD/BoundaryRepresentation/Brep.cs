// Stand-in for AutoCAD's Brep (boundary representation). The solid modeller is not rebuilt and the stand-in Solid3d
// keeps no faces or edges, so a Brep here has no vertices, edges or faces; callers fall back to the solid's extents.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Brep : IDisposable
    {
        public Brep(Entity entity) { Entity = entity ?? throw new ArgumentNullException(nameof(entity)); }
        public Entity Entity { get; }
        public IEnumerable<Vertex> Vertices => new Vertex[0];
        public IEnumerable<Edge> Edges => new Edge[0];
        public IEnumerable<Face> Faces => new Face[0];
        public void Dispose() { }
    }
}
