/*
 * Isolates a Civil 3D TIN surface in place: it keeps its ObjectId but no longer depends on its
 * earlier definition operations. Two engines are tried in turn. The snapshot engine freezes the
 * surface into a snapshot and strips the older operations. The topology engine rebuilds the
 * surface from its captured triangles, after first proving that rebuild on a throwaway staging
 * surface. Each engine reads the surface in one locked transaction, reopens it for write in a
 * second, and checks that the triangles and COGO point count did not change in between; any failed
 * check throws before Commit. Counts, engine name, message and elapsed time are reported in a
 * TinSurfaceIsolationResult.
 */
using System;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    internal static class TinSurfaceIsolationService
    {
        /// <summary>
        /// Önce gerçek Civil 3D Snapshot ile, olmazsa dahili topology engine ile doğrulamalı yerinde izolasyon.
        /// </summary>
        public static TinSurfaceIsolationResult ExecuteDeep(Document document, ObjectId surfaceId)
        {
            // The snapshot engine runs first. Only a null or unsuccessful result falls through to
            // the topology engine, so a surface that was frozen successfully is never rebuilt a
            // second time.
            TinSurfaceIsolationResult snapshotResult = ExecuteSnapshotFreeze(document, surfaceId);
            if (snapshotResult != null && snapshotResult.Success)
                return snapshotResult;

            // The snapshot engine's failure text is kept here so it can be reported next to the
            // topology engine's reason if that engine fails too.
            string snapshotMessage = snapshotResult == null ? "Snapshot freeze sonucu alınamadı." : snapshotResult.Message;
            TinSurfaceIsolationResult internalResult = Execute(document, surfaceId);
            if (internalResult != null && internalResult.Success)
            {
                internalResult.EngineName = "Dahili TIN Topology";
                return internalResult;
            }

            string internalMessage = internalResult == null ? "Dahili topology sonucu alınamadı." : internalResult.Message;
            TinSurfaceIsolationResult failed = new TinSurfaceIsolationResult();
            failed.Success = false;
            // Uses the snapshot attempt's surface name when it is non-blank, and otherwise the
            // topology attempt's name. The name can still be null if both engines failed before
            // reading the surface.
            failed.SurfaceName = !string.IsNullOrWhiteSpace(snapshotResult == null ? null : snapshotResult.SurfaceName)
                ? snapshotResult.SurfaceName
                : (internalResult == null ? null : internalResult.SurfaceName);
            // The failure message joins both engines' reasons, each prefixed by its engine label,
            // so neither cause is lost.
            failed.Message = "Yerinde Deep izolasyon doğrulanamadı. [Snapshot Freeze] " + snapshotMessage + " | [Dahili TIN Topology] " + internalMessage;
            failed.EngineName = "Başarısız";
            return failed;
        }

        /// <summary>
        /// Freezes the surface into a snapshot on the same ObjectId and deletes every operation
        /// that existed before it. After each mutation the visible triangles are captured again and
        /// compared with the first capture, and the COGO count is checked before and after.
        /// </summary>
        private static TinSurfaceIsolationResult ExecuteSnapshotFreeze(Document document, ObjectId surfaceId)
        {
            // The stopwatch covers the whole attempt, failures included, and the finally block
            // always stores Duration.
            Stopwatch sw = Stopwatch.StartNew();
            TinSurfaceIsolationResult result = new TinSurfaceIsolationResult();
            // Success stays false unless every check passes and the write transaction has
            // committed.
            result.Success = false;
            result.EngineName = "Snapshot Freeze";
            try
            {
                if (document == null)
                    throw new InvalidOperationException("Aktif AutoCAD belgesi bulunamadı.");

                Database db = document.Database;
                TinIsoSnapshot source;
                // The first phase only reads, so its transaction is left uncommitted. The surface
                // may change before the second phase opens it for write, which is why it is
                // captured again there.
                using (document.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // The `as` cast yields null for any object that is not a TinSurface, and
                        // ValidateSource rejects null. The false argument means an erased object
                        // is not opened.
                        TinSurface surface = tr.GetObject(surfaceId, OpenMode.ForRead, false) as TinSurface;
                        ValidateSource(surface);
                        // The COGO count is passed into the capture so the source snapshot carries
                        // the baseline used by every later COGO check.
                        int cogoBefore = TinIsolationV2Service.CountCogoPoints();
                        source = TinTriangleReader.Capture(surface, cogoBefore);
                        result.SurfaceName = surface.Name;
                        result.TriangleCountBefore = source.Signature.TriangleCount;
                        result.VertexCountBefore = source.Signature.VertexCount;
                        result.OperationCountBefore = surface.Operations.Count;
                        result.CogoCountBefore = cogoBefore;
                    }
                }

                using (document.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        TinSurface surface = tr.GetObject(surfaceId, OpenMode.ForWrite, false) as TinSurface;
                        ValidateSource(surface);
                        int cogoBeforeOperation = TinIsolationV2Service.CountCogoPoints();
                        // If another command added or removed COGO points between the two phases,
                        // the engine stops here before touching the surface.
                        if (cogoBeforeOperation != source.CogoCountBefore)
                            throw new InvalidOperationException("İşlem sırasında COGO nokta sayısı değişti.");

                        TinIsoSnapshot current = TinTriangleReader.Capture(surface, cogoBeforeOperation);
                        string diff;
                        if (!TinIsolationValidatorV2.AreEquivalent(source, current, out diff))
                            throw new InvalidOperationException("Yüzey işlem sırasında değişti. " + diff);

                        // An existing snapshot is removed first so that CreateSnapshot records the
                        // current state. The visible triangles must not change when it is removed.
                        if (surface.HasSnapshot)
                        {
                            surface.RemoveSnapshot();
                            TinIsoSnapshot afterRemove = TinTriangleReader.Capture(surface, cogoBeforeOperation);
                            if (!TinIsolationValidatorV2.AreEquivalent(source, afterRemove, out diff))
                            {
                                throw new InvalidOperationException("Eski snapshot kaldırılırken görünür TIN değişti. " + diff);
                            }
                        }

                        // The operation count is recorded just before the snapshot is taken, so
                        // the appended snapshot operations can be told apart from the older ones.
                        int opsBeforeSnapshot = surface.Operations.Count;
                        surface.CreateSnapshot();
                        if (!surface.HasSnapshot)
                            throw new InvalidOperationException("Yeni surface snapshot oluşturulamadı.");

                        int opsAfterSnapshot = surface.Operations.Count;
                        // Example: 4 operations before and 5 after gives 1 appended operation.
                        // Zero or a negative difference aborts.
                        int snapshotOpsAppended = opsAfterSnapshot - opsBeforeSnapshot;
                        if (snapshotOpsAppended < 1)
                        {
                            throw new InvalidOperationException("Snapshot oluşturuldu ancak snapshot operation Surface.Operations listesine eklenmedi.");
                        }

                        TinIsoSnapshot afterSnapshot = TinTriangleReader.Capture(surface, cogoBeforeOperation);
                        if (!TinIsolationValidatorV2.AreEquivalent(source, afterSnapshot, out diff))
                            throw new InvalidOperationException("Snapshot oluşturulunca TIN değişti. " + diff);

                        // Deletes the first opsBeforeSnapshot entries, walking backward so that
                        // each removal does not shift indices still to be visited. With 4 older
                        // operations it removes indices 3, 2, 1 and 0, leaving only the appended
                        // snapshot entries.
                        for (int operationIndex = opsBeforeSnapshot - 1; operationIndex >= 0; operationIndex--)
                            surface.Operations.RemoveAt(operationIndex);

                        if (!surface.HasSnapshot)
                            throw new InvalidOperationException("Kaynak operasyonlar temizlenirken snapshot kayboldu.");
                        // After removal exactly the appended count must remain; any other count
                        // means the older operations were not all cleared.
                        if (surface.Operations.Count != snapshotOpsAppended)
                        {
                            throw new InvalidOperationException(
                                "Eski source operation'lar tamamen temizlenemedi. Beklenen kalan operation: "
                                + snapshotOpsAppended + " | Gerçek: " + surface.Operations.Count);
                        }

                        // The first rebuild now draws only from the snapshot, so its triangles
                        // must still equal the source capture.
                        surface.Rebuild();
                        TinIsoSnapshot afterRebuild = TinTriangleReader.Capture(surface, cogoBeforeOperation);
                        if (!TinIsolationValidatorV2.AreEquivalent(source, afterRebuild, out diff))
                            throw new InvalidOperationException("Snapshot'tan ilk rebuild topolojiyi değiştirdi. " + diff);

                        // A second rebuild confirms the result is stable across repeated rebuilds
                        // and not only right after the first one.
                        surface.Rebuild();
                        TinIsoSnapshot afterSecondRebuild = TinTriangleReader.Capture(surface, cogoBeforeOperation);
                        if (!TinIsolationValidatorV2.AreEquivalent(source, afterSecondRebuild, out diff))
                            throw new InvalidOperationException("İkinci rebuild topolojiyi değiştirdi. " + diff);

                        int cogoAfter = TinIsolationV2Service.CountCogoPoints();
                        if (cogoAfter != source.CogoCountBefore)
                            throw new InvalidOperationException("İzolasyon sırasında COGO nokta sayısı değişti.");

                        // The reported after-counts come from the second rebuild's capture, the
                        // last state that was validated.
                        result.TriangleCountAfter = afterSecondRebuild.Signature.TriangleCount;
                        result.VertexCountAfter = afterSecondRebuild.Signature.VertexCount;
                        result.OperationCountAfter = surface.Operations.Count;
                        result.CogoCountAfter = cogoAfter;
                        // Commit is the last step, so a throw anywhere above leaves the
                        // transaction uncommitted and its changes are discarded on dispose.
                        tr.Commit();
                    }
                }

                result.Success = true;
                result.Message = "Yüzey aynı ObjectId üzerinde snapshot'a dondurularak tüm eski kaynak bağlantılarından arındırıldı.";
            }
            catch (Exception ex)
            {
                // Every exception, including those from Civil 3D API calls, is turned into a
                // failed result whose Message is the exception text.
                result.Success = false;
                result.Message = ex.Message;
            }
            finally
            {
                sw.Stop();
                result.Duration = sw.Elapsed;
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the surface's definition from its own visible triangle topology. First the
        /// topology is reproduced on a staging surface and compared by signature. Only if that
        /// matches is the original cleared and refilled in the same transaction, and that result is
        /// compared again.
        /// </summary>
        public static TinSurfaceIsolationResult Execute(Document document, ObjectId surfaceId)
        {
            Stopwatch sw = Stopwatch.StartNew();
            TinSurfaceIsolationResult result = new TinSurfaceIsolationResult();
            result.Success = false;

            try
            {
                if (document == null)
                    throw new InvalidOperationException("Aktif AutoCAD belgesi bulunamadı.");

                Database db = document.Database;
                TinSurfaceTopologySnapshot source;
                using (document.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        TinSurface surface = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                        ValidateSource(surface);
                        // The capture holds deduplicated vertices, faces, edges, surface metadata
                        // and the reference signature used by every later comparison.
                        source = TinSurfaceTopologyReader.Capture(surface);
                        // The COGO baseline is stored on the snapshot, and each later check
                        // compares against it.
                        source.CogoCountBefore = CountCogoPoints();
                        result.SurfaceName = source.SurfaceName;
                        result.TriangleCountBefore = source.Signature.TriangleCount;
                        result.VertexCountBefore = source.Signature.VertexCount;
                        result.OperationCountBefore = source.OriginalOperationCount;
                        result.CogoCountBefore = source.CogoCountBefore;
                    }
                }

                using (document.LockDocument())
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        TinSurface surface = tr.GetObject(surfaceId, OpenMode.ForWrite) as TinSurface;
                        ValidateSource(surface);
                        // Only the signature is recomputed here. The full snapshot from the read
                        // phase stays the data that will be applied.
                        TinTopologySignature currentSignature = TinSurfaceTopologyValidator.Capture(surface);
                        string diff;
                        if (!TinSurfaceTopologyValidator.AreEquivalent(source.Signature, currentSignature, out diff))
                        {
                            throw new InvalidOperationException("Yüzey ilk okumadan sonra değişti. İşlem uygulanmadı. " + diff);
                        }
                        if (CountCogoPoints() != source.CogoCountBefore)
                        {
                            throw new InvalidOperationException("İşlem sırasında çizimdeki COGO nokta sayısı değişti. Güvenlik nedeniyle işlem iptal edildi.");
                        }

                        // The staging surface gets the same topology within this transaction. A
                        // mismatch on it stops the run while the original surface is still
                        // unmodified.
                        ObjectId stagingId = TinSurfaceTopologyBuilder.CreateStagingSurface(tr, surface, source);
                        TinSurface staging = tr.GetObject(stagingId, OpenMode.ForWrite) as TinSurface;
                        if (staging == null) throw new InvalidOperationException("Geçici doğrulama yüzeyi okunamadı.");

                        TinTopologySignature stagingSignature = TinSurfaceTopologyValidator.Capture(staging);
                        if (!TinSurfaceTopologyValidator.AreEquivalent(source.Signature, stagingSignature, out diff))
                        {
                            throw new InvalidOperationException("Bu parçalı TIN, Civil 3D dahili nokta/kenar tanımıyla birebir yeniden kurulamadı. Orijinal yüzeye dokunulmadı. Ayrıntı: " + diff);
                        }
                        if (CountCogoPoints() != source.CogoCountBefore)
                        {
                            throw new InvalidOperationException("Staging aşamasında beklenmeyen COGO noktası oluştu. Transaction geri alındı.");
                        }

                        // ClearDefinition removes any snapshot and every operation, so after
                        // ApplyTopology the surface depends only on the captured vertices and
                        // edges.
                        TinSurfaceTopologyBuilder.ClearDefinition(surface);
                        TinSurfaceTopologyBuilder.ApplyTopology(surface, source);

                        // The rebuilt original must match the source signature exactly. Otherwise
                        // the throw prevents Commit.
                        TinTopologySignature finalSignature = TinSurfaceTopologyValidator.Capture(surface);
                        if (!TinSurfaceTopologyValidator.AreEquivalent(source.Signature, finalSignature, out diff))
                        {
                            throw new InvalidOperationException("Ana yüzeye gömülen temiz TIN topolojisi kaynakla birebir değil. Transaction geri alındı. Ayrıntı: " + diff);
                        }

                        int cogoAfter = CountCogoPoints();
                        if (cogoAfter != source.CogoCountBefore)
                        {
                            throw new InvalidOperationException("İzolasyon sırasında COGO nokta sayısı değişti. Transaction geri alındı.");
                        }

                        result.TriangleCountAfter = finalSignature.TriangleCount;
                        result.VertexCountAfter = finalSignature.VertexCount;
                        result.OperationCountAfter = surface.Operations.Count;
                        result.CogoCountAfter = cogoAfter;

                        // On the success path the staging surface is erased before Commit, so only
                        // the isolated original remains in the drawing.
                        if (!staging.IsErased) staging.Erase();
                        tr.Commit();
                    }
                }

                result.Success = true;
                result.EngineName = "Dahili TIN Topology";
                // The message depends on whether the surface was out of date when first read. In
                // that case its visible triangles were kept instead of rebuilding from stale
                // sources.
                result.Message = source.WasOutOfDate
                    ? "TIN yüzeyi mevcut çizim üçgenleri esas alınarak, kayıp/eski kaynaklar rebuild edilmeden bağımsızlaştırıldı."
                    : "TIN yüzeyi mevcut üçgen topolojisi korunarak kaynaklarından bağımsızlaştırıldı.";
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }
            finally
            {
                sw.Stop();
                result.Duration = sw.Elapsed;
            }

            return result;
        }

        /// <summary>
        /// Rejects, in this order, a non-TIN object (null from the `as` cast), a data-shortcut or
        /// vault reference, a volume surface and a locked surface.
        /// </summary>
        private static void ValidateSource(TinSurface source)
        {
            if (source == null) throw new InvalidOperationException("Seçilen obje normal bir TIN Surface değil.");
            if (source.IsReferenceObject)
            {
                throw new InvalidOperationException("Data Shortcut/Vault referans yüzeyi yerinde izole edilemez. Önce yerel bir TIN Surface oluşturun.");
            }
            if (source.IsVolumeSurface) throw new InvalidOperationException("Volume Surface bu araçla izole edilemez.");
            if (source.Lock) throw new InvalidOperationException("TIN Surface kilitli. Önce yüzey kilidini kaldırın.");
        }

        /// <summary>
        /// Counts COGO points in CivilApplication's active document by enumerating every ObjectId,
        /// so the cost grows with the number of points.
        /// </summary>
        private static int CountCogoPoints()
        {
            int count = 0;
            foreach (ObjectId id in CivilApplication.ActiveDocument.CogoPoints) count++;
            return count;
        }
    }
}
