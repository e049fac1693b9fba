/*
 * Makes a standalone copy of a Civil 3D TIN surface and proves the copy matches the source before
 * reporting success. Execute captures a topology snapshot of the source inside one read
 * transaction. It then tries up to three build engines in order: deep clone with snapshot, a
 * temporary minimal LandXML import, and a 3D face build. Before each fallback it erases any
 * partial output by name. Each candidate is reopened, rebuilt and recaptured, and
 * TinIsolationValidatorV2 compares its signature with the source's, while COGO point counts taken
 * before and after guard against points being added or removed.
 */
#nullable disable

using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    /// <summary>
    /// Drawing unit flags read before any engine runs and handed to the minimal LandXML writer, so
    /// the temporary file matches the drawing's units.
    /// </summary>
    sealed class TinIsoUnits
    {
        public bool IsMetric { get; set; }
        public bool IsUsSurveyFoot { get; set; }
    }

    /// <summary>
    /// TinIsolationV2:
    /// 1) Native DeepClone + TIN Surface Snapshot bake.
    /// 2) Başarısız olursa minimal LandXML -> TinSurface.AddFromLandXmlFile.
    /// 3) En son 3DFace fallback.
    /// </summary>
    internal sealed class TinIsolationV2Result
    {
        public bool Success { get; set; }
        public string SourceName { get; set; }
        public string OutputName { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Stays None unless an engine both builds and passes its independence check; it is set to
        /// the winning engine only after that check succeeds.
        /// </summary>
        public TinIsolationV2EngineKind Engine { get; set; }
        public int TriangleCount { get; set; }
        public int VertexCount { get; set; }
        public int ComponentCount { get; set; }
        /// <summary>
        /// Copied from the source signature's ReliableHoleCount.
        /// </summary>
        public int HoleCount { get; set; }
        public int CogoCountBefore { get; set; }
        /// <summary>
        /// Recounted after the build; it is set to -1 when that recount fails inside the error
        /// handler.
        /// </summary>
        public int CogoCountAfter { get; set; }
        /// <summary>
        /// Always filled in the finally block, so it also covers failed runs.
        /// </summary>
        public TimeSpan Duration { get; set; }
    }

    internal static class TinIsolationV2Service
    {
        /// <summary>
        /// Runs the whole isolation and reports every outcome through the returned result. Any
        /// managed exception, including the one thrown when all engines fail, ends in the catch
        /// block with Success false and the exception message.
        /// </summary>
        public static TinIsolationV2Result Execute(Document document, ObjectId sourceId)
        {
            Stopwatch sw = Stopwatch.StartNew();
            TinIsolationV2Result result = new TinIsolationV2Result();
            result.Engine = TinIsolationV2EngineKind.None;

            try
            {
                // Declared outside the first transaction because the engines run later, each
                // opening its own lock and transaction.
                TinIsoSnapshot source;
                string outputName;
                TinIsoUnits units;

                // This lock and transaction cover only reading the source and taking its snapshot;
                // both are closed before any engine starts.
                using (document.LockDocument())
                using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                {
                    TinSurface srcTin = tr.GetObject(sourceId, OpenMode.ForRead, false) as TinSurface;
                    // Must run before any property is read, because a selected object that is not
                    // a TinSurface arrives here as null from the as cast.
                    ValidateSource(srcTin);
                    result.SourceName = srcTin.Name;
                    // The before count is stored in the snapshot, so every later verification
                    // compares against this same baseline.
                    int cogoBefore = CountCogoPoints();
                    source = TinTriangleReader.Capture(srcTin, cogoBefore);
                    outputName = TinIsolationMetadataService.GetUniqueSurfaceName(tr, srcTin.Name + "_IZOLE");
                    units = TinIsolationMetadataService.GetDrawingUnits();
                    tr.Commit();
                }

                // These statistics describe the source snapshot, not the built surface; triangle,
                // vertex and component counts are checked equal on the copy during verification.
                result.TriangleCount = source.Signature.TriangleCount;
                result.VertexCount = source.Signature.VertexCount;
                result.ComponentCount = source.Signature.ComponentCount;
                result.HoleCount = source.Signature.ReliableHoleCount;
                result.CogoCountBefore = source.CogoCountBefore;

                // Each engine keeps its own error so the final exception can report all three,
                // with placeholder text for any engine that left its error null.
                string error_deepClone = null;
                string error_landXml = null;
                string error_face = null;
                ObjectId newSurfaceId = ObjectId.Null;

                using (TinIsolationSession session = new TinIsolationSession())
                {
                    bool ok = TinDeepCloneSnapshotBakeEngine.TryBuild(document, sourceId, source, outputName, out newSurfaceId, out error_deepClone);
                    if (ok)
                    {
                        string nativeDeleteError;
                        // The deep clone result goes through the same independence check as the
                        // other engines; on failure it is erased and the run drops to the LandXML
                        // engine.
                        if (!VerifyIndependentAfterExternalFileDeletion(document, newSurfaceId, source, out nativeDeleteError))
                        {
                            EraseSurfaceIfExists(document, newSurfaceId);
                            newSurfaceId = ObjectId.Null;
                            ok = false;
                            error_deepClone = "DeepClone + Snapshot bağımsızlık testi başarısız. " + nativeDeleteError;
                        }
                    }

                    if (ok)
                    {
                        result.Engine = TinIsolationV2EngineKind.DeepCloneSnapshot;
                    }
                    else
                    {
                        // Removes any leftover surface carrying the output name, matched ignoring
                        // case, so the next engine does not collide with a partial result.
                        EraseSurfaceByNameIfExists(document, outputName);
                        string landXmlPath = TinMinimalLandXmlWriter.WriteTemp(source, outputName, units);
                        // Registered with the session as soon as it is written, so the file is
                        // tracked even if the LandXML engine then fails.
                        session.TrackTempFile(landXmlPath);

                        ok = TinLandXmlBakeEngine.TryBuild(document, source, outputName, landXmlPath, out newSurfaceId, out error_landXml);
                        if (ok)
                        {
                            // LandXML bizim kontrol ettiğimiz temp dosyasıdır. Surface ondan referans almamalı; 
                            // simdi sil ve topolojiyi fiziksel silme sonrası tekrar doğrula.
                            session.DeleteTempFilesNow();
                            string landXmlDeleteError;
                            if (!VerifyIndependentAfterExternalFileDeletion(document, newSurfaceId, source, out landXmlDeleteError))
                            {
                                EraseSurfaceIfExists(document, newSurfaceId);
                                newSurfaceId = ObjectId.Null;
                                ok = false;
                                error_landXml = "Minimal LandXML bağımsızlık testi başarısız. " + landXmlDeleteError;
                            }
                        }

                        if (ok)
                        {
                            result.Engine = TinIsolationV2EngineKind.MinimalLandXml;
                        }
                        else
                        {
                            EraseSurfaceByNameIfExists(document, outputName);
                            // Last engine, with no further fallback: a build failure erases any
                            // partial output and throws with all three error texts.
                            ok = Tin3DFaceBakeEngine.TryBuild(document, source, outputName, out newSurfaceId, out error_face);
                            if (!ok)
                            {
                                EraseSurfaceByNameIfExists(document, outputName);
                                throw new InvalidOperationException("Üç izolasyon motoru da birebir topoloji üretemedi. [DeepClone + Snapshot] " + (error_deepClone ?? "Bilinmeyen hata") + " | [Minimal LandXML] " + (error_landXml ?? "Bilinmeyen hata") + " | [3DFace fallback] " + (error_face ?? "Bilinmeyen hata"));
                            }
                            string face3dDeleteError;
                            // Unlike the earlier engines, a failed check here erases the surface
                            // and throws at once, since nothing remains to try.
                            if (!VerifyIndependentAfterExternalFileDeletion(document, newSurfaceId, source, out face3dDeleteError))
                            {
                                EraseSurfaceIfExists(document, newSurfaceId);
                                throw new InvalidOperationException("3DFace fallback bağımsızlık testi başarısız. " + face3dDeleteError);
                            }
                            result.Engine = TinIsolationV2EngineKind.AutoCad3DFaceFallback;
                        }
                    }
                }

                // A final guard over the whole engine sequence, checked after the session block
                // ends. A changed count erases the new surface even though it already passed
                // verification.
                result.CogoCountAfter = CountCogoPoints();
                if (result.CogoCountAfter != result.CogoCountBefore)
                {
                    if (!newSurfaceId.IsNull)
                    {
                        EraseSurfaceIfExists(document, newSurfaceId);
                    }
                    throw new InvalidOperationException("İzolasyon tamamlandıktan sonra COGO nokta sayısı değişti. Yeni yüzey silindi.");
                }

                // Success fields are set only here, so any throw above leaves Success false and
                // OutputName empty.
                result.Success = true;
                result.OutputName = outputName;
                result.Message = "Kaynak yüzeye dokunulmadan bağımsız ve doğrulanmış TIN kopyası oluşturuldu.";
            }
            catch (System.Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                // Uses the safe counter because this runs on the error path; -1 marks a count that
                // could not be taken.
                result.CogoCountAfter = CountCogoPointsSafe();
            }
            finally
            {
                sw.Stop();
                result.Duration = sw.Elapsed;
            }

            return result;
        }

        /// <summary>
        /// Counts by enumerating the COGO point ids of CivilApplication.ActiveDocument, one
        /// increment per id; it does not use the Document passed to Execute.
        /// </summary>
        internal static int CountCogoPoints()
        {
            int count = 0;
            foreach (ObjectId id in CivilApplication.ActiveDocument.CogoPoints)
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Wraps the counter so a failing count yields -1 instead of throwing from inside a catch
        /// block.
        /// </summary>
        private static int CountCogoPointsSafe()
        {
            try
            {
                return CountCogoPoints();
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Checks run in order: null, meaning not a TIN, then data shortcut reference, then volume
        /// surface, then locked. The first failing check throws, and its message becomes the result
        /// message.
        /// </summary>
        private static void ValidateSource(TinSurface source)
        {
            if (source == null)
            {
                throw new InvalidOperationException("Seçilen obje normal bir TIN Surface değil.");
            }

            if (source.IsReferenceObject)
            {
                throw new InvalidOperationException("Data Shortcut/Vault referans yüzeyi doğrudan izole edilemez. Önce yerel TIN Surface oluşturun.");
            }

            if (source.IsVolumeSurface)
            {
                throw new InvalidOperationException("Volume Surface bu araçla izole edilemez.");
            }

            if (source.Lock)
            {
                throw new InvalidOperationException("TIN Surface kilitli. Önce yüzey kilidini kaldırın.");
            }
        }

        /// <summary>
        /// Reopens the new surface for write, requires a snapshot with at least one operation,
        /// forces a rebuild and recaptures its triangles. It then compares the capture with the
        /// source snapshot and the COGO baseline. Commit happens only when every check passes; an
        /// early return disposes the transaction uncommitted, so the rebuild is not kept. Any
        /// exception becomes false, with its message in reason.
        /// </summary>
        private static bool VerifyIndependentAfterExternalFileDeletion(Document document, ObjectId surfaceId, TinIsoSnapshot sourceSnapshot, out string reason)
        {
            reason = null;
            try
            {
                using (document.LockDocument())
                using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                {
                    TinSurface s = tr.GetObject(surfaceId, OpenMode.ForWrite, false) as TinSurface;
                    if (s == null || s.IsErased)
                    {
                        reason = "Oluşturulan TIN bulunamadı.";
                        return false;
                    }

                    if (!s.HasSnapshot)
                    {
                        reason = "Final TIN snapshot içermiyor.";
                        return false;
                    }

                    // Operation collection varsa kontrol et. Hiç enjekte edilmediyse denemeyi reddetmek için.
                    if (s.Operations.Count < 1)
                    {
                        reason = "Final TIN snapshot içeriyor görünüyor ancak snapshot operation bulunamadı.";
                        return false;
                    }

                    // Rebuild runs before the recapture, so the triangles compared are the ones
                    // the surface regenerates now, after any temporary file is already deleted.
                    s.Rebuild();
                    // Passes the source's before count so both snapshots carry the same COGO
                    // baseline.
                    TinIsoSnapshot newSnap = TinTriangleReader.Capture(s, sourceSnapshot.CogoCountBefore);
                    string compareReason;
                    if (!TinIsolationValidatorV2.AreEquivalent(sourceSnapshot, newSnap, out compareReason))
                    {
                        reason = compareReason;
                        return false;
                    }

                    int cogoNow = CountCogoPoints();
                    if (cogoNow != sourceSnapshot.CogoCountBefore)
                    {
                        reason = "Bağımsızlık testinde COGO nokta sayısı değişti.";
                        return false;
                    }

                    tr.Commit();
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Scans every surface in the active Civil document and erases all whose name equals
        /// surfaceName ignoring case. A null document or blank name returns at once, and any
        /// exception is swallowed, so cleanup never replaces the error being reported.
        /// </summary>
        private static void EraseSurfaceByNameIfExists(Document document, string surfaceName)
        {
            if (document == null || string.IsNullOrWhiteSpace(surfaceName))
            {
                return;
            }

            try
            {
                using (document.LockDocument())
                using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in CivilApplication.ActiveDocument.GetSurfaceIds())
                    {
                        Autodesk.Civil.DatabaseServices.Surface s = tr.GetObject(id, OpenMode.ForRead, false) as Autodesk.Civil.DatabaseServices.Surface;
                        if (s == null || !string.Equals(s.Name, surfaceName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Each surface is opened for read and upgraded only on a name match, so
                        // surfaces that do not match are never opened for write.
                        s.UpgradeOpen();
                        s.Erase();
                    }

                    tr.Commit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Erases one object by id if it exists and is not already erased. A null id does nothing,
        /// and exceptions are swallowed as in the name-based variant.
        /// </summary>
        private static void EraseSurfaceIfExists(Document document, ObjectId id)
        {
            if (document == null || id.IsNull)
            {
                return;
            }

            try
            {
                using (document.LockDocument())
                using (Transaction tr = document.Database.TransactionManager.StartTransaction())
                {
                    DBObject obj = tr.GetObject(id, OpenMode.ForWrite, false);
                    if (obj != null && !obj.IsErased)
                    {
                        obj.Erase();
                    }

                    tr.Commit();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Decides whether two topology signatures describe the same TIN. Counts and hashes must match
    /// exactly, and only bounding-box coordinates get a tolerance.
    /// </summary>
    internal static class TinIsolationValidatorV2
    {
        /// <summary>
        /// Absolute tolerance for bounds. For example, MinX 100.000000005 against 100.0 differs by
        /// 5e-9 and passes, while a gap of 1e-7 fails.
        /// </summary>
        private const double CoordinateTolerance = 1e-8;

        /// <summary>
        /// Null snapshots fail before the signatures are read; otherwise the comparison is
        /// delegated to the signature overload.
        /// </summary>
        public static bool AreEquivalent(TinIsoSnapshot expected, TinIsoSnapshot actual, out string reason)
        {
            if (expected == null || actual == null)
            {
                reason = "Topoloji verisi okunamadı.";
                return false;
            }

            return AreEquivalent(expected.Signature, actual.Signature, out reason);
        }

        /// <summary>
        /// Checks run from simple counts to bounds, then fingerprints, then per-component
        /// signatures, and stop at the first mismatch. Count mismatches put expected and actual
        /// values in reason, in that order.
        /// </summary>
        public static bool AreEquivalent(TinIsoTopologySignature expected, TinIsoTopologySignature actual, out string reason)
        {
            reason = null;
            if (expected == null || actual == null)
            {
                reason = "Topoloji imzası üretilemedi.";
                return false;
            }

            if (expected.TriangleCount != actual.TriangleCount)
            {
                reason = "Üçgen sayısı farklı: " + expected.TriangleCount + " / " + actual.TriangleCount;
                return false;
            }

            if (expected.VertexCount != actual.VertexCount)
            {
                reason = "Vertex sayısı farklı: " + expected.VertexCount + " / " + actual.VertexCount;
                return false;
            }

            if (expected.EdgeCount != actual.EdgeCount)
            {
                reason = "Benzersiz üçgen kenarı sayısı farklı: " + expected.EdgeCount + " / " + actual.EdgeCount;
                return false;
            }

            if (expected.ComponentCount != actual.ComponentCount)
            {
                reason = "Bağımsız TIN parçası sayısı farklı: " + expected.ComponentCount + " / " + actual.ComponentCount;
                return false;
            }

            if (expected.BoundaryEdgeCount != actual.BoundaryEdgeCount)
            {
                reason = "Görünür sınır kenarı sayısı farklı: " + expected.BoundaryEdgeCount + " / " + actual.BoundaryEdgeCount;
                return false;
            }

            if (expected.NonManifoldEdgeCount != actual.NonManifoldEdgeCount)
            {
                reason = "Non-manifold kenar sayısı farklı: " + expected.NonManifoldEdgeCount + " / " + actual.NonManifoldEdgeCount;
                return false;
            }

            if (!Close(expected.MinX, actual.MinX) || !Close(expected.MinY, actual.MinY) || !Close(expected.MinZ, actual.MinZ) ||
                !Close(expected.MaxX, actual.MaxX) || !Close(expected.MaxY, actual.MaxY) || !Close(expected.MaxZ, actual.MaxZ))
            {
                reason = "TIN XYZ sınırları değişti.";
                return false;
            }

            // All four fingerprint values must match exactly.
            if (expected.SumHash1 != actual.SumHash1 || expected.XorHash1 != actual.XorHash1 ||
                expected.SumHash2 != actual.SumHash2 || expected.XorHash2 != actual.XorHash2)
            {
                reason = "Üçgen bağlantı/topoloji fingerprint'i farklı.";
                return false;
            }

            if (expected.Components.Count != actual.Components.Count)
            {
                reason = "Component imza sayısı farklı.";
                return false;
            }

            // Components are compared by position, so both signatures must list them in the same
            // order. Reason reports a one-based index, so a mismatch at index 0 reads as component
            // 1.
            for (int i = 0; i < expected.Components.Count; i++)
            {
                if (!SameComponent(expected.Components[i], actual.Components[i]))
                {
                    reason = "Parça bazlı topoloji doğrulaması başarısız (component " + (i + 1) + ").";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Every field must be equal with no tolerance, including the flag saying whether the Euler
        /// hole count is reliable.
        /// </summary>
        private static bool SameComponent(TinIsoComponentSignature a, TinIsoComponentSignature b)
        {
            return a.TriangleCount == b.TriangleCount && a.VertexCount == b.VertexCount && a.EdgeCount == b.EdgeCount &&
                   a.BoundaryEdgeCount == b.BoundaryEdgeCount && a.NonManifoldEdgeCount == b.NonManifoldEdgeCount &&
                   a.EulerHoleCount == b.EulerHoleCount && a.EulerHoleCountReliable == b.EulerHoleCountReliable &&
                   a.SumHash1 == b.SumHash1 && a.XorHash1 == b.XorHash1 && a.SumHash2 == b.SumHash2 && a.XorHash2 == b.XorHash2;
        }

        private static bool Close(double a, double b)
        {
            return Math.Abs(a - b) <= CoordinateTolerance;
        }
    }
}
