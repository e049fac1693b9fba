/*
 * Manhole naming options, counter persistence and edits to manholes that already exist, all run
 * inside a transaction the caller supplies. RotateManholeAndUpdateConnectedPipes reads the
 * manhole's AkarKot list of invert handles and resolves each to a pipe record. It moves that
 * pipe's matching polyline endpoint to the rotated block outline or assembly component, then
 * refreshes the pipe's texts and labels, and finally refreshes arrows and the manhole summary.
 * PersistManholeCounterIfNeeded takes a ManholeNameDecision and raises the drawing-wide counter
 * for its prefix. The remaining helpers do block swaps, segment math, invert-to-manhole lookups,
 * and text edits and erasures by handle string.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using static _valmeTia.PipeUtils;
using _valmeTia.SubStructureModulu.Manholes.Integration;

namespace _valmeTia
{
    public static partial class NetworkEditor
    {
        /// <summary>
        /// Carries the requested and final prefix, index and name of one naming decision;
        /// PersistManholeCounterIfNeeded reads FinalIndex and the test command prints
        /// RequestedName, FinalName and WasAdjusted.
        /// </summary>
        public class ManholeNameDecision
        {
            public string Prefix { get; set; }
            public int RequestedIndex { get; set; }
            public string RequestedName { get; set; }
            public int FinalIndex { get; set; }
            public string FinalName { get; set; }
            public bool WasAdjusted { get; set; }
            public string Reason { get; set; }
        }

        // ══════════════════════════════════════════════════════════════════════════
        // LOG & NAMING OPTIONS
        // ══════════════════════════════════════════════════════════════════════════
        public enum LogLevel
        {
            /// <summary>
            /// The numeric values rise with verbosity, from Error at 1 to Trace at 5.
            /// </summary>
            Error = 1,
            Warn = 2,
            Info = 3,
            Debug = 4,
            Trace = 5
        }

        public static bool AutoRenameManholesOnInsert { get; set; } = true;

        public static LogLevel CurrentLogLevel = LogLevel.Info;

        public static bool AlwaysUseAngleBisector = false;

        public enum ManholeNamingMode { Global, PerHat }
        /// <summary>
        /// The test command turns this into two flags, Global giving useGlobalCounter and PerHat
        /// giving isManualMode, so exactly one of them is true.
        /// </summary>
        public static ManholeNamingMode CurrentManholeNamingMode = ManholeNamingMode.Global;
        /// <summary>
        /// Keys compare ignoring case, so "mh" and "MH" share one entry.
        /// </summary>
        private static readonly Dictionary<string, int> _manualNextIndexByPrefix =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Nested lookup: prefix first (ignoring case), then the hat's ObjectId, giving an index
        /// for each prefix and hat pair.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<ObjectId, int>> _manualNextIndexByPrefixAndHat =
            new Dictionary<string, Dictionary<ObjectId, int>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Queues a form refresh whenever a form is open, then, only for global-unique naming,
        /// stores FinalIndex as the prefix's counter if it is higher; e.g. a stored MH=12 stays for
        /// FinalIndex 10 and becomes 15 for FinalIndex 15, so the counter never goes down.
        /// </summary>
        public static void PersistManholeCounterIfNeeded(
            Database db,
            Transaction tr,
            string prefix,
            ManholeNameDecision decision,
            bool isGlobalUnique)
        {
            SubStructures.CurrentForm?.QueueAssignedManholeNumberRefresh(
                db,
                prefix,
                decision.FinalIndex);

            // The refresh above still runs for non-global naming and receives the prefix before it
            // is normalized.
            if (!isGlobalUnique) return;

            // A blank prefix becomes "MH", and " mh " becomes "MH", so registry keys stay
            // upper-case and trimmed.
            prefix = string.IsNullOrWhiteSpace(prefix)
                ? "MH"
                : prefix.Trim().ToUpperInvariant();

            var registry =
                ManholeCounterRegistry.LoadGlobal(
                    db,
                    tr);

            int currentCounter;

            // A prefix not yet in the registry leaves currentCounter at 0, so the first positive
            // FinalIndex is always saved.
            registry.TryGetValue(
                prefix,
                out currentCounter);

            if (decision.FinalIndex > currentCounter)
            {
                registry[prefix] = decision.FinalIndex;

                ManholeCounterRegistry.SaveGlobal(
                    db,
                    tr,
                    registry);

                Log(
                    $"[BACA-NAME][COUNTER] Persisted {prefix}={decision.FinalIndex}",
                    LogLevel.Debug);
            }
        }


        // ══════════════════════════════════════════════════════════════════════════
        // Manhole Rotation + Connected Pipes Cascade
        // SRP: Manhole dönüşü + bağlı boru uçlarını & yazılarını yeniden stabilize eder.
        // ══════════════════════════════════════════════════════════════════════════
        public static void RotateManholeAndUpdateConnectedPipes(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId bacaId,
            double newRotationRadians,
            bool verboseLog = true)
        {
            // Needs an active document; its Editor is used for logging and handed to the summary
            // update at the end.
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            // Local helper that shadows the class-level Log and writes only when verboseLog is
            // true.
            void Log(string msg)
            {
                if (verboseLog)
                    ed.WriteMessage($"\n{msg}");
            }

            // Opened for write; an id that is not a block reference ends the method with nothing
            // changed.
            var baca = tr.GetObject(bacaId, OpenMode.ForWrite) as BlockReference;
            if (baca == null) return;

            double oldRot = baca.Rotation;
            // The rotation is applied before the record lookups, so an early return below still
            // leaves the block rotated within the transaction.
            baca.Rotation = newRotationRadians;

            // BacaRecord ile AkarKot boru-handle listesi al
            var baseRec = BacaTable.GetRecordByBacaId(db, tr, mgr, bacaId);
            if (baseRec == null) return;
            var handlesStr = baseRec.ToAkarKotMtextListString();
            // The AkarKot list holds invert text handles; each is looked up as a start or end
            // invert of a pipe record.
            var handles = DbHandleUtils.Split(handlesStr);
            if (handles == null || handles.Length == 0) return;

            // Keyed by polyline handle ignoring case; a record with a null handle counts as "", so
            // only the first such record is processed.
            var visitedBoruHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The manhole insertion point is flattened to Z=0 so the fallback intersection works
            // in plan.
            var manPos3D = new Point3d(baca.Position.X, baca.Position.Y, 0);

            foreach (var invHandle in handles)
            {
                if (string.IsNullOrWhiteSpace(invHandle)) continue;

                var boru = BoruTable.GetRecordByAnyInvertHandle(db, tr, mgr, invHandle);
                if (boru == null) continue;
                if (!visitedBoruHandles.Add(boru.PolyHandle ?? "")) continue; // aynı poly 2 endpoint

                var polyId = DbHandleUtils.FromHandleString(db, boru.PolyHandle);
                if (polyId.IsNull) continue;
                var poly = tr.GetObject(polyId, OpenMode.ForWrite) as Polyline3d;
                if (poly == null) continue;

                // Boru vertex'lerini oku
                var vIds = new List<ObjectId>();
                foreach (ObjectId vid in poly) vIds.Add(vid);
                // A polyline with fewer than two vertices has no distinct ends to move and is
                // skipped.
                if (vIds.Count < 2) continue;

                var firstV = tr.GetObject(vIds[0], OpenMode.ForWrite) as PolylineVertex3d;
                var lastV = tr.GetObject(vIds[vIds.Count - 1], OpenMode.ForWrite) as PolylineVertex3d;
                if (firstV == null || lastV == null) continue;

                Point3d origStart = firstV.Position;
                Point3d origEnd = lastV.Position;

                // When both ends match the invert, the start wins because each following choice
                // tests startIsInv first.
                bool startIsInv = string.Equals(boru.StartHandle, invHandle, StringComparison.OrdinalIgnoreCase);
                bool endIsInv = string.Equals(boru.EndHandle, invHandle, StringComparison.OrdinalIgnoreCase);
                if (!startIsInv && !endIsInv) continue;

                var localManPt = startIsInv ? origEnd : origStart;
                var otherPt = startIsInv ? origStart : origEnd;
                double nodeElevation = startIsInv ? origStart.Z : origEnd.Z;   // sabit node cotu

                var rotatedEndpoint2D = new Point3d(localManPt.X, localManPt.Y, 0);
                Point3d finalEndpoint = Point3d.Origin;
                string componentMessage;
                // The bridge decides whether the endpoint comes from an assembly component, and on
                // success fills finalEndpoint and a message.
                var endpointStatus = ManholeAssemblyRotationEditBridge.TryResolvePipeEndpointAfterRotation(
                    db,
                    tr,
                    mgr,
                    bacaId,
                    baca,
                    invHandle,
                    rotatedEndpoint2D,
                    nodeElevation,
                    out finalEndpoint,
                    out componentMessage);

                // In this branch finalEndpoint is already the component point from the bridge, so
                // no block geometry is consulted.
                if (endpointStatus == AssemblyRotationEndpointStatus.ResolvedAssemblyComponent)
                {
                    Log($"[PELNEVIO][BACA-ASSEMBLY][ROT] Boru={boru.PolyHandle ?? "?"} | {componentMessage ?? "Component endpoint çözüldü."}");
                }
                else if (endpointStatus == AssemblyRotationEndpointStatus.NotAssembly ||
                         endpointStatus == AssemblyRotationEndpointStatus.UseLegacyLowerSection)
                {
                    // Non-assembly and legacy cases fall back to the block outline: the
                    // intersection or nearest point from the manhole centre toward the 2D point;
                    // if none is found the pipe is skipped with its vertices untouched.
                    if (!NetworkBuilder.FindBacaIntersectionOrClosest2D(
                            baca, manPos3D, rotatedEndpoint2D, tr, out finalEndpoint))
                        continue;
                }
                else
                {
                    // Any other status is treated as unresolved and the pipe is left as it was.
                    Log($"[PELNEVIO][BACA-ASSEMBLY][ROT][SKIP] Boru={boru.PolyHandle ?? "?"} | {componentMessage ?? "Assembly endpoint çözülemedi."}");
                    continue;
                }

                // The Z is reset to the matched end's original elevation, so rotation moves the
                // endpoint only in plan and keeps the invert level.
                var finalEndpoint3D = new Point3d(finalEndpoint.X, finalEndpoint.Y, nodeElevation);
                // Only the end that matched the invert is moved; the far end stays fixed.
                if (startIsInv) firstV.Position = finalEndpoint3D;
                else lastV.Position = finalEndpoint3D;

                // ── 3) Aynı boru'nun DERIVED texts'ini anında güncelle ──
                PipeUtils.UpdatePipeDerivedTexts(db, tr, poly, firstV.Position, lastV.Position);

                // Labels are repositioned after the derived texts are rewritten from the new
                // vertex positions.
                RepositionPipeLabelSetForRecord(
                    db,
                    tr,
                    boru);
            }

            // ── 4) Boru oklarını ve diğer inv metinlerini yenile ──
            PipeUtils.UpdatePipeArrowsFromInvTexts(db, tr, mgr);

            // ── 5) AkarKot özet satırını yenile ──
            UpdateOrCreateAkarKotSummaryForBaca(db, tr, mgr, bacaId, ed, null);
            // Existing 3D assembly and pipe solids are not regenerated here; the message tells the
            // user to run the solid update.
            if (ManholeAssemblyRotationEditBridge.IsAssemblyDefined(db, tr, baca))
            {
                Log("[PELNEVIO][BACA-ASSEMBLY][ROT] Baca rotation ve component endpointleri güncellendi. Mevcut 3D assembly/boru solidlerini yenilemek için PROFİL GÜNCELLE / solid güncelleme çalıştırın.");
            }
        }

        // ══════════════════════════════════════════════════════════════════════════
        // Mevcut XData + positionlar DEGISMEZ — modified sadece block referansini alir.
        // Boruların Polyline uçları & TBL'da ilişkin koordinatlar KORU.
        // ══════════════════════════════════════════════════════════════════════════
        public static bool SwapManholeBlockInPlace(
            Database db, Transaction tr,
            ObjectId bacaId,
            string newBacaBlockName)
        {
            // Returns false for an empty id or a blank block name, leaving the drawing unchanged.
            if (bacaId.IsNull) return false;
            if (string.IsNullOrWhiteSpace(newBacaBlockName)) return false;

            var br = tr.GetObject(bacaId, OpenMode.ForWrite) as BlockReference;
            if (br == null) return false;
            // The name comparison ignores case; a match returns true with no write.
            if (string.Equals(br.Name, newBacaBlockName, StringComparison.OrdinalIgnoreCase))
                return true;        // zaten dogru blok tipi

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // A block name missing from the block table returns false before the reference is
            // touched.
            if (!bt.Has(newBacaBlockName)) return false;

            // Rotation and scale are captured before the block definition is switched and written
            // back after it; position and attached data are not modified by this method.
            double rot = br.Rotation;
            Scale3d scale = br.ScaleFactors;

            br.BlockTableRecord = bt[newBacaBlockName];
            br.Rotation = rot;
            br.ScaleFactors = scale;

            return true;
        }

        // ══════════════════════════════════════════════════════════════════════════
        // Geometric helpers
        // ══════════════════════════════════════════════════════════════════════════
        private static Point3d ProjectPointOnSegment(Point3d p, Point3d a, Point3d b)
        {
            // Projects p onto segment ab and clamps to it; e.g. a=(0,0,0), b=(10,0,0), p=(15,3,0)
            // gives t=1.5, clamped to 1, so the result is b.
            Vector3d ab = b - a;
            Vector3d ap = p - a;
            double denom = ab.Length * ab.Length;
            // A zero-length segment returns a instead of dividing by zero.
            if (denom < 1e-9) return a;
            double t = ap.DotProduct(ab) / denom;
            if (t < 0.0) t = 0.0;
            if (t > 1.0) t = 1.0;
            return new Point3d(a.X + t * ab.X, a.Y + t * ab.Y, a.Z + t * ab.Z);
        }

        /// <summary>
        /// Unlike ProjectPointOnSegment, t is not clamped: below 0 lies before a, above 1 beyond b;
        /// e.g. p=(5,2,0) on a=(0,0,0) to b=(10,0,0) gives 0.5.
        /// </summary>
        private static double GetParametricT(Point3d a, Point3d b, Point3d p)
        {
            Vector3d ab = b - a;
            Vector3d ap = p - a;
            double len = ab.Length;
            // A degenerate segment gives 0, meaning point a.
            if (len < 1e-9) return 0.0;
            double dot = ab.X * ap.X + ab.Y * ap.Y + ab.Z * ap.Z;
            double len2 = len * len;
            return dot / len2;
        }

        /// <summary>
        /// Opens without erased objects and swallows every exception, so a failed erase leaves no
        /// trace for the caller.
        /// </summary>
        private static void DeleteIfValid(Transaction tr, ObjectId id)
        {
            if (id.IsNull) return;
            try
            {
                var dbo = tr.GetObject(id, OpenMode.ForWrite, false);
                if (dbo != null)
                    dbo.Erase();
            }
            catch { }
        }

        /// <summary>
        /// Only rebuilds the manhole's AkarKot summary, with no editor passed, so nothing is
        /// written to the command line here.
        /// </summary>
        public static void FinalizeBacaAfterPositioning(
                    Database db,
                    Transaction tr,
                    RelationalTableManager mgr,
                    ObjectId bacaId)
        {
            UpdateOrCreateAkarKotSummaryForBaca(db, tr, mgr, bacaId, null, null);
        }

        /// <summary>
        /// Builds an invert-handle to manhole-block map from the manholes table, with keys ignoring
        /// case.
        /// </summary>
        private static Dictionary<string, ObjectId> BuildInvertToBacaMap(
            Database db, Transaction tr, RelationalTableManager mgr)
        {
            var map = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            var table = mgr.GetBacalarTable(tr);
            if (table == null) return map;

            // Row 0 is skipped as the header row.
            for (int r = 1; r < table.Rows.Count; r++)
            {
                var baca = BacaTable.GetBacaRecordAtRow(db, tr, mgr, r);
                if (baca == null) continue;

                ObjectId bid = baca.BacaBlockId;
                // When the record holds no block id, the stored handle string is resolved instead;
                // rows with neither are skipped.
                if (bid.IsNull && !string.IsNullOrWhiteSpace(baca.BacaBlockHandle))
                    bid = DbHandleUtils.FromHandleString(db, baca.BacaBlockHandle);
                if (bid.IsNull) continue;

                var list = baca.ToAkarKotMtextListString();
                if (string.IsNullOrWhiteSpace(list)) continue;

                foreach (var h in DbHandleUtils.Split(list))
                {
                    if (string.IsNullOrWhiteSpace(h)) continue;
                    // If two manholes list the same invert handle, the first row keeps it.
                    if (!map.ContainsKey(h)) map[h] = bid;
                }
            }
            return map;
        }
        /// <summary>
        /// zOut is changed only when the handle resolves to MText whose contents parse as an invert
        /// level; otherwise the caller's value stays.
        /// </summary>
        private static void TryReadInvertZ(
            Database db, Transaction tr, string invertHandle, ref double zOut)
        {
            if (string.IsNullOrWhiteSpace(invertHandle)) return;
            var id = DbHandleUtils.FromHandleString(db, invertHandle);
            if (id.IsNull) return;
            var mt = tr.GetObject(id, OpenMode.ForRead) as MText;
            if (mt == null) return;

            double z;
            if (PipeUtils.TryParseInvText(mt.Contents, out z))
                zOut = z;
        }

        /// <summary>
        /// Writes the plan length, 3D length and slope texts of one pipe record from two endpoints.
        /// </summary>
        private static void UpdatePipeDerivedTextsForRecord(
            Database db, Transaction tr,
            BoruRecord rec,
            Point3d start3D, Point3d end3D)
        {
            double dx = end3D.X - start3D.X;
            double dy = end3D.Y - start3D.Y;
            double d2 = Math.Sqrt(dx * dx + dy * dy);
            // Horizontal length is clamped to 1e-9 so a vertical pipe cannot divide by zero.
            if (d2 < 1e-9) d2 = 1e-9;
            var d3 = start3D.DistanceTo(end3D);
            // Positive when start is higher; e.g. start Z 10, end Z 9.5 over 50 horizontal gives
            // 0.01, shown as "1.00%" or "1:100".
            double slopeFrac = (start3D.Z - end3D.Z) / d2;

            var l2dText = PipeUtils.BuildPipeLength2DText(db, tr, rec, start3D, end3D);
            var l3dText = $"L3D={d3:0.00}";
            string slopeText;
            var style = InfraStyleManager.Current;
            if (style.PipeSlopeMode == InfraStyleManager.PipeSlopeDisplayMode.Ratio)
            {
                // Ratio mode uses the absolute slope, so the direction of fall is not shown; a
                // flat pipe reads "1:∞".
                double s = Math.Abs(slopeFrac);
                if (s < 1e-9) slopeText = "1:∞";
                else
                {
                    double den = 1.0 / s;
                    slopeText = $"1:{den:0}";
                }
            }
            else
            {
                slopeText = $"{slopeFrac * 100.0:0.00}%";
            }

            SetMTextByHandle(db, tr, rec.L2DMtextHandle, l2dText);
            SetMTextByHandle(db, tr, rec.L3DMtextHandle, l3dText);
            SetMTextByHandle(db, tr, rec.SlopeMtextHandle, slopeText);
        }

        /// <summary>
        /// Blank handles, unresolved ids and non-MText objects are silently ignored.
        /// </summary>
        private static void SetMTextByHandle(Database db, Transaction tr, string handleStr, string contents)
        {
            if (string.IsNullOrWhiteSpace(handleStr)) return;
            var id = DbHandleUtils.FromHandleString(db, handleStr);
            if (id.IsNull) return;
            var mt = tr.GetObject(id, OpenMode.ForWrite) as MText;
            if (mt == null) return;
            mt.Contents = contents;
        }

        /// <summary>
        /// An entity that is already erased is left as is rather than erased again.
        /// </summary>
        private static void SafeEraseEntityByHandle(Database db, Transaction tr, string handleStr)
        {
            if (string.IsNullOrWhiteSpace(handleStr)) return;
            var id = DbHandleUtils.FromHandleString(db, handleStr);
            if (id.IsNull) return;
            var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
            if (ent == null) return;
            if (!ent.IsErased) ent.Erase();
        }

        /// <summary>
        /// Scans column 1 of the pipes table, where cells hold "INV1;INV2", and returns the first
        /// matching row, with isStart telling which slot matched; the start slot is tested first.
        /// </summary>
        private static int FindBoruRowByInvertHandle(
            Database db, Transaction tr, RelationalTableManager mgr,
            string invertHandle, out bool isStart)
        {
            isStart = false;
            // Not found, blank input or a missing table all return -1 with isStart false.
            if (string.IsNullOrWhiteSpace(invertHandle)) return -1;
            var table = mgr.GetBorularTable(tr);
            if (table == null) return -1;

            for (int r = 1; r < table.Rows.Count; r++)
            {
                var cell = table.Cells[r, 1].TextString; // INV1;INV2
                if (string.IsNullOrWhiteSpace(cell)) continue;
                var parts = DbHandleUtils.Split(cell);
                // Cells with fewer than two handles are skipped, since both slots are needed.
                if (parts.Length < 2) continue;
                var i1 = parts[0];
                var i2 = parts[1];

                if (string.Equals(i1, invertHandle, StringComparison.OrdinalIgnoreCase))
                {
                    isStart = true;
                    return r;
                }
                if (string.Equals(i2, invertHandle, StringComparison.OrdinalIgnoreCase))
                {
                    isStart = false;
                    return r;
                }
            }
            return -1;
        }
        // ══════════════════════════════════════════════════════════════════════════
        // TEST_BACA_ADI
        // ══════════════════════════════════════════════════════════════════════════
        [CommandMethod("TEST_BACA_ADI")]
        public static void TestManholeNameDecision()
        {
            // Runs the naming decision once for the current prefix and prints the requested and
            // final names.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            ed.WriteMessage("\n--- TEST_BACA_ADI başladı ---");

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var mgr = RelationalTableManager.InitForCurrentDrawing();
                // Returning here disposes the transaction without a commit.
                if (mgr == null)
                {
                    ed.WriteMessage("\n[ERR] RelationalTableManager açılamadı.");
                    return;
                }

                var prefix = SubStructures.CurrentPrefix;
                // With the manhole form closed, the start index is the form's default of 1.
                int startIndex = SubStructures.CurrentForm?.GetManholeStartIndexFromUI() ?? 1;
                // The two flags mirror the naming mode, and hatHandle stays null, so no hat is
                // given in PerHat mode.
                bool useGlobalCounter = CurrentManholeNamingMode == ManholeNamingMode.Global;
                bool isManualMode = CurrentManholeNamingMode == ManholeNamingMode.PerHat;
                ObjectId hatHandle = ObjectId.Null;

                var decision = DecideManholeName(
                    db,
                    tr,
                    mgr,
                    prefix,
                    startIndex,
                    useGlobalCounter,
                    isManualMode,
                    hatHandle);

                ed.WriteMessage(
                    $"\n[TEST RESULT] Requested={decision.RequestedName}, " +
                    $"Final={decision.FinalName}, Adjusted={decision.WasAdjusted}");

                // Commits, so anything DecideManholeName changed within this transaction is kept.
                tr.Commit();
            }

            ed.WriteMessage("\n--- TEST_BACA_ADI bitti ---");
        }
    }
}
