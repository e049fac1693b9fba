// Stand-in for AutoCAD's SubDMesh faceter. The solid modeller is not rebuilt: a solid is meshed as the convex hull
// of the points it was made from (exact for boxes and extruded convex profiles), outward-facing triangles.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class SubDMesh : Entity
    {
        /// <summary>
        /// The faceter argument is ignored, so no setting changes the mesh, unlike AutoCAD, where
        /// it sets the mesh's density and smoothing.
        /// </summary>
        public static MeshDataCollection GetObjectMesh(Entity entity, MeshFaceterData faceter)
        {
            var solid = entity as Solid3d ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: not a solid");
            var pts = new List<Point3d>();
            foreach (var p in solid.DefiningPoints) if (!pts.Any(q => q.DistanceTo(p) < 1e-9)) pts.Add(p);
            var mesh = new MeshDataCollection();
            var faces = Hull(pts);
            var used = faces.SelectMany(f => f).Distinct().ToList();
            foreach (int i in used) mesh.VertexArray.Add(pts[i]);
            foreach (var f in faces) { mesh.FaceArray.Add(3); foreach (int i in f) mesh.FaceArray.Add(used.IndexOf(i)); }
            return mesh;
        }

        /// <summary>Incremental convex hull: faces (a, b, c) counter-clockwise seen from outside.</summary>
        private static List<int[]> Hull(List<Point3d> p)
        {
            var faces = new List<int[]>();
            if (p.Count < 4) return faces;
            int a = 0, b = Enumerable.Range(0, p.Count).OrderByDescending(i => p[i].DistanceTo(p[a])).First();
            Vector3d ab = p[b] - p[a];
            int c = Enumerable.Range(0, p.Count).OrderByDescending(i => ab.CrossProduct(p[i] - p[a]).Length).First();
            Vector3d n = ab.CrossProduct(p[c] - p[a]);
            int d = Enumerable.Range(0, p.Count).OrderByDescending(i => Math.Abs(n.DotProduct(p[i] - p[a]))).First();
            double scale = Math.Max(1e-9, ab.Length);
            if (n.Length < 1e-12 * scale * scale || Math.Abs(n.DotProduct(p[d] - p[a])) < 1e-9 * scale * scale * scale) return faces;
            if (n.DotProduct(p[d] - p[a]) > 0) { int t = b; b = c; c = t; }
            faces.Add(new[] { a, b, c }); faces.Add(new[] { a, d, b }); faces.Add(new[] { b, d, c }); faces.Add(new[] { c, d, a });
            for (int q = 0; q < p.Count; q++)
            {
                if (q == a || q == b || q == c || q == d) continue;
                var visible = faces.Where(f => Normal(p, f).DotProduct(p[q] - p[f[0]]) > 1e-9 * scale * scale * scale).ToList();
                if (visible.Count == 0) continue;
                var edges = visible.SelectMany(f => new[] { (f[0], f[1]), (f[1], f[2]), (f[2], f[0]) }).ToList();
                var horizon = edges.Where(e => !edges.Contains((e.Item2, e.Item1))).ToList();
                faces.RemoveAll(visible.Contains);
                foreach (var e in horizon) faces.Add(new[] { e.Item1, e.Item2, q });
            }
            return faces;
        }

        private static Vector3d Normal(List<Point3d> p, int[] f) => (p[f[1]] - p[f[0]]).CrossProduct(p[f[2]] - p[f[0]]);
    }
}
