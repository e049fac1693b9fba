/*
 * Captures a TIN surface's visible triangles as an indexed mesh: a deduplicated vertex list, one
 * face per triangle and the distinct edges. Alongside the mesh it records the surface's name,
 * style, layer, description, out-of-date flag and operation count. Corners that give the same
 * TinVertexKey share one vertex index. The Signature is computed from the finished snapshot and
 * becomes the reference that the isolation engines compare against.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    internal static class TinSurfaceTopologyReader
    {
        public static TinSurfaceTopologySnapshot Capture(TinSurface surface)
        {
            if (surface == null) throw new ArgumentNullException("surface");

            TinSurfaceTopologySnapshot snapshot = new TinSurfaceTopologySnapshot();
            snapshot.SourceSurfaceId = surface.ObjectId;
            snapshot.SurfaceName = surface.Name;
            snapshot.StyleId = surface.StyleId;
            snapshot.LayerId = surface.LayerId;
            snapshot.Description = surface.Description;
            snapshot.WasOutOfDate = surface.IsOutOfDate;
            snapshot.OriginalOperationCount = surface.Operations.Count;

            // The false argument asks for the visible triangles only. A null or empty result
            // throws, because there would be no topology to isolate.
            TinSurfaceTriangleCollection triangles = surface.GetTriangles(false);
            if (triangles == null || triangles.Count == 0)
            {
                throw new InvalidOperationException("Seçilen TIN Surface üzerinde okunabilir görünür üçgen bulunamadı.");
            }

            // The capacity is only a hint. For example, 1000 triangles reserve 500 entries, and
            // fewer than 32 triangles get the floor of 16.
            Dictionary<TinVertexKey, int> vertexMap = new Dictionary<TinVertexKey, int>(Math.Max(16, triangles.Count / 2));
            HashSet<TinEdgeIndex> uniqueEdges = new HashSet<TinEdgeIndex>();

            foreach (TinSurfaceTriangle triangle in triangles)
            {
                Point3d p1 = triangle.Vertex1.Location;
                Point3d p2 = triangle.Vertex2.Location;
                Point3d p3 = triangle.Vertex3.Location;

                int a = GetOrAddVertex(snapshot.Vertices, vertexMap, p1);
                int b = GetOrAddVertex(snapshot.Vertices, vertexMap, p2);
                int c = GetOrAddVertex(snapshot.Vertices, vertexMap, p3);
                // Two corners of one triangle mapping to the same key would make a degenerate
                // face, so the whole capture is rejected.
                if (a == b || b == c || c == a)
                {
                    throw new InvalidOperationException("TIN içinde tekrarlı vertex içeren geçersiz bir görünür üçgen bulundu.");
                }

                snapshot.Faces.Add(new TinFaceIndex(a, b, c));
                // The HashSet drops edges that TinEdgeIndex equality treats as the same, so an
                // edge shared by two triangles is stored only once.
                uniqueEdges.Add(new TinEdgeIndex(a, b));
                uniqueEdges.Add(new TinEdgeIndex(b, c));
                uniqueEdges.Add(new TinEdgeIndex(c, a));
            }

            foreach (TinEdgeIndex edge in uniqueEdges) snapshot.Edges.Add(edge);
            // The signature is taken after Faces and Edges are complete, so it reflects the full
            // mesh.
            snapshot.Signature = TinSurfaceTopologyValidator.Capture(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Returns the index already mapped to the point's key, or appends the point and maps its
        /// key to the new position. This keeps every index equal to that point's position in the
        /// vertices list.
        /// </summary>
        private static int GetOrAddVertex(List<Point3d> vertices, Dictionary<TinVertexKey, int> map, Point3d point)
        {
            TinVertexKey key = new TinVertexKey(point);
            int index;
            if (map.TryGetValue(key, out index)) return index;
            index = vertices.Count;
            vertices.Add(point);
            map.Add(key, index);
            return index;
        }
    }
}
