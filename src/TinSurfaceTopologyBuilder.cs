/*
 * Writes a captured TIN topology into surfaces: either a new throwaway staging surface, or an
 * existing surface after its definition has been wiped. Both routes end in ApplyTopology. It feeds
 * the snapshot's vertices and vertex-index edge pairs into a drawing-objects definition and then
 * rebuilds. On an existing surface, ClearDefinition must run first so the new definition is the
 * only one left.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    internal static class TinSurfaceTopologyBuilder
    {
        /// <summary>
        /// The description attached to the drawing-objects definition that ApplyTopology adds.
        /// </summary>
        private const string InternalDefinitionDescription = "PELNEVIO bağımsız TIN üçgen topolojisi";

        public static ObjectId CreateStagingSurface(Transaction transaction, TinSurface source, TinSurfaceTopologySnapshot snapshot)
        {
            if (transaction == null) throw new ArgumentNullException("transaction");
            if (source == null) throw new ArgumentNullException("source");
            if (snapshot == null) throw new ArgumentNullException("snapshot");

            // The name takes 12 of the 32 hex digits of a new GUID in "N" format, so repeated runs
            // get distinct staging names.
            string stagingName = "PELNEVIO_ISO_TEST_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            ObjectId id = TinSurface.Create(stagingName, source.StyleId);
            TinSurface staging = transaction.GetObject(id, OpenMode.ForWrite) as TinSurface;
            if (staging == null) throw new InvalidOperationException("Geçici doğrulama yüzeyi oluşturulamadı.");
            // The staging surface copies the source's style and layer and then receives the
            // captured topology.
            staging.LayerId = source.LayerId;
            ApplyTopology(staging, snapshot);
            return id;
        }

        public static void ClearDefinition(TinSurface target)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (!target.IsWriteEnabled) target.UpgradeOpen();
            // Any snapshot is removed before the operations are, so none of the old definition
            // survives.
            if (target.HasSnapshot) target.RemoveSnapshot();
            SurfaceOperationCollection operations = target.Operations;
            // Operations are removed from the end backward so that indices still to be visited
            // stay valid. The count check afterwards requires the list to be empty.
            for (int i = operations.Count - 1; i >= 0; i--) operations.RemoveAt(i);
            if (target.Operations.Count != 0)
            {
                throw new InvalidOperationException("Yüzeyin eski definition operasyonları tamamen temizlenemedi.");
            }
        }

        public static void ApplyTopology(TinSurface target, TinSurfaceTopologySnapshot snapshot)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            if (!target.IsWriteEnabled) target.UpgradeOpen();
            // A single triangle is the minimum topology accepted: 3 vertices, 1 face and 3 edges.
            if (snapshot.Vertices.Count < 3 || snapshot.Faces.Count == 0 || snapshot.Edges.Count < 3)
            {
                throw new InvalidOperationException("İzole edilecek TIN topolojisi boş.");
            }

            Point3dCollection vertices = new Point3dCollection();
            for (int i = 0; i < snapshot.Vertices.Count; i++) vertices.Add(snapshot.Vertices[i]);

            // Edge endpoints are indices into `vertices`. That collection was filled in
            // snapshot.Vertices order, so every index still points at the same point.
            List<KeyValuePair<int, int>> edges = new List<KeyValuePair<int, int>>(snapshot.Edges.Count);
            for (int i = 0; i < snapshot.Edges.Count; i++)
            {
                TinEdgeIndex edge = snapshot.Edges[i];
                edges.Add(new KeyValuePair<int, int>(edge.A, edge.B));
            }

            target.DrawingObjectsDefinition.AddFrom3DFaces(vertices, edges, InternalDefinitionDescription);
            // The rebuild makes the triangles reflect the new definition before callers capture
            // and validate them.
            target.Rebuild();
        }
    }
}
