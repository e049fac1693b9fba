// Stand-in for Civil 3D's SurfaceDefinitionDrawingObjects: surface data from 3D faces and poly face meshes.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceDefinitionDrawingObjects
    {
        private readonly TinSurface _surface;
        internal SurfaceDefinitionDrawingObjects(TinSurface surface) { _surface = surface; }

        /// <summary>3D faces; with maintainEdges the faces' own edges are kept.</summary>
        public SurfaceOperationAddDrawingObject AddFrom3DFaces(ObjectIdCollection faces, bool maintainEdges, string description)
        {
            var op = Add(faces, description);
            if (!maintainEdges) return op;
            var edges = new List<Point3d[]>();
            foreach (ObjectId id in faces)
            {
                var p = ((Autodesk.AutoCAD.DatabaseServices.Entity)id.GetObject(OpenMode.ForRead)).StandInPoints();
                for (int i = 0; i < p.Count; i++) edges.Add(new[] { p[i], p[(i + 1) % p.Count] });
            }
            op.Edges = edges;
            _surface.Rebuild();
            return op;
        }
        /// <summary>Poly face meshes; with maintainEdges their faces' edges are kept.</summary>
        public SurfaceOperationAddDrawingObject AddFromPolyFaces(ObjectIdCollection meshes, bool maintainEdges, string description)
        {
            var op = Add(meshes, description);
            if (!maintainEdges) return op;
            var edges = new List<Point3d[]>();
            foreach (ObjectId id in meshes)
            {
                var mesh = id.GetObject(OpenMode.ForRead) as PolyFaceMesh;
                if (mesh == null) continue;
                foreach (var f in mesh.FacePoints())
                    for (int i = 0; i < f.Count; i++) if (!f[i].Equals(f[(i + 1) % f.Count])) edges.Add(new[] { f[i], f[(i + 1) % f.Count] });
            }
            op.Edges = edges;
            _surface.Rebuild();
            return op;
        }

        /// <summary>Vertices with the edges that join them (index pairs): the surface keeps exactly the triangles that
        /// those edges close.</summary>
        public SurfaceOperationAddDrawingObject AddFrom3DFaces(Point3dCollection vertices, List<KeyValuePair<int, int>> edges, string description)
        {
            var pts = new List<Point3d>(vertices);
            var lines = new List<Point3d[]>();
            if (edges != null) foreach (var e in edges) lines.Add(new[] { pts[e.Key], pts[e.Value] });
            else
            {
                // No connectivity given: the points are read as 3D faces, four corners each.
                for (int f = 0; f + 3 < pts.Count; f += 4)
                    for (int k = 0; k < 4; k++) if (!pts[f + k].Equals(pts[f + (k + 1) % 4])) lines.Add(new[] { pts[f + k], pts[f + (k + 1) % 4] });
            }
            return _surface.Append(new SurfaceOperationAddDrawingObject(pts, description) { Edges = lines });
        }

        private SurfaceOperationAddDrawingObject Add(ObjectIdCollection ids, string description)
        {
            var pts = new List<Point3d>();
            foreach (ObjectId id in ids) pts.AddRange(((Autodesk.AutoCAD.DatabaseServices.Entity)id.GetObject(OpenMode.ForRead)).StandInPoints());
            return _surface.Append(new SurfaceOperationAddDrawingObject(pts, description));
        }
    }
}
