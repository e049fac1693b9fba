/*
 * Decides manhole names and provides an interactive command that mirrors or rotates the annotation
 * set around a baca block. That set is the cember circle, its line, the name and kapak MText, and
 * the akar kot summary. DecideManholeName picks a requested index from one of four sources, chosen
 * by the manual-start and global-unique flags, then steps upward past names BacaTable reports as
 * used. GenerateSequentialManholeName keeps its own in-memory counter in SubStructures and copies
 * it to the global registry only in Global naming mode. RunBacaFlipCommand loops on a keyword
 * prompt and dispatches to the single-pick flip, the flip of every baca on a chosen hat, or the
 * rotate loop. Flips find the hat segment next to the baca and reflect the cember through the baca
 * position, then reposition the dependent text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Interop;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using DbEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using DbObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
namespace _valmeTia
{
    public static partial class NetworkEditor
    {
        /// Manhole naming decision - unified logic for all commands
        /// Returns the final name and flags if adjustment was needed
        public static ManholeNameDecision DecideManholeName(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            string prefix,
            int uiStartIndex,
            bool isGlobalUnique,
            bool isManualStart,
            ObjectId currentHatId)
        {
            Log($"[DEBUG] isManualStart={isManualStart}, isGlobalUnique={isGlobalUnique}, uiStartIndex={uiStartIndex}", LogLevel.Debug);
            // The editor is used only to warn the user when the requested name had to be moved to
            // a free one.
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            
            // Normalize prefix
            prefix = string.IsNullOrWhiteSpace(prefix) ? "MH" : prefix.Trim().ToUpperInvariant();
            
            // A zero or negative start index is clamped to 1, so a UI value of -5 makes the first
            // manual request 1.
            if (uiStartIndex <= 0) uiStartIndex = 1;
            
            int requestedIndex;
            
            // Determine requested index based on mode
            if (isManualStart && !isGlobalUnique)
            {
                // Manual per-hat mode keeps a memory map of prefix, then hat id, to the next index
                // to hand out. The inner map is created on first use for a prefix, which
                // guarantees the map entries written after the decision exist.
                if (!_manualNextIndexByPrefixAndHat.TryGetValue(prefix, out var byHat))
                {
                    byHat = new Dictionary<ObjectId, int>();
                    _manualNextIndexByPrefixAndHat[prefix] = byHat;
                }
                // A hat not seen before starts at the UI index. A stored value below the UI index
                // is raised to it, so raising the start in the UI takes effect: stored 4 with
                // start 10 requests 10. Lowering the start never goes back: stored 12 with start 3
                // still requests 12.
                if (!byHat.TryGetValue(currentHatId, out var hatNext)) hatNext = uiStartIndex;
                if (hatNext < uiStartIndex) hatNext = uiStartIndex;
                requestedIndex = hatNext;
            }
            else if (isManualStart && isGlobalUnique)
            {
                // Manual global mode keeps no memory and requests the UI index on every call, so
                // the probing loop below advances past names already used across the drawing.
                requestedIndex = uiStartIndex;
            }
            else if (!isManualStart && isGlobalUnique)
            {
                // Global unique register only drives auto mode.
                var registry = ManholeCounterRegistry.LoadGlobal(db, tr);
                // Automatic global mode takes the larger of the saved registry maximum and the
                // table maximum, then adds one. For example, registry 7 and table 9 request 10.
                // The int.MaxValue check keeps the +1 from overflowing.
                int regMax = registry.TryGetValue(prefix, out var r) ? r : 0;

                int dbMax = 0;
                dbMax = BacaTable.GetMaxIndexGlobal(db, tr, mgr, prefix);

                int final = Math.Max(regMax, dbMax);
                requestedIndex = final < int.MaxValue ? final + 1 : int.MaxValue;
            }
            else
            {
                // Automatic per-hat mode continues after the highest index on the current hat. A
                // maximum of 0 or less yields 1.
                int max = BacaTable.GetMaxIndexOnHat(db, tr, mgr, prefix, currentHatId);
                requestedIndex = max > 0 ? max + 1 : 1;
            }
            
            // Check collision
            string requestedName = $"{prefix}{requestedIndex}";
            // The collision check uses the same scope flag as the naming mode, so a per-hat name
            // is only compared with names on the current hat.
            bool exists = IsManholeIndexUsed(db, tr, mgr, prefix, requestedIndex, isGlobalUnique, currentHatId);
            
            if (!exists)
            {
                Log($"[BACA-NAME] Requested {requestedName} is AVAILABLE", LogLevel.Debug);
                var decision2 = new ManholeNameDecision
                {
                    Prefix = prefix,
                    RequestedIndex = requestedIndex,
                    RequestedName = requestedName,
                    FinalIndex = requestedIndex,
                    FinalName = requestedName,
                    WasAdjusted = false,
                    Reason = "Available"
                };
                
                // Storing final+1 means the next manual call for this prefix and hat starts right
                // after the name just issued.
                if (isManualStart && !isGlobalUnique)
                {
                    _manualNextIndexByPrefixAndHat[prefix][currentHatId] = decision2.FinalIndex + 1;
                }

                Log($"[TRACE][NAME-FINAL] prefix={prefix}, requested={decision2.RequestedName}, final={decision2.FinalName}", LogLevel.Trace);
                return decision2;
            }
            
            // Collision detected - find next truly available
            int finalIndex = requestedIndex;
            // Linear probe that queries the table for each candidate. If MH3 and MH4 are used and
            // 3 was requested, it checks 3, 4, then 5, and settles on MH5.
            while (IsManholeIndexUsed(db, tr, mgr, prefix, finalIndex, isGlobalUnique, currentHatId))
            {
                finalIndex++;
            }

            var finalName = $"{prefix}{finalIndex}";

            Log($"[BACA-NAME][WARN] Requested {requestedName} already exists.", LogLevel.Debug);
            Log($"[BACA-NAME][INFO] Using next available name {finalName}.", LogLevel.Debug);
            // The warning reaches the command line only on this adjusted path; the available path
            // logs at debug level only.
            ed.WriteMessage($"\n[WARN] Requested manhole name {requestedName} already exists. Created as {finalName}.");
            
            var decision = new ManholeNameDecision
            {
                Prefix = prefix,
                RequestedIndex = requestedIndex,
                RequestedName = requestedName,
                FinalIndex = finalIndex,
                FinalName = finalName,
                WasAdjusted = true,
                Reason = "AlreadyExists"
            };
            
            if (isManualStart && !isGlobalUnique)
            {
                // Same bookkeeping as the available path, but based on the adjusted index, so the
                // next manual call skips the names probed over.
                _manualNextIndexByPrefixAndHat[prefix][currentHatId] = decision.FinalIndex + 1;
            }

            Log($"[TRACE][NAME-FINAL] prefix={prefix}, requested={decision.RequestedName}, final={decision.FinalName}", LogLevel.Trace);
            return decision;
        }
        
        /// <summary>
        /// Builds the candidate as prefix plus the unpadded decimal index, matching the names
        /// DecideManholeName returns.
        /// </summary>
        private static bool IsManholeIndexUsed(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            string prefix,
            int index,
            bool isGlobalUnique,
            ObjectId currentHatId)
        {
            string candidate = $"{prefix}{index}";
            return BacaTable.IsManholeNameUsed(db, tr, mgr, candidate, isGlobalUnique, currentHatId);
        }
        /// Memory-based sequential counter
        /// - Counter stored in memory; the global registry is updated only in global mode
        public static string GenerateSequentialManholeName(Database db, Transaction tr, string prefix)
        {
            // Same prefix normalization as DecideManholeName, so a blank prefix becomes MH and "
            // mh " becomes MH in the counter keys.
            string normalized = string.IsNullOrWhiteSpace(prefix) ? "MH" : prefix.Trim().ToUpperInvariant();
            
            // Load memory counter
            if (!SubStructures.GlobalManholePrefixCounters.TryGetValue(normalized, out int nextIndex))
                nextIndex = 0;
            // The counter is incremented before use, so the first call for a new prefix returns
            // prefix followed by 1. It does not check the table for existing names.
            nextIndex++;

            // Update memory counter
            SubStructures.GlobalManholePrefixCounters[normalized] = nextIndex;

            // Only update global registry if in global unique mode
            if (CurrentManholeNamingMode == ManholeNamingMode.Global)
            {
                // The registry only ever grows: if it holds 20 and the memory counter reaches 3,
                // it stays 20. It is saved on every Global-mode call, even when unchanged.
                var registry = ManholeCounterRegistry.LoadGlobal(db, tr);
                if (!registry.TryGetValue(normalized, out int current)) current = 0;
                if (nextIndex > current) registry[normalized] = nextIndex;
                ManholeCounterRegistry.SaveGlobal(db, tr, registry);
            }

            return normalized + nextIndex.ToString();
        }
        // ============================================================
        // Baca Info Set - Flip/Mirror
        // ============================================================

        /// <summary>
        /// Baca info set flip/mirror/rotate komutu
        /// </summary>
        public static void RunBacaFlipCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            try
            {
                // Each sub-command returns to this prompt. Only Cancel leaves, and an empty reply
                // (None, allowed by AllowNone) simply prompts again.
                while (true)
                {
                    var pko = new PromptKeywordOptions("\n[BACA-FLIP] Mod seçin");
                    pko.Keywords.Add("BacaSec");
                    pko.Keywords.Add("HattinHepsi");
                    pko.Keywords.Add("Rotate");
                    pko.AllowNone = true;

                    var pr = ed.GetKeywords(pko);
                    if (pr.Status == PromptStatus.Cancel) return;
                    if (pr.Status != PromptStatus.OK) continue;

                    switch (pr.StringResult)
                    {
                        case "BacaSec":     RunFlipSingleBacaLoop(); break;
                        case "HattinHepsi": RunFlipAllBacasOnHat(); break;
                        case "Rotate":      RunRotateBacaLoop(); break;
                    }
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                // UserBreak raised inside a sub-command ends the command quietly. Other AutoCAD
                // errors are printed, and non-AutoCAD exceptions propagate.
                if (ex.ErrorStatus == ErrorStatus.UserBreak) return;
                ed.WriteMessage("\n[BACA-FLIP-ERR] " + ex.Message);
            }
        }

        /// <summary>Tek bir baca secip ayna al (tekrarlanabilir via SPACE)</summary>
        private static void RunFlipSingleBacaLoop()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // Esc leaves the loop, while SPACE or Enter returns None and prompts again, so several
            // bacas can be flipped in a row.
            while (true)
            {
                var peo = new PromptEntityOptions("\n[BACA-FLIP] Baca seçin (ESC çıkış, SPACE devam):");
                peo.SetRejectMessage("\nSadece baca (BlockReference) seçin.");
                peo.AddAllowedClass(typeof(BlockReference), true);
                peo.AllowNone = true;

                var per = ed.GetEntity(peo);
                if (per.Status == PromptStatus.Cancel) return;
                if (per.Status != PromptStatus.OK) continue;

                // The lock and transaction are opened per pick, so each flip is committed on its
                // own and an error on a later pick does not undo earlier ones.
                using (doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var mgr = RelationalTableManager.InitForCurrentDrawing();
                    ObjectId bacaId = per.ObjectId;

                    Point3d segStart, segEnd;
                    if (TryGetBacaSegment(db, tr, mgr, bacaId, out segStart, out segEnd))
                    {
                        // A single pick bypasses the angle protection, so the cember is mirrored
                        // whatever its direction relative to the hat.
                        FlipBacaInfoSet(db, tr, mgr, bacaId, segStart, segEnd, ignoreAngleBisectorProtection: true);
                    }

                    // The commit also runs when no segment was found; nothing was modified in that
                    // case.
                    tr.Commit();
                }
            }
        }

        /// <summary>Baca id'den baglantı hattı segmentini bul</summary>
        private static bool TryGetBacaSegment(Database db, Transaction tr, RelationalTableManager mgr,
            ObjectId bacaId, out Point3d segStart, out Point3d segEnd)
        {
            // The out points start at the origin, so every false return leaves them defined.
            segStart = Point3d.Origin;
            segEnd = Point3d.Origin;

            string bacaHandle = DbHandleUtils.ToHandleString(bacaId);
            // Rows are 1-based; a result of 0 or less means no record holds this baca handle.
            int row = BacaTable.FindRowByBacaHandleString(db, tr, mgr, bacaHandle);
            if (row <= 0) return false;

            var record = BacaTable.GetRecord(db, tr, mgr, row);
            if (record == null) return false;

            var idsBac = DbHandleUtils.Split(record.BagliHatlarHandleList);
            if (!idsBac.Any()) return false;

            // Only the first connected hat is used when the baca lists several.
            ObjectId hatId = DbHandleUtils.FromHandleString(db, idsBac[0]);
            if (hatId.IsNull) return false;

            var hat = tr.GetObject(hatId, OpenMode.ForRead, false) as Polyline3d;
            if (hat == null) return false;

            // Baca BlockReference
            var baca = tr.GetObject(bacaId, OpenMode.ForRead) as BlockReference;
            if (baca == null) return false;
            Point3d bacaPos = baca.Position;

            // Get all polyline vertices
            var pts = new List<Point3d>();
            // Enumerating a Polyline3d yields its vertex ids; entries that do not open as
            // PolylineVertex3d are skipped.
            foreach (ObjectId vId in hat)
            {
                var v = tr.GetObject(vId, OpenMode.ForRead) as PolylineVertex3d;
                if (v != null) pts.Add(v.Position);
            }
            if (pts.Count < 2) return false;

            // En yakin segmenti bul (vertex index)
            int bestSegment = -1;
            double minDist = double.MaxValue;
            // Despite the variable name, this finds the vertex nearest the baca, not the nearest
            // segment.
            for (int i = 0; i < pts.Count; i++)
            {
                double d = pts[i].DistanceTo(bacaPos);
                if (d < minDist)
                {
                    minDist = d;
                    bestSegment = i;
                }
            }

            if (bestSegment < 0 || bestSegment >= pts.Count) return false;

            // The nearest vertex is turned into a segment. Vertex 0 gives the first segment; any
            // other vertex gives the segment ending there. With vertices A, B, C, a baca nearest C
            // gives B–C, and one nearest B gives A–B.
            if (bestSegment == 0)
            {
                segStart = pts[0];
                segEnd = pts[1];
            }
            else
            {
                segStart = pts[bestSegment - 1];
                segEnd = pts[bestSegment];
            }

            return true;
        }

        /// <summary>
        /// Bir bacanin info set bilesenlerini (cember, baca adi, kapak, akar kot) aynala.
        /// </summary>
        private static void FlipBacaInfoSet(Database db, Transaction tr, RelationalTableManager mgr,
            ObjectId bacaId, Point3d segStart, Point3d segEnd, bool ignoreAngleBisectorProtection = false)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            string bacaHandle = DbHandleUtils.ToHandleString(bacaId);

            // Baca satiri
            int row = BacaTable.FindRowByBacaHandleString(db, tr, mgr, bacaHandle);
            // Each missing record or object ends the flip silently, leaving anything already
            // changed as it is.
            if (row <= 0) return;
            BacaRecord record = BacaTable.GetRecord(db, tr, mgr, row);
            if (record == null) return;

            // ── Cember: Baca merkezi uzerinden simetrik ayna ──
            // Reflection formülü: new_circle.Center = BacaPos - (ExistingCircle.Center - BacaPos)
            if (record.CemberId.IsNull) return;
            // The circle is opened for write before the protection check, because a passed check
            // moves it.
            var cember = tr.GetObject(record.CemberId, OpenMode.ForWrite) as Circle;
            if (cember == null) return;

            var baca = tr.GetObject(bacaId, OpenMode.ForRead) as BlockReference;
            if (baca == null) return;
            Point3d bacaPos = baca.Position;

            // Bisektör koruması: cember yönü hatta yeterince dik değilse dokunma
            if (!ignoreAngleBisectorProtection)
            {
                // The absolute dot product is the cosine of the angle between the cember direction
                // and the segment. Values of 0.2 or more, meaning roughly 78.5° or less off the
                // hat, are left untouched, so only cembers within about 11.5° of perpendicular
                // flip.
                Vector3d segDir = (segEnd - segStart).GetNormal();
                Vector3d cemberDir = (cember.Center - bacaPos).GetNormal();
                double dot = Math.Abs(cemberDir.DotProduct(segDir));
                if (dot >= 0.2) return;
            }

            // Point reflection through the baca position: a baca at (10,10) with the cember at
            // (13,14) moves it to (7,6).
            Vector3d bisectorVec = cember.Center - bacaPos;
            Point3d flippedCenter = bacaPos - bisectorVec;
            cember.Center = flippedCenter;

            // ── Cember cizgisi: yeni cemberden baca merkezine ──
            var cemberLine = (record.CemberLineId.IsNull) ? null :
                tr.GetObject(record.CemberLineId, OpenMode.ForWrite) as Line;

            if (cemberLine != null)
            {
                Vector3d dir = bacaPos - flippedCenter;
                // The line starts on the circle edge facing the baca and ends at the baca. With
                // radius 1 and center (7,6) toward (10,10), the start is (7.6,6.8).
                cemberLine.StartPoint = flippedCenter + dir.GetNormal() * cember.Radius;
                cemberLine.EndPoint = bacaPos;
            }

            // ── Baca Adi MText: yeni cemberin ortasina ──
            if (!record.BacaAdiMtextId.IsNull)
            {
                var bacaAdiMt = tr.GetObject(record.BacaAdiMtextId, OpenMode.ForWrite) as MText;
                if (bacaAdiMt != null)
                {
                    // The name text is centered on the moved circle. Its rotation is only
                    // realigned when the cember line exists, since the leader defines the angle.
                    bacaAdiMt.Location = flippedCenter; // Cember ortasi

                    // MText donusunu cember cizgisine hizala
                    if (cemberLine != null)
                    {
                        RotateBacaNameToLeader(cemberLine, bacaPos, bacaAdiMt);
                    }
                }
            }

            // ── Kapak Text: cember cizgisi boyunca ──
            if (!record.KapakMtextId.IsNull && cemberLine != null)
            {
                var kapakMt = tr.GetObject(record.KapakMtextId, OpenMode.ForWrite) as MText;
                if (kapakMt != null)
                {
                    // Kapak text needs the cember line. BottomCenter attachment is set before
                    // PlaceKapakTextAlongLeader places it using 0.25.
                    kapakMt.Attachment = AttachmentPoint.BottomCenter;
                    PlaceKapakTextAlongLeader(cemberLine, bacaPos, 0.25, kapakMt);
                }
            }

            // ── Akar Kot Ozeti ──
            if (!record.AkarKotSummaryMtextId.IsNull)
            {
                // The summary is rebuilt through the shared update routine rather than reflected,
                // and only when the record already has one.
                UpdateOrCreateAkarKotSummaryForBaca(db, tr, mgr, bacaId, ed, null);
            }

            // ── Iller Bankasi modunda info set genel override ──
            if (InfraDrawStyleContext.IsIllerBankasi)
            {
                // The style override runs last, so it sees the final positions of the moved parts.
                ApplyIllerBankasiBacaInfoOverride(db, tr, mgr, bacaId, false);
            }
        }

        /// <summary>
        /// Hat secip hat uzerindeki tum baca info setlerini aynala
        /// </summary>
        private static void RunFlipAllBacasOnHat()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // No AllowNone and no loop here: one hat is chosen, and any non-OK reply ends the
            // sub-command.
            var peo = new PromptEntityOptions("\n[BACA-FLIP] Hat seçin:");
            peo.SetRejectMessage("\nSadece hat (Polyline3d) seçin.");
            peo.AddAllowedClass(typeof(Polyline3d), true);

            var per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var mgr = RelationalTableManager.InitForCurrentDrawing();
                ObjectId hatId = per.ObjectId;
                string hatHandle = DbHandleUtils.ToHandleString(hatId);

                // Bu hattaki tum baca record'larini tara (row 1..N)
                int row = 1;
                // Scans rows from 1 upward and stops at the first row that returns null or throws.
                // A gap in row numbering therefore ends the scan early.
                while (true)
                {
                    BacaRecord record = null;
                    try { record = BacaTable.GetRecord(db, tr, mgr, row); }
                    catch { break; }
                    if (record == null) break;

                    // Baglantı hatların icinde bu hat var mi?
                    var idsBac = DbHandleUtils.Split(record.BagliHatlarHandleList);
                    if (!idsBac.Any()) { row++; continue; }
                    // Membership is an exact match on the handle string of the chosen hat.
                    if (!idsBac.Contains(hatHandle)) { row++; continue; }

                    // Baca'yi al
                    ObjectId bacaId = DbHandleUtils.FromHandleString(db, record.BacaBlockHandle);

                    // Hat segmentini bul
                    Point3d segStart, segEnd;
                    if (TryGetBacaSegment(db, tr, mgr, bacaId, out segStart, out segEnd))
                    {
                      // The angle protection stays on here, so only bacas whose cember is close to
                      // perpendicular to their segment are mirrored.
                      FlipBacaInfoSet(db, tr, mgr, bacaId, segStart, segEnd);
                    }

                    row++;
                }

                // All flips on the hat share one transaction and are committed together.
                tr.Commit();
            }
        }

        /// <summary>
        /// Baca info set rotate komutu.
        /// Info set grubunu (cember + info text'ler) baca pozisyonu etrafinda dondurur.
        /// </summary>
        private static void RunRotateBacaLoop()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            var db = doc.Database;

            // The document lock is held for the whole loop, prompts and jig included; each pick
            // still gets its own transaction.
            using (doc.LockDocument())
            {
                while (true)
                {
                    var peo = new PromptEntityOptions("\n[BACA-ROT] Baca seçin (ESC çıkış, SPACE devam):");
                    peo.SetRejectMessage("\nSadece baca (BlockReference) seçin.");
                    peo.AddAllowedClass(typeof(BlockReference), true);
                    peo.AllowNone = true;

                    var per = ed.GetEntity(peo);
                    if (per.Status == PromptStatus.Cancel) return;
                    if (per.Status != PromptStatus.OK) continue;

                    ObjectId bacaId = per.ObjectId;

                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var mgr = RelationalTableManager.InitForCurrentDrawing();

                        var baca = tr.GetObject(bacaId, OpenMode.ForRead) as BlockReference;
                        if (baca == null)
                        {
                            // Each skip commits before continuing, so the transaction is ended
                            // normally even though nothing changed.
                            tr.Commit();
                            continue;
                        }

                        Point3d bacaPos = baca.Position;

                        BacaRecord record = BacaTable.GetRecordByBacaId(db, tr, mgr, bacaId);
                        if (record == null || record.CemberId.IsNull)
                        {
                            tr.Commit();
                            continue;
                        }

                        var cember = tr.GetObject(record.CemberId, OpenMode.ForRead) as Circle;
                        if (cember == null)
                        {
                            tr.Commit();
                            continue;
                        }

                        Point3d center = cember.Center;
                        double cemberRadius = cember.Radius;

                        // The jig previews the rotation from the baca position and the current
                        // cember center and radius; its FinalAngle is read after a successful
                        // drag.
                        var jig = new BacaInfoSetRotatePreviewJig(bacaPos, center, cemberRadius);
                        var drag = ed.Drag(jig);
                        if (drag.Status != PromptStatus.OK) {
                            tr.Commit();
                            continue;
                        }

                        double finalAngle = jig.FinalAngle;
                        // A near-zero angle is treated as no rotation and skipped.
                        if (Math.Abs(finalAngle) < 1e-6) {
                            tr.Commit();
                            continue;
                        }

                        // Tum grubu dondur (cember + info text'ler) - baca pozisyonu etrafinda
                        Matrix3d mat = Matrix3d.Rotation(finalAngle, Vector3d.ZAxis, bacaPos);

                        TransformEntityIfPossible(tr, record.CemberId, mat);
                        TransformEntityIfPossible(tr, record.CemberLineId, mat);
                        TransformEntityIfPossible(tr, record.BacaAdiMtextId, mat);
                        TransformEntityIfPossible(tr, record.KapakMtextId, mat);
                        // Iller Bankasi modunda Akar Kot ozeti dondurulmez
                        if (!InfraDrawStyleContext.IsIllerBankasi) {
                            TransformEntityIfPossible(tr, record.AkarKotSummaryMtextId, mat);
                        }

                        // Iller Bankasi modunda info set override
                        if (InfraDrawStyleContext.IsIllerBankasi) {
                            ApplyIllerBankasiBacaInfoOverride(db, tr, mgr, bacaId, false);
                        }

                        tr.Commit();
                    }
                }
            }
        }
        /// <summary>
        /// Null ids, ids that do not open as entities, and erased objects are skipped, so a missing
        /// part does not stop the rest of the set from rotating.
        /// </summary>
        private static void TransformEntityIfPossible(Transaction tr, ObjectId id, Matrix3d mat)
        {
            if (id.IsNull) return;
            var e = tr.GetObject(id, OpenMode.ForWrite, false) as DbEntity;
            if (e == null || e.IsErased) return;
            e.TransformBy(mat);
        }
    }
}
