/*
 * Rebuilds Civil 3D TIN surfaces as new surfaces. BakeSurface turns a surface's triangles into
 * polyface meshes in model space and triangulates a fresh surface from them; the public entry
 * points add boundary work on top of that. RunGivesId chains the steps: TinTopologyEngine.Analyze
 * finds outer and inner boundary polylines, BuildOuterBakeSurfaces bakes once and clips one part
 * surface per outer polyline, and BuildCombinedSurface pastes the parts together and can hide the
 * inner polylines. Except for the LandXML path, which opens its own transactions, all work runs in
 * the caller's Transaction, and boundary polylines may be reversed in place.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia
{
    public static class TinSurfaceCleanEngine
    {
        // TEK ÇALIŞAN CLEAN → BakeSurface
        public static ObjectId CleanSurface(
            Transaction tr, Database db, TinSurface surf)
        {
            // Returns the id of a new surface named after surf with the suffix _CLEAN; surf itself
            // is only read.
            return BakeSurface(tr, db, surf);
        }

        // Holes olan yüzey için → BakeSurface aynısı
        public static ObjectId CleanSurfaceWithHoles(
            Transaction tr, Database db, TinSurface surf)
        {
            // Delegates to BakeSurface exactly as CleanSurface does, so surfaces with holes get no
            // separate treatment in this path.
            return BakeSurface(tr, db, surf);
        }

        // Topoloji → BakeSurface
        public static ObjectId CleanSurfaceTopology(
            Transaction tr, Database db, TinSurface A)
        {
            // Needs an active document; the editor is used only for progress messages.
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            ed.WriteMessage("\n--- TOPOLOGY ANALYZE ---");

            // The returned result supplies OuterBoundaries and InnerBoundaries as lists of
            // polyline ids, which drive the part and hide steps below.
            var topo = TinTopologyEngine.Analyze(A, tr, db, true);
            ed.WriteMessage($"\nOuter: {topo.OuterBoundaries.Count}");
            ed.WriteMessage($"\nInner: {topo.InnerBoundaries.Count}");

            // --------------------
            // 1) CLEAN (BakeSurface)
            // --------------------
            ObjectId cleanId = CleanSurface(tr, db, A);
            // Reopened so its StyleId can be reused for every part and for TempB.
            var cleanSurface = tr.GetObject(cleanId, OpenMode.ForRead) as TinSurface;

            // --------------------
            // 2) OUTER BOUNDARY PARÇALARI
            // Her outer poly için clean surface'ten ayrı part surface üret
            // --------------------
            var partIds = new List<ObjectId>();

            // The counter advances only for outer ids that open as polylines, so skipped ids leave
            // no gaps: ids [polyline, other, polyline] give B_PART_1 and B_PART_2.
            int partIndex = 1;
            foreach (var outerId in topo.OuterBoundaries)
            {
                // Opened for write because FixPolylineOrientation may reverse the polyline, which
                // changes the drawing object itself.
                var outerPoly = tr.GetObject(outerId, OpenMode.ForWrite) as Polyline;
                if (outerPoly == null) continue;

                // Isolated outer surface
                var partName = "B_PART_" + partIndex;

                // Each part starts as an empty surface with the clean surface's style before the
                // clean data is pasted in.
                ObjectId partId = TinSurface.Create(partName, cleanSurface.StyleId);
                var partSurf = tr.GetObject(partId, OpenMode.ForWrite) as TinSurface;

                // clean yüzeyden kopyala
                partSurf.PasteSurface(cleanId);

                // outer boundary extract
                Point3dCollection outerPts = new Point3dCollection();

                // Orientation is set before the vertices are read, so the point order given to the
                // boundary follows the possibly reversed polyline.
                FixPolylineOrientation(outerPoly, shouldBeCCW:false);

                // Only vertex positions are read, not bulges, so arc segments reach the boundary
                // as straight chords between vertices.
                for (int i = 0; i < outerPoly.NumberOfVertices; i++)
                    outerPts.Add(outerPoly.GetPoint3dAt(i));

                // küçük bir boundary definition
                partSurf.BoundariesDefinition.AddBoundaries(
                    outerPts,
                    1.000000,
                    SurfaceBoundaryType.Outer,
                    true);

                // Rebuild applies the pasted data and the outer boundary so the part holds only
                // triangles inside its polygon.
                partSurf.Rebuild();

                partIds.Add(partId);
                partIndex++;
            }

            // --------------------
            // 3) COMBINE PARTS
            // --------------------
            ObjectId combinedId = TinSurface.Create("TempB", cleanSurface.StyleId);
            var combinedSurf = tr.GetObject(combinedId, OpenMode.ForWrite) as TinSurface;

            foreach (var partId in partIds)
            {
                combinedSurf.PasteSurface(partId);
            }

            // Rebuilt once after all pastes, before the hide boundaries are added.
            combinedSurf.Rebuild();

            // --------------------
            // 4) INNER BOUNDARIES
            // --------------------
            var innerPolys = topo.InnerBoundaries
                .Select(id =>
                {
                    // Absolute area is the sort key, so polyline orientation does not affect the
                    // order.
                    var pl = tr.GetObject(id, OpenMode.ForWrite) as Polyline;
                    return new { poly = pl, area = Math.Abs(pl.Area) };
                })
                .OrderByDescending(x => x.area)
                .ToList();

            // Largest holes are added first. Points are taken as stored, with no orientation
            // change, and each polyline becomes a Hide boundary that removes TempB's triangles
            // inside it.
            foreach (var ipoly in innerPolys)
            {
                Point3dCollection pts = new Point3dCollection();

                for (int i = 0; i < ipoly.poly.NumberOfVertices; i++)
                    pts.Add(ipoly.poly.GetPoint3dAt(i));      // SAF POINT (dokunmadan)

                combinedSurf.BoundariesDefinition.AddBoundaries(
                    pts,
                    1.000000,
                    SurfaceBoundaryType.Hide,
                    true);
            }

            // Second rebuild applies the hide boundaries added above.
            combinedSurf.Rebuild();

            ed.WriteMessage("\nTempB üretildi.");
            return combinedId;
        }

        //FINAL DOLU MESH
        private static ObjectId BakeSurface(
    Transaction tr, Database db, TinSurface src)
        {
            // The triangle list is built once; each pass of the loop then takes the next 10000
            // entries from it.
            var tris = src.GetTriangles(false).ToList();
            var ids = new ObjectIdCollection();
            // A polyface mesh indexes its vertices with shorts, so every 10000 triangles make a
            // mesh of their own.
            int start = 0;
            // A do-while runs at least once, so a surface with no triangles still yields one empty
            // mesh. With 25000 triangles, start takes 0, 10000 and 20000, giving meshes of 10000,
            // 10000 and 5000 triangles, and the loop ends when start reaches 30000.
            do
            {
                // Map and vertex list are fresh for every chunk, so indices restart at 0 per mesh
                // and a corner shared across two chunks is stored once in each mesh.
                var map = new Dictionary<VKey, int>();
                var verts = new List<Point3d>();
                var faces = new List<Tuple<int, int, int>>();

                foreach (var t in tris.Skip(start).Take(10000))
                {
                    // GetIndex returns the existing index of a point already seen in this chunk,
                    // so triangles that share a corner share a mesh vertex.
                    int i1 = GetIndex(map, verts, t.Vertex1.Location);
                    int i2 = GetIndex(map, verts, t.Vertex2.Location);
                    int i3 = GetIndex(map, verts, t.Vertex3.Location);
                    faces.Add(Tuple.Create(i1, i2, i3));
                }

                // The meshes have to be database-resident entities for AddFromPolyFaces to take
                // their ids, so each one is appended to model space and registered with the
                // transaction.
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                PolyFaceMesh pfm = new PolyFaceMesh();
                ObjectId pfmId = ms.AppendEntity(pfm);
                tr.AddNewlyCreatedDBObject(pfm, true);

                foreach (var p in verts)
                {
                    // Vertices are appended in list order, so a mesh vertex's position is its list
                    // index plus one, which the face records rely on.
                    PolyFaceMeshVertex pv = new PolyFaceMeshVertex(p);
                    pfm.AppendVertex(pv);
                    tr.AddNewlyCreatedDBObject(pv, true);
                }

                foreach (var f in faces)
                {
                    // FaceRecord indices are 1-based, so each 0-based list index gets 1 added. They
                    // are shorts: a mesh of at most 10000 triangles has at most 30000 vertices.
                    FaceRecord fr = new FaceRecord(
                        (short)(f.Item1 + 1),
                        (short)(f.Item2 + 1),
                        (short)(f.Item3 + 1),
                        0);
                    pfm.AppendFaceRecord(fr);
                    tr.AddNewlyCreatedDBObject(fr, true);
                }
                // The polyface meshes remain in model space after baking; only TMP_BAKE is erased
                // later.
                ids.Add(pfmId);
            }
            while ((start += 10000) < tris.Count);

            // BAKE
            ObjectId tmpId = TinSurface.Create("TMP_BAKE", src.StyleId);
            TinSurface tmp = tr.GetObject(tmpId, OpenMode.ForWrite) as TinSurface;

            // The meshes are added to TMP_BAKE, not directly to the clean surface. The clean
            // surface then only receives a paste operation of TMP_BAKE.
            tmp.DrawingObjectsDefinition.AddFromPolyFaces(ids, true, "");
            // Rebuild triangulates TMP_BAKE from the mesh faces before its data is pasted.
            tmp.Rebuild();

            // The result is named after the source with _CLEAN and keeps the source style.
            ObjectId cleanId = TinSurface.Create($"{src.Name}_CLEAN", src.StyleId);
            TinSurface clean = tr.GetObject(cleanId, OpenMode.ForWrite) as TinSurface;

            clean.PasteSurface(tmpId);
            clean.Rebuild();                 // SADECE OBJECT GEOMETRY

            // TMP (ham mesh) SİLİNİYOR
            TinSurface tmpToErase =
                tr.GetObject(tmpId, OpenMode.ForWrite) as TinSurface;

            // TMP_BAKE is erased only after clean has been pasted from it and rebuilt.
            if (tmpToErase != null)
                tmpToErase.Erase();

            return cleanId;
        }

        // ESKİ ÇALIŞAN BAKE KODU (KORUNDU)
        private static ObjectId BakeSurfaceESKI(
            Transaction tr, Database db, TinSurface src)
        {
            var tris = src.GetTriangles(false).ToList();
            var map = new Dictionary<VKey, int>();
            var verts = new List<Point3d>();
            var faces = new List<Tuple<int, int, int>>();

            foreach (var t in tris)
            {
                int i1 = GetIndex(map, verts, t.Vertex1.Location);
                int i2 = GetIndex(map, verts, t.Vertex2.Location);
                int i3 = GetIndex(map, verts, t.Vertex3.Location);
                faces.Add(Tuple.Create(i1, i2, i3));
            }

            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

            PolyFaceMesh pfm = new PolyFaceMesh();
            ObjectId pfmId = ms.AppendEntity(pfm);
            tr.AddNewlyCreatedDBObject(pfm, true);

            foreach (var p in verts)
            {
                PolyFaceMeshVertex pv = new PolyFaceMeshVertex(p);
                pfm.AppendVertex(pv);
                tr.AddNewlyCreatedDBObject(pv, true);
            }

            foreach (var f in faces)
            {
                FaceRecord fr = new FaceRecord(
                    (short)(f.Item1 + 1),
                    (short)(f.Item2 + 1),
                    (short)(f.Item3 + 1),
                    0);
                pfm.AppendFaceRecord(fr);
                tr.AddNewlyCreatedDBObject(fr, true);
            }

            // BAKE
            ObjectId tmpId = TinSurface.Create("TMP_BAKE", src.StyleId);
            TinSurface tmp = tr.GetObject(tmpId, OpenMode.ForWrite) as TinSurface;

            var ids = new ObjectIdCollection();
            ids.Add(pfmId);
            tmp.DrawingObjectsDefinition.AddFromPolyFaces(ids, true, "");
            tmp.Rebuild();

            ObjectId cleanId = TinSurface.Create($"{src.Name}_CLEAN", src.StyleId);
            TinSurface clean = tr.GetObject(cleanId, OpenMode.ForWrite) as TinSurface;

            clean.PasteSurface(tmpId);
            clean.Rebuild();

            return cleanId;
        }

        /// <summary>
        /// Looks up the point's VKey. On a miss it records the next list index and appends the
        /// point, so indices are 0-based and dense: points A, B, A return 0, 1, 0 and leave a list
        /// of two points.
        /// </summary>
        static int GetIndex(Dictionary<VKey, int> map,
                    List<Point3d> list,
                    Point3d p)
        {
            var k = new VKey(p);
            if (!map.ContainsKey(k))
            {
                map[k] = list.Count;
                list.Add(p);
            }
            return map[k];
        }

        /// <summary>
        /// Result of BuildOuterBakeSurfaces: the baked surface id, which is ObjectId.Null when
        /// baking failed, and the part surface ids in creation order.
        /// </summary>
        public class BakeResult
        {
            public ObjectId BakeId;
            public List<ObjectId> CloneIds;
        }

        /// <summary>
        /// Outer boundary partlarını ayrı clean surface’ler olarak üretir.
        /// BakeId ve CloneIds döndürür.
        /// </summary>
        public static BakeResult BuildOuterBakeSurfaces(Transaction tr, Database db, TinSurface A, TinTopologyResult topo)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            ed.WriteMessage($"\nOuter Boundaries: {topo.OuterBoundaries.Count}");
            ed.WriteMessage($"\nInner Boundaries: {topo.InnerBoundaries.Count}");

            // ----------------------------
            // 1) CLEAN (BakeSurface)
            // ----------------------------
            ed.WriteMessage("\nBake surface oluşturuluyor...");
            // The baked surface is created once and shared by every part below.
            ObjectId bakeId = CleanSurface(tr, db, A);
            TinSurface clean = tr.GetObject(bakeId, OpenMode.ForRead) as TinSurface;
            // If the baked id does not open as a TinSurface, no parts are built and the result
            // carries ObjectId.Null with an empty list.
            if (clean == null)
            {
                ed.WriteMessage("\nBake surface oluşturulamadı.");
                return new BakeResult { BakeId = ObjectId.Null, CloneIds = new List<ObjectId>() };
            }

            // ----------------------------
            // 2) OUTER BOUNDARY PARÇALARI
            // ----------------------------
            List<ObjectId> cloneIds = new List<ObjectId>();

            // Part names are A's name plus _PART_ and a counter that advances only for ids that
            // open as polylines.
            int partIndex = 1;
            foreach (var outerId in topo.OuterBoundaries)
            {
                var outerPoly = tr.GetObject(outerId, OpenMode.ForWrite) as Polyline;
                if (outerPoly == null) continue;

                // 1) clean surface clone (isolated)
                string cloneName = A.Name + "_PART_" + partIndex;

                ObjectId cloneId = TinSurface.Create(cloneName, clean.StyleId);
                TinSurface cloneSurf = tr.GetObject(cloneId, OpenMode.ForWrite) as TinSurface;

                // 2) Outer boundary extract
                Point3dCollection outerPts = new Point3dCollection();
                // Reversed in place when needed so the stored polyline counts as counterclockwise,
                // judged by the sign of its Area.
                FixPolylineOrientation(outerPoly, shouldBeCCW: true);

                for (int i = 0; i < outerPoly.NumberOfVertices; i++)
                {
                    outerPts.Add(outerPoly.GetPoint3dAt(i));
                }

                // The DataClip boundary is added before the paste. Civil 3D data clip boundaries
                // limit the data added after them in the definition, so swapping these two steps
                // would let the whole baked surface through.
                cloneSurf.BoundariesDefinition.AddBoundaries(
                    outerPts,
                    1.000000,
                    SurfaceBoundaryType.DataClip,
                    true);
                cloneSurf.PasteSurface(bakeId); // clean içeriği kopyala
                cloneSurf.Rebuild();

                cloneIds.Add(cloneId);
                partIndex++;
            }

            ed.WriteMessage($"\nToplam clone surface: {cloneIds.Count}");

            return new BakeResult
            {
                BakeId = bakeId,
                CloneIds = cloneIds
            };
        }

        /// <summary>
        /// Replaces a surface by writing it to LandXML, erasing it and importing the file again,
        /// then looks for the new surface by the old name. Errors are written to the command line
        /// and not rethrown.
        /// </summary>
        public static void CleanSurfaceViaXML_DeleteAndReimport(TinSurface surf)
        {
            var doc = AcadApp.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            try
            {
                ed.WriteMessage("\n[PELNEVIO] XML CLEAN (DELETE + IMPORT) başlıyor...");

                CivilDocument civilDoc = CivilApplication.ActiveDocument;

                // Read before the erase, because the lookup after the import has only this string
                // to go on.
                string surfName = surf.Name;
                // A fixed file name in the temp folder, overwritten on every run.
                string xml = Path.Combine(Path.GetTempPath(), "PELNEVIO_temp.xml");

                ed.WriteMessage("\n[PELNEVIO] Export hazırlanıyor...");

                // The export command works on the implied selection, so surf is preselected just
                // before it and the selection is cleared right after.
                ed.SetImpliedSelection(new ObjectId[] { surf.ObjectId });

                // Editor.Command runs the command synchronously, so the export has finished before
                // the erase starts.
                ed.Command("._AeccLandXmlOutNoDialog", xml);

                ed.SetImpliedSelection(new ObjectId[] { });

                ed.WriteMessage("\n[PELNEVIO] XML export OK.");

                // DELETE
                using (var tr1 = db.TransactionManager.StartTransaction())
                {
                    // Reopened in a separate transaction that is committed at once, so the erase
                    // is in the database before the import runs and stays even if the import later
                    // fails.
                    TinSurface old =
                        tr1.GetObject(surf.ObjectId, OpenMode.ForWrite) as TinSurface;

                    if (old != null && !old.IsErased)
                    {
                        old.Erase();
                    }

                    tr1.Commit();
                }

                ed.WriteMessage("\n[PELNEVIO] Eski surface silindi.");

                // IMPORT
                ed.WriteMessage("\n[PELNEVIO] XML import başlatılıyor...");
                ed.Command("._AeccLandXmlInNoDialog", xml);
                ed.WriteMessage("\n[PELNEVIO] XML import OK.");

                // YENİ YÜZEY
                ObjectId newId = ObjectId.Null;

                using (var tr2 = db.TransactionManager.StartTransaction())
                {
                    // Takes the first TinSurface whose name equals the old name; ids that do not
                    // open as TinSurface are skipped.
                    IEnumerable<ObjectId> ids = civilDoc.GetSurfaceIds();

                    foreach (ObjectId id in ids)
                    {
                        TinSurface s =
                            tr2.GetObject(id, OpenMode.ForRead) as TinSurface;

                        if (s != null && s.Name == surfName)
                        {
                            newId = id;
                            break;
                        }
                    }

                    tr2.Commit();
                }

                // With no match the method returns after a message; otherwise the found id is used
                // only for this check.
                if (newId == ObjectId.Null)
                {
                    ed.WriteMessage("\n[ERROR] Yeni surface bulunamadı.");
                    return;
                }

                ed.WriteMessage("\n[PELNEVIO] CLEAN TAMAMLANDI ✔ → " + surfName);
            }
            catch (System.Exception ex)
            {
                // Any exception ends the method with a message; steps already done, such as the
                // committed erase, are not undone.
                ed.WriteMessage("\n[ERROR] " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces target's definition with copyCat's triangles. They pass through a temporary
        /// polyface mesh, target's operations are cleared, the mesh is added, and the triangle
        /// counts are compared. ed is optional, and with null every message is skipped.
        /// </summary>
        public static void ApplyTrianglesFromCopyCat(
    Transaction tr,
    Database db,
    TinSurface copyCat,
    TinSurface target,
    Editor ed = null)
        {
            // Nothing happens if either surface is null, and no message is written in that case.
            if (copyCat == null || target == null)
                return;

            ed?.WriteMessage("\n[PELNEVIO] Triangle transfer başlıyor...");

            TinSurfaceTriangleCollection tris = copyCat.GetTriangles(false);

            if (tris == null || tris.Count == 0)
            {
                ed?.WriteMessage("\n[ERROR] CopyCat triangle bulunamadı.");
                return;
            }

            // Corners are merged through GetIndex as in BakeSurface, here into a single mesh.
            Dictionary<VKey, int> map = new Dictionary<VKey, int>();

            List<Point3d> verts = new List<Point3d>();
            List<Tuple<int, int, int>> faces = new List<Tuple<int, int, int>>();

            foreach (TinSurfaceTriangle t in tris)
            {
                int i1 = GetIndex(map, verts, t.Vertex1.Location);
                int i2 = GetIndex(map, verts, t.Vertex2.Location);
                int i3 = GetIndex(map, verts, t.Vertex3.Location);

                faces.Add(Tuple.Create(i1, i2, i3));
            }

            ed?.WriteMessage($"\n[INFO] Vertex: {verts.Count} | Face: {faces.Count}");

            // PFM oluştur
            BlockTable bt =
                (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

            BlockTableRecord ms =
                (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace],
                    OpenMode.ForWrite);

            PolyFaceMesh pfm = new PolyFaceMesh();
            ObjectId pfmId = ms.AppendEntity(pfm);
            tr.AddNewlyCreatedDBObject(pfm, true);

            // vertices
            foreach (Point3d p in verts)
            {
                PolyFaceMeshVertex pv = new PolyFaceMeshVertex(p);
                pfm.AppendVertex(pv);
                tr.AddNewlyCreatedDBObject(pv, true);
            }

            // faces
            foreach (Tuple<int, int, int> f in faces)
            {
                FaceRecord fr = new FaceRecord(
                    (short)(f.Item1 + 1),
                    (short)(f.Item2 + 1),
                    (short)(f.Item3 + 1),
                    0);

                pfm.AppendFaceRecord(fr);
                tr.AddNewlyCreatedDBObject(fr, true);
            }

            // FULL RESET
            target.UpgradeOpen();

            // target must already be open in the transaction for UpgradeOpen to succeed.
            // Operations are removed from the last index down so each RemoveAt leaves the
            // remaining indices valid: a count of 3 removes 2, then 1, then 0.
            for (int i = target.Operations.Count - 1; i >= 0; i--)
            {
                target.Operations.RemoveAt(i);
            }

            // Rebuilding after the reset leaves target empty before the mesh is added.
            target.Rebuild();

            // APPLY
            ObjectIdCollection ids = new ObjectIdCollection();
            ids.Add(pfmId);

            target.DrawingObjectsDefinition.AddFromPolyFaces(ids, true, "");

            target.Rebuild();

            // A snapshot, if present, is rebuilt so it reflects the new triangles.
            if (target.HasSnapshot)
                target.RebuildSnapshot();

            // CHECK
            int srcTri = tris.Count;
            // Counted after the rebuild so it can be compared with the source count taken earlier.
            int newTri = target.GetTriangles(false).Count();

            ed?.WriteMessage($"\n[CHECK] SRC: {srcTri} | NEW: {newTri}");

            // A difference in either direction gives the warning; the transfer is kept either way.
            if (Math.Abs(srcTri - newTri) > 0)
            {
                ed?.WriteMessage("\n[WARNING] Triangle mismatch detected!");
            }
            else
            {
                ed?.WriteMessage("\n[OK] Triangle transfer başarılı.");
            }

            // The temporary mesh is erased after the surface has been rebuilt from it.
            if (!pfm.IsErased)
                pfm.Erase();
            ed?.WriteMessage("\n[PELNEVIO] İşlem tamamlandı.");
        }

        /// <summary>
        /// Returned by RunGivesId: the combined surface, the part surfaces pasted into it, and the
        /// baked surface the parts were clipped from.
        /// </summary>
        public class CombinedResult
        {
            public ObjectId CombinedId;
            public List<ObjectId> CloneIds;
            public ObjectId CleanBakeId;
        }

        /// <summary>
        /// Pastes every clone into a new, empty surface named after A plus _COMBINED, with A's
        /// style. If keepGaps is true, the inner polylines are then added as Hide boundaries. A is
        /// read only for its name and style.
        /// </summary>
        public static ObjectId BuildCombinedSurface(Transaction tr, Database db, TinSurface A, List<ObjectId> clones, List<ObjectId> innerBoundaries, bool keepGaps)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            // ----------------------------
            // 1) COMBINED BOŞ SURFACE OLUŞTUR
            // ----------------------------
            string combinedName = A.Name + "_COMBINED";

            ObjectId combinedId = TinSurface.Create(combinedName, A.StyleId);
            TinSurface combinedSurf = tr.GetObject(combinedId, OpenMode.ForWrite) as TinSurface;

            // ----------------------------
            // 2) CLONE SURFACE’LERİ PASTE ET
            // ----------------------------
            foreach (ObjectId cloneId in clones)
            {
                combinedSurf.PasteSurface(cloneId);
            }

            // Rebuilt after pasting so the combined triangles exist before any boundaries are
            // added.
            combinedSurf.Rebuild();
            ed.WriteMessage("\nClone yüzeyler combined surface içine paste edildi.");

            // ----------------------------
            // 3) EXTERIOR GAP BOUNDARIES
            // En büyük alanlı innerleri ekle
            // ----------------------------
            if (keepGaps)
            {
                // Sorted by absolute area, largest first, the same order CleanSurfaceTopology
                // uses.
                var innerList = innerBoundaries
                    .Select(id =>
                    {
                        var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                        return new { poly = pl, area = Math.Abs(pl.Area) };
                    })
                    .OrderByDescending(x => x.area)
                    .ToList();

                foreach (var inner in innerList)
                {
                    // The test uses the signed Area, so any value below 0.0001, negative values
                    // included, skips the polyline.
                    if (inner.poly.Area < 0.0001)
                        continue;

                    Polyline pl =  inner.poly;
                    // Opened for read above and upgraded here, because FixPolylineOrientation may
                    // reverse it in place.
                    pl.UpgradeOpen();

                    // Inner polylines are made clockwise, the opposite of the outer polylines in
                    // BuildOuterBakeSurfaces.
                    FixPolylineOrientation(pl, shouldBeCCW: false);

                    Point3dCollection col = new Point3dCollection();
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                        col.Add(pl.GetPoint3dAt(i));

                    combinedSurf.BoundariesDefinition.AddBoundaries(
                        col,
                        1.000000,
                        SurfaceBoundaryType.Hide,
                        true);
                }

                combinedSurf.Rebuild();
                ed.WriteMessage("\nInner boundaryler hide olarak eklendi.");
            }
            else
            {
                ed.WriteMessage("\nInner boundaryler atlandı.");
            }

            return combinedId;
        }

        /// <summary>
        /// Orientation is judged only by the sign of Area: positive counts as counterclockwise,
        /// zero and negative count as clockwise. Area -12 with shouldBeCCW true reverses, Area 12
        /// with shouldBeCCW false reverses, and Area 0 is reversed only when shouldBeCCW is true.
        /// </summary>
        private static void FixPolylineOrientation(Polyline pl, bool shouldBeCCW)
        {
            double a = pl.Area;
            bool isCCW = a > 0;

            // outer istiyorsak CCW olmalı
            if (shouldBeCCW && !isCCW)
                pl.ReverseCurve();

            // inner istiyorsak CW olmalı
            if (!shouldBeCCW & isCCW)
                pl.ReverseCurve();
        }

        private static void CopySurfaceTrianglesLossless(Transaction tr,Database db,TinSurface source,TinSurface target)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            if (source == null || target == null)
                return;

            ed.WriteMessage("\nTIN triangles birebir kopyalanıyor...");

            // ----------------------------
            // SOURCE TRIANGLES
            // ----------------------------
            TinSurfaceTriangleCollection tris = source.GetTriangles(false);

            // ----------------------------
            // TEMP PolyFaceMesh OLUŞTUR
            // ----------------------------
            BlockTable bt =
                (BlockTable)tr.GetObject(
                    db.BlockTableId,
                    OpenMode.ForRead);

            BlockTableRecord ms =
                (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace],
                    OpenMode.ForWrite);

            PolyFaceMesh pfm = new PolyFaceMesh();
            ObjectId pfmId = ms.AppendEntity(pfm);
            tr.AddNewlyCreatedDBObject(pfm, true);

            // ----------------------------
            // VERTEX MAP
            // ----------------------------
            Dictionary<Point3d, int> vertexMap =
                new Dictionary<Point3d, int>();

            List<Point3d> vertices =
                new List<Point3d>();

            List<Tuple<int, int, int>> faces =
                new List<Tuple<int, int, int>>();

            // ----------------------------
            // EXTRACT EXACT TRIANGLES
            // ----------------------------
            foreach (TinSurfaceTriangle tri in tris)
            {
                Point3d p1 = tri.Vertex1.Location;
                Point3d p2 = tri.Vertex2.Location;
                Point3d p3 = tri.Vertex3.Location;

                int i1 = GetIndexExact(vertexMap, vertices, p1);
                int i2 = GetIndexExact(vertexMap, vertices, p2);
                int i3 = GetIndexExact(vertexMap, vertices, p3);

                faces.Add(Tuple.Create(i1, i2, i3));
            }

            // ----------------------------
            // BUILD PFM
            // ----------------------------
            foreach (Point3d p in vertices)
            {
                PolyFaceMeshVertex pv =
                    new PolyFaceMeshVertex(p);

                pfm.AppendVertex(pv);

                tr.AddNewlyCreatedDBObject(pv, true);
            }

            foreach (var f in faces)
            {
                FaceRecord fr =
                    new FaceRecord(
                        (short)(f.Item1 + 1),
                        (short)(f.Item2 + 1),
                        (short)(f.Item3 + 1),
                        0);

                pfm.AppendFaceRecord(fr);

                tr.AddNewlyCreatedDBObject(fr, true);
            }

            // ----------------------------
            // PASTE INTO TARGET
            // ----------------------------
            ObjectIdCollection ids =
                new ObjectIdCollection();

            ids.Add(pfmId);

            target.DrawingObjectsDefinition
                .AddFromPolyFaces(
                    ids,
                    true,
                    "");

            target.Rebuild();

            // ----------------------------
            // TEMP ERASE
            // ----------------------------
            if (!pfm.IsErased)
                pfm.Erase();

            ed.WriteMessage("\nTIN birebir kopyalandı.");
        }

        static int GetIndexExact(Dictionary<Point3d, int> map, List<Point3d> list, Point3d p)
        {
            if (!map.ContainsKey(p))
            {
                map[p] = list.Count;
                list.Add(p);
            }
            return map[p];
        }

        private static void CopySurfaceTrianglesFast(Transaction tr, Database db, TinSurface source, TinSurface target)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            ed.WriteMessage("\nFast triangle copy başlıyor...");

            TinSurfaceTriangleCollection tris = source.GetTriangles(false);

            BlockTable bt =
                (BlockTable)tr.GetObject(
                    db.BlockTableId,
                    OpenMode.ForRead);

            BlockTableRecord ms =
                (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace],
                    OpenMode.ForWrite);

            ObjectIdCollection ids =new ObjectIdCollection();

            foreach (TinSurfaceTriangle t in tris)
            {
                Point3d p1 = t.Vertex1.Location;
                Point3d p2 = t.Vertex2.Location;
                Point3d p3 = t.Vertex3.Location;

                Face face = new Face(p1, p2, p3, true, true, true, true);

                ObjectId id = ms.AppendEntity(face);
                tr.AddNewlyCreatedDBObject(face, true);

                ids.Add(id);
            }

            target.DrawingObjectsDefinition.AddFrom3DFaces(ids, true, "");
            target.Rebuild();

            foreach (ObjectId id in ids)
            {
                DBObject obj = tr.GetObject(id, OpenMode.ForWrite);
                if (obj != null && !obj.IsErased)
                    obj.Erase();
            }

            ed.WriteMessage("\nFast triangle copy tamamlandı.");
        }

        private static ObjectId CloneSurface(
                Transaction tr,
                Database db,
                ObjectId sourceId)
        {
            IdMapping map = new IdMapping();

            ObjectIdCollection ids = new ObjectIdCollection();
            ids.Add(sourceId);

            db.DeepCloneObjects(
                ids,
                db.CurrentSpaceId,
                map,
                false);

            foreach (IdPair pair in map)
            {
                if (pair.IsCloned)
                    return pair.Value;
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Returns the id of the PELNEVIO_HelperWaste layer, creating it turned on and thawed if it
        /// does not exist. The layer table is opened for write only when the layer has to be added.
        /// </summary>
        internal static ObjectId EnsureHelperWasteLayer(Transaction tr, Database db)
        {
            // Returns ObjectId.Null when the layer table does not open as a LayerTable.
            LayerTable lt = tr.GetObject(
                    db.LayerTableId,
                    OpenMode.ForRead) as LayerTable;

            if (lt == null)
                return ObjectId.Null;

            if (lt.Has("PELNEVIO_HelperWaste"))
                return lt["PELNEVIO_HelperWaste"];

            lt.UpgradeOpen();

            LayerTableRecord rec =
                new LayerTableRecord();

            rec.Name = "PELNEVIO_HelperWaste";
            rec.IsOff = false;
            rec.IsFrozen = false;

            ObjectId id = lt.Add(rec);
            // Registered with the transaction right after it is added, so the new layer is
            // committed or rolled back together with the caller's transaction.
            tr.AddNewlyCreatedDBObject(rec, true);

            return id;
        }

        /// <summary>
        /// Command-level entry points that run inside the caller's transaction.
        /// </summary>
        public class TinCleanCommand
        {
            public static void Run(Transaction tr, Database db, TinSurface surf, bool gapllStay)
            {
                var ed = AcadApp.DocumentManager.MdiActiveDocument.Editor;

                if (surf == null)
                {
                    ed.WriteMessage("\nSurface okunamadı.");
                    return;
                }

                ed.WriteMessage("\nSurface temizleniyor...");
                ed.WriteMessage("\nCombined surface üçgenleri kopyalanıyor...");

                // The surface's id and name go to ExportCommands.ExportXmlFinal, the only call in
                // this method that acts on the surface; the remaining lines write messages.
                ExportCommands.ExportXmlFinal(surf.ObjectId, surf.Name);

                ed.WriteMessage("\nSurface güncellendi.");
                ed.WriteMessage("\nCombined surface bake ediliyor...");

                ed.WriteMessage("\nSurface güncellendi.");
                ed.WriteMessage("\n[Clean] Surface temizleme tamamlandı.");
            }

            private static bool WaitForFile(string path, int timeoutMs)
            {
                int t = 0;

                while (t < timeoutMs)
                {
                    System.Threading.Thread.Sleep(200);
                    t += 200;
                }

                return false;
            }

            /// <summary>
            /// Runs the pipeline in order: topology analysis, then baking with one clipped part per
            /// outer polyline, then combining. gapllStay is passed on as keepGaps.
            /// </summary>
            public static CombinedResult RunGivesId(Transaction tr, Database db,
            TinSurface surf, bool gapllStay)
            {
                var editor = AcadApp.DocumentManager.MdiActiveDocument.Editor;

                if (surf == null)
                {
                    editor.WriteMessage("\nSurface okunamadı.");
                    // For a null surface, CleanBakeId is not set and keeps the default
                    // ObjectId.Null.
                    return new CombinedResult { CombinedId = ObjectId.Null, CloneIds = new List<ObjectId>() };
                }

                // ---------------------------
                // 1) TOPOLOGY
                // ---------------------------
                var topo = TinTopologyEngine.Analyze(surf, tr, db, true);

                editor.WriteMessage($"\nOuter: {topo.OuterBoundaries.Count}");
                editor.WriteMessage($"\nInner: {topo.InnerBoundaries.Count}");

                // ---------------------------
                // 2) OUTER BOUNDARY CLONE SURFACE’LER
                //    + BakeId GERİ ALINIYOR
                // ---------------------------
                var resultBake = TinSurfaceCleanEngine.BuildOuterBakeSurfaces(tr, db, surf, topo);

                // If baking failed, cloneIds is empty and bakeId is ObjectId.Null, but
                // BuildCombinedSurface still runs and creates a combined surface with no pasted
                // data.
                List<ObjectId> cloneIds = resultBake.CloneIds;
                ObjectId bakeId = resultBake.BakeId;

                // ---------------------------
                // 3) COMBINED SURFACE OLUŞTUR
                // ---------------------------
                ObjectId combinedId = TinSurfaceCleanEngine.BuildCombinedSurface(

                    tr,
                    db,
                    surf,
                    cloneIds,
                    topo.InnerBoundaries,
                    gapllStay
                );

                editor.WriteMessage("\nCombined surface oluşturuldu.");

                return new CombinedResult
                {
                    CombinedId = combinedId,
                    CloneIds = cloneIds,
                    CleanBakeId = bakeId
                };
            }
        }
    }
}
