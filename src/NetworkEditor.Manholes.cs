/*
 * Splits a segment of a hat polyline with a new manhole block, deletes a manhole after repairing
 * the hats linked to it, and rebuilds each manhole's akar kot summary MText.
 * InsertManholeAtSegment runs a fixed chain inside the caller's transaction. It records the end
 * manholes and the old pipe's inverts, then removes that pipe and inserts a vertex. It then remaps
 * the hat handle in the tables, creates the block, asks NetworkBuilder to rebuild pipes, and
 * refreshes labels on the manholes involved. Manholes are tied to drawing entities only through
 * handle strings in the Bacalar table. DeleteManhole reads columns 1 to 7 of a manhole's row, and
 * the summary routines write column 7.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia
{
    public static partial class NetworkEditor
    {
        /// <summary>
        /// Returns the new manhole's ObjectId, or ObjectId.Null when the old pipe's invert data
        /// can't be read, the vertex can't be inserted or the block isn't created. These early
        /// returns happen after some edits were already made in tr: when vertex insertion fails,
        /// the old pipe has already been removed. v1 and v2 are the vertex indices bounding the
        /// segment being split, and they are passed unchanged to each topology lookup.
        /// </summary>
        public static ObjectId InsertManholeAtSegment(
    Database db,
    Transaction tr,
    RelationalTableManager mgr,
    ObjectId hatId,
    int v1,
    int v2,
    string bacaBlockName,
    Point3d breakPt,
    string prefix)
        {
            // The Editor is used here only for the WARN and ERR messages.
            Editor ed = AcAp.DocumentManager.MdiActiveDocument.Editor;
            // hatId is later replaced by the id that InsertVertexIntoHat returns, and the table
            // remap needs this pre-insert id to find the rows it has to rewrite.
            ObjectId originalHatId = hatId;

            // 0) Bu boruya vuran bacaları bul (baca taşımadan önce)
            ObjectId oldStartBacaId;
            ObjectId oldEndBacaId;
            // End manholes are resolved before anything changes, because once the pipe is removed
            // and a vertex inserted, the v1/v2 topology no longer describes the original segment.
            // A false result only warns, and the refresh steps at the end skip whichever end id is
            // null.
            bool hasTip = ResolveEndBacas(
                db, tr, mgr,
                hatId,
                v1, v2,
                out oldStartBacaId,
                out oldEndBacaId
            );
            if (!hasTip) ed.WriteMessage("\n[WARN] Uç bacalar tespit edilemedi (yine de devam edilecek).");

            // 1) Eski boru invert + topoloji bilgileri
            ObjectId oldPipeId;
            ObjectId eskiSNId;
            ObjectId eskiENId;
            double oldInvStart, oldInvEnd;

            // Inverts are read before the removal below, since that step deletes the pipe record.
            // oldInvStart and oldInvEnd later feed the pipe rebuild, the cover elevation text and
            // the cover-text threshold for the new manhole.
            if (!PipeUtils.TryGetPipeAndInvertDataByTopology(
                    db, tr, mgr,
                    hatId,          // bir hat Id ver
                    v1, v2,             // v1<v2 (küçük->büyük)

                    out oldPipeId,
                    out eskiSNId, out eskiENId,
                    out oldInvStart, out oldInvEnd))
            {
                ed.WriteMessage("\n[ERR] Eski boru invert bilgileri okunamadı.");
                return ObjectId.Null;
            }            

            // 1) Eski boruyu sil
            double removedLen;
            // Of these outputs, only removedLen is passed on, to CreateNewPipesAfterSplit.
            double removedSlope;
            double removedHp;
            RemovePipeByTopology(db, tr, mgr, hatId, v1, v2,out removedLen , out removedSlope, out removedHp);

            // 2) Araya vertex ekle
            int vCount;
            ObjectId returnedId;
            // The hat may come back under a different ObjectId (returnedId). vCount is then used
            // as the new manhole's vertex index in the block, vertex-map, index-adjustment and
            // pipe-rebuild calls.
            if (!InsertVertexIntoHat(db, tr, hatId, v1, v2, breakPt, out vCount, out returnedId))
            {
                ed.WriteMessage("\n[ERR] Hatta yeni vertex eklenemedi.");
                return ObjectId.Null;
            }

            // ---------- KRİTİK: EKLENEN HAT HANDLE GÜNCELLE ----------
            RemapHatHandleInTables(db, tr, mgr, originalHatId, returnedId);

            // Runs after the handle remap and is given returnedId, so it works on pipe rows that
            // already point at the live hat. The stored vertex indices are adjusted using vCount
            // before any new pipe is created.
            AdjustPipeVertexIndicesAfterManholeInsert(db, tr, mgr, returnedId, vCount);
            // From here on hatId is the live hat id, while v1 and v2 still hold the indices from
            // before the insert.
            hatId = returnedId;

            // 3) Yeni baca
            ObjectId yeniBacaId = CreateBacaAtPoint(breakPt, bacaBlockName, hatId, vCount, tr, db, mgr);
            Log($"Yeni baca ID = {yeniBacaId}, Handle = {yeniBacaId.Handle}", LogLevel.Trace);

            // A null block id stops here, before the vertex map, the name label or any pipe is
            // created.
            if (yeniBacaId.IsNull)
            {
                ed.WriteMessage("\n[ERR] Yeni baca oluşturulamadı!");
                return ObjectId.Null;
            }

            // Needs yeniBacaId, so it can only follow block creation.
            UpdateHatBacaVertexMapForInsert(db, tr, mgr, hatId, yeniBacaId, vCount);
            // == YENİ BACANIN ÜZERİNE 1 SATIR / MTEXT: BACA-III ==================
            if (!string.IsNullOrWhiteSpace(prefix)
    && NetworkEditor.AutoRenameManholesOnInsert)
            {
                // The trimmed prefix is upper-cased, so "ab" and "AB" become the same value in the
                // seeding, naming and counter calls.
                string kullanPrefix = prefix.Trim();
                if (string.IsNullOrEmpty(kullanPrefix)) kullanPrefix = "A";
                kullanPrefix = kullanPrefix.ToUpperInvariant();
                // Seeding comes first, then DecideManholeName produces the decision dec, and the
                // counter is persisted from that same decision.
                EnsureManholePrefixSeeded(db, tr, mgr, kullanPrefix, hatId);
                var dec = DecideManholeName(
            db, tr, mgr,
            kullanPrefix,
            SubStructures.CurrentForm.GetManholeStartIndexFromUI(),
            NetworkEditor.AutoRenameManholesOnInsert,
            SubStructures.CurrentForm.IsManualManholeStart,
            hatId);
                string bacaIsim = dec.FinalName;
                PersistManholeCounterIfNeeded(db, tr, kullanPrefix, dec, NetworkEditor.AutoRenameManholesOnInsert);
                // Model space
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
    SymbolUtilityServices.GetBlockModelSpaceId(db),
    OpenMode.ForWrite);

                // Manhole isim MText
                MText isimMT = new MText();
                // The name label is a 0.5-high MText placed one unit above breakPt in +Y and
                // centered on that point by MiddleCenter.
                isimMT.Contents = bacaIsim;
                isimMT.TextHeight = 0.5;
                isimMT.Location = breakPt + new Vector3d(0, 1, 0);
                isimMT.Attachment = AttachmentPoint.MiddleCenter;
                isimMT.Layer = "1E1_InfoSet_Name";

                ObjectId isimMTId = ms.AppendEntity(isimMT);
                tr.AddNewlyCreatedDBObject(isimMT, true);

                // TABLOYA KAYIT: yeni baca satırının 2. kolonuna ismi yaz
                Autodesk.AutoCAD.DatabaseServices.Table bacaTable = mgr.GetBacalarTable(tr);

                // The new manhole's row is found by matching its handle in column 0, starting at
                // row 1, and only the first match is updated. Column 2 receives the name MText
                // handle, which DeleteManhole later reads as the cover-number text to erase. If no
                // row matches, the MText stays in the drawing without a table link.
                string yeniBacaHandleStr = DbHandleUtils.ToHandleString(yeniBacaId);
                for (int r = 1; r < bacaTable.Rows.Count; r++)
                {
                    if (bacaTable.Cells[r, 0].TextString == yeniBacaHandleStr)
                    {
                        bacaTable.Cells[r, 2].TextString = DbHandleUtils.ToHandleString(isimMTId);
                        break;
                    }
                }
            }


            // Pipe3d polyline oku
            Polyline3d poly3d = tr.GetObject(hatId, OpenMode.ForRead) as Polyline3d;
            // Vertex ids are collected in polyline order so that index v1 can be looked up. A hat
            // that is not a Polyline3d leaves the list empty.
            var verList = new List<ObjectId>();
            if (poly3d != null)
            {
                foreach (ObjectId vid in poly3d) verList.Add(vid);
            }

            // insertedPt defaults to breakPt. When v1 is in range it becomes the position of
            // vertex v1 of the updated hat, not of vertex vCount.
            Point3d insertedPt = breakPt;
            if (v1 >= 0 && v1 < verList.Count)
            {
                PolylineVertex3d vt = (PolylineVertex3d)tr.GetObject(verList[v1], OpenMode.ForRead);
                insertedPt = vt.Position;
            }

            BacaBilgiSetiniYenidenKonumlandır(db, tr, mgr, yeniBacaId, insertedPt, breakPt);
            // ✅ Baca bloğu display properties
            BacaRecord bacaRec = BacaTable.GetRecordByBacaId(db, tr, mgr, yeniBacaId);
            if (bacaRec != null)
            {
                InfrastructureStyleApplier.ApplyBacaFromRecord(db, tr, bacaRec);
            }

            // Runs only after the new manhole has a row and the vertex indices have been adjusted.
            // It receives the remembered end manholes, the new manhole, the removed length and the
            // old inverts.
            NetworkBuilder.CreateNewPipesAfterSplit(
    db, tr, mgr,
    hatId,v1, v2,vCount,
    oldStartBacaId,yeniBacaId,oldEndBacaId,removedLen,oldInvStart,oldInvEnd
);
            // ✅ Kapak MText içeriğini eklenen yeni boruya göre güncelle (sadece içerik, rotation/layer bozulmaz)
            MText kapakMt = tr.GetObject(
                bacaRec.KapakMtextId,
                OpenMode.ForWrite) as MText;

            // The cover text first gets the mean of the old inverts: inverts 381.20 and 380.80
            // give Elev(381.00). The new manhole's cover text may be overwritten again with
            // breakPt.Z further down.
            string msg = InfraNumberFormat.Elev((oldInvStart + oldInvEnd) * 0.5);

            // sadece MTEXT içindeki görünür metni değiştir, style/layer aynı kalsın
            UpdateMTextVisibleTextPreserveStyle(kapakMt, msg.ToString());
            // ✅ Boru oklarını invert TEXT değerlerine göre yeniden oku
            PipeUtils.UpdatePipeArrowsFromInvTexts(db, tr, mgr);
            // =====================================================================================
            // SPLIT SONRASI AKAR KOT ÖZETİ VE TABAN KOT FARKINI YENİDEN HESAPLA
            // =====================================================================================
            if (!oldStartBacaId.IsNull)
            {
                // Önce bu bacanın akar kot özetini yeniden yaz
                UpdateOrCreateAkarKotSummaryForBaca(
                    db, tr, mgr,
                    oldStartBacaId,
                    null,
                    null);

                // Sonra taban kot farkını güncelle
                UpdateTabanKotFarkForBaca(
                    db, tr, mgr,
                    oldStartBacaId);
            }

            // The akar kot summary and taban kot fark are refreshed for the start, new and end
            // manholes in that order, and each block runs only when its id is not null.
            if (!yeniBacaId.IsNull)
            {
                {
                    BacaRecord brec = BacaTable.GetRecordByBacaId(
                        db, tr, mgr,
                        yeniBacaId);

                    ObjectId kapakMtId = brec.KapakMtextId;

                    MText kmt = tr.GetObject(kapakMtId, OpenMode.ForWrite) as MText;
                    if (kmt != null)
                    {
                        // breakPt.Z inverte göre düşükse kapak metni değiştirilmez
                        if (!(breakPt.Z < Math.Min(oldInvStart, oldInvEnd)))
                        {
                            // Reached only when breakPt.Z is at least min(oldInvStart, oldInvEnd).
                            // With inverts 381.2 and 380.8, a Z of 383.0 replaces the text, while
                            // a Z of 380.5 keeps the mean-invert text set earlier.
                            kmt.Contents = InfraNumberFormat.Elev(breakPt.Z);
                        }
                    }
                }

                // Yeni baca için akar kot özetini ve taban kot farkını yeniden oluştur
                UpdateOrCreateAkarKotSummaryForBaca(
                    db, tr, mgr,
                    yeniBacaId,
                    null,
                    null);
                UpdateTabanKotFarkForBaca(db, tr, mgr, yeniBacaId);
            }
            if (!oldEndBacaId.IsNull)
            {
                UpdateOrCreateAkarKotSummaryForBaca(
                    db, tr, mgr,
                    oldEndBacaId,
                    null,
                    null);
                UpdateTabanKotFarkForBaca(db, tr, mgr, oldEndBacaId);
            }

            // Summary styling is a second pass that runs after all three summaries are written.
            // Each record is read fresh from the table so that it sees a column 7 handle created
            // just above.
            if (!oldStartBacaId.IsNull)
            {
                BacaRecord brec1 = BacaTable.GetRecordByBacaId(db, tr, mgr, oldStartBacaId);
                if (brec1 != null)
                    InfrastructureStyleApplier.ApplyBacaAkarKotSummaryFromRecord(db, tr, brec1);
            }

            if (!yeniBacaId.IsNull)
            {
                BacaRecord brec = BacaTable.GetRecordByBacaId(db, tr, mgr, yeniBacaId);
                if (brec != null)
                    InfrastructureStyleApplier.ApplyBacaAkarKotSummaryFromRecord(db, tr, brec);
            }

            if (!oldEndBacaId.IsNull)
            {
                BacaRecord brec2 = BacaTable.GetRecordByBacaId(db, tr, mgr, oldEndBacaId);
                if (brec2 != null)
                    InfrastructureStyleApplier.ApplyBacaAkarKotSummaryFromRecord(db, tr, brec2);
            }
            // The caller gets the block id; every pipe, label and table change was made in tr.
            return yeniBacaId;
        }
        /// <summary>
        /// Replaces the first ordinal occurrence of the current plain text inside the raw Contents
        /// and keeps the surrounding format codes. For example, Contents "{\C1;100.25}" with Text
        /// "100.25" and new text "99.80" becomes "{\C1;99.80}". When the plain text is blank or is
        /// not found verbatim in Contents, the whole Contents is overwritten and its formatting is
        /// dropped.
        /// </summary>
        private static void UpdateMTextVisibleTextPreserveStyle(MText mt, string newVisibleText)
        {
            if (mt == null) return;
            // A null argument becomes empty, so Contents is never assigned null.
            if (newVisibleText == null) newVisibleText = "";

            // 1) Mevcut GÖRÜNEN text (örn: "381.53")
            string visibleOld = mt.Text;

            // 2) Mevcut Contents (örn: "{\\C3;381.53}" veya "\\P381.53" vb.)
            string contentsOld = mt.Contents;

            // 3) Eğer görünen metin yoksa, direkt yaz
            if (string.IsNullOrWhiteSpace(visibleOld))
            {
                mt.Contents = newVisibleText;
                return;
            }

            // 4) Contents içindeki visibleOld'u bul, sadece o parçayı değiştir
            int idx = contentsOld.IndexOf(visibleOld, StringComparison.Ordinal);
            if (idx < 0)
            {
                // visibleOld ile Contents arasında control-code farkı olabilir; güvenli fallback:
                mt.Contents = newVisibleText;
                return;
            }

            // before and after are the untouched pieces on either side of the matched plain text.
            string before = contentsOld.Substring(0, idx);
            string after = contentsOld.Substring(idx + visibleOld.Length);

            mt.Contents = before + newVisibleText + after;
        }
        // 🔥 Dinamik Taban Kot fark
        internal static void UpdateTabanKotFarkForBaca(
            Database db, Transaction tr, RelationalTableManager mgr,
            ObjectId bacaId
        )
        {
            // Nothing is written when the record is missing or none of its akar kot MTexts parse.
            // Otherwise the value and its source both come from
            // ReadTabanKotFarkiResolutionFromBacaTable, which reads them from the Bacalar table
            // for this manhole.
            BacaRecord rec = BacaTable.GetRecordByBacaId(db, tr, mgr, bacaId);
            if (rec == null)
                return;

            // ---------------------
            // 1) AKAR KOT MTEXT OKU
            // ---------------------
            if (rec.AkarKotMtextIds == null || rec.AkarKotMtextIds.Count == 0) return;

            // minInv starts at MaxValue, so the first parsed value replaces it. If it is still
            // MaxValue after the loop, no text parsed and the method returns, leaving the stored
            // fark unchanged.
            double minInv = double.MaxValue;

            foreach (ObjectId mtId in rec.AkarKotMtextIds)
            {
                if (mtId.IsNull) continue;

                MText mt = tr.GetObject(mtId, OpenMode.ForRead) as MText;
                if (mt == null) continue;

                // Reads the plain Text, not Contents. Commas become dots and the invariant culture
                // is used, so "380,75" reads as 380.75 on any system locale.
                if (double.TryParse(
                        mt.Text.Replace(",", "."),
                        NumberStyles.Any,
                        CultureInfo.InvariantCulture,
                        out double v))
                {
                    minInv = Math.Min(minInv, v);
                }
            }

            if (minInv == double.MaxValue)
                return;

            // ------------------------------
            // 2) UI ÖNCELİĞİ İLE KOMÜTE SONUCU
            // ------------------------------
            ProfileBuilder.TabanKotFarkResolution res =
                ProfileBuilder.ReadTabanKotFarkiResolutionFromBacaTable(db, tr, mgr, bacaId);

            // ---------------------
            // 3) KAYIT
            // ---------------------
            ProfileBuilder.WriteTabanKotFarkiToBacaRec(
                db, tr, mgr, bacaId,
                res.Value,
                res.Source
            );
        }
        // =====================================================
        // KOT ÖZET YAZIMI
        // =====================================================
        /// <summary>
        /// Baca için Kot_Özet MText'ini oluşturur/günceller.
        /// - İller Bankası stilinde üst yüzey kotunu "(232.29)" biçiminde yazar.
        /// - Diğer durumda akar kot metinlerinden sıralı özet yazar; akar kot yoksa özeti siler.
        /// </summary>       
        internal static void UpdateOrCreateAkarKotSummaryForBaca(
    Database db,
    Transaction tr,
    RelationalTableManager mgr,
    ObjectId bacaId,
    Editor ed = null,
    IEnumerable<double> provisionalAkarValues = null
)
        {
            // When ed is omitted, the active document's Editor is used.
            if (ed == null)
                ed = AcAp.DocumentManager.MdiActiveDocument.Editor;

            // The flag is read once at entry. Every path in the IsIllerBankasi branch returns, so
            // the default branch runs only when the flag is false.
            bool isIB = InfraDrawStyleContext.IsIllerBankasi;

            // -------------------------------------------------
            // 1) RECORD
            // -------------------------------------------------
            BacaRecord rec = BacaTable.GetRecordByBacaId(db, tr, mgr, bacaId);
            if (rec == null)
                return;

            // =================================================
            // 2) STATİK BLOK (İLLER BANKASI) — ÖZET MTEXT
            // =================================================
            if (isIB)
            {
                if (rec.BacaBlockId.IsNull)
                    return;

                BlockReference br = tr.GetObject(
                    rec.BacaBlockId,
                    OpenMode.ForRead,
                    false) as BlockReference;

                if (br == null)
                    return;

                // Üst yüzey kotu
                double? topZ = SubStructures.CurrentForm?.TryGetTopSurfaceZ(br.Position);
                if (!topZ.HasValue)
                    return;

                string txt = "(" + InfraNumberFormat.Elev(topZ.Value) + ")";

                // Var olan özet MTEXT
                ObjectId oldSummaryId = rec.AkarKotSummaryMtextId;
                MText mt = null;

                // A stored summary id that resolves to an erased object is treated as missing. A
                // new MText is then created and its handle overwrites column 7.
                if (!oldSummaryId.IsNull)
                {
                    mt = tr.GetObject(oldSummaryId, OpenMode.ForWrite, false) as MText;
                    if (mt != null && mt.IsErased)
                        mt = null;
                }

                // Yoksa oluştur
                if (mt == null)
                {
                    BlockTable bt =
                        (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                    BlockTableRecord ms =
                        (BlockTableRecord)tr.GetObject(
                            bt[BlockTableRecord.ModelSpace],
                            OpenMode.ForWrite);

                    mt = new MText
                    {
                        Contents = txt,
                        TextHeight = 0.35,
                        Attachment = AttachmentPoint.TopCenter,
                        Rotation = 0,
                        Layer = "1E1_InfoSet_Summary",                        
                    };
                    // Placed 0.5 units below the block position in Y. With TopCenter attachment,
                    // the text hangs beneath that point.
                    mt.Location = br.Position - new Vector3d(0, 0.5, 0);

                    ms.AppendEntity(mt);
                    tr.AddNewlyCreatedDBObject(mt, true);

                    // 🔗 TABLO ↔ OBJECTID
                    string handleStr =
                        DbHandleUtils.ToHandleString(mt.ObjectId);

                    // Colour index 73 is set first, then the BacaKapakKotu label style is applied
                    // to the new MText by its handle string.
                    mt.ColorIndex = 73;
                    var style = InfraStyleManager.Current;
                    InfrastructureStyleApplier.ApplyLabel(
                        db, tr, handleStr, style.BacaKapakKotu);
                    // The table is written only when the row index is above 0, so a manhole
                    // without a row still gets an MText, just without a column 7 link.
                    int rowIndex =
                        BacaTable.FindRowByBacaHandleString(
                            db, tr, mgr,
                            DbHandleUtils.ToHandleString(bacaId));

                    if (rowIndex > 0)
                    {
                        var t = mgr.GetBacalarTable(tr);
                        t.Cells[rowIndex, 7].TextString =
                            DbHandleUtils.ToHandleString(mt.ObjectId);
                    }
                }
                else
                {
                    // For an existing summary, contents, attachment and rotation are reset but
                    // Location is left as it is, unlike the default branch, which also moves it.
                    mt.Contents = txt;
                    mt.Attachment = AttachmentPoint.TopCenter;
                    mt.Rotation = 0;
                    InfrastructureStyleApplier.ApplyBacaAkarKotSummaryFromRecord(db, tr, rec);
                }

                return;
            }

            // =================================================
            // 3) DEFAULT
            // =================================================
            if (rec.CemberLineId.IsNull)
                return;

            // Values come from each akar kot MText's raw Contents through TryParseInvOrNumber, so
            // brace groups, \P breaks and an "Inv=" prefix are tolerated. Entries that don't parse
            // are skipped.
            List<double> kotList = new List<double>();

            if (rec.AkarKotMtextIds != null)
            {
                foreach (ObjectId mtId in rec.AkarKotMtextIds)
                {
                    if (mtId.IsNull) continue;

                    MText mt = tr.GetObject(mtId, OpenMode.ForRead, false) as MText;
                    if (mt == null) continue;

                    if (TryParseInvOrNumber(mt.Contents, out double val))
                        kotList.Add(val);
                }
            }

            // provisionalAkarValues adds values that have no MText yet; NaN and infinities are
            // dropped. Every call in this document passes null.
            if (provisionalAkarValues != null)
            {
                foreach (double v in provisionalAkarValues)
                {
                    if (double.IsNaN(v) || double.IsInfinity(v)) continue;
                    kotList.Add(v);
                }
            }

            // 🔥🔥🔥 AKAR KOT YOKSA → ÖZET SİLİNSİN 🔥🔥🔥
            if (kotList.Count == 0)
            {
                // 1️⃣ DWG’deki ÖZET MTEXT’İ SİL
                if (!rec.AkarKotSummaryMtextId.IsNull)
                {
                    // With no values left, the summary MText is erased and column 7 is cleared, so
                    // the row keeps no handle to an erased entity.
                    MText oldMt =
                        tr.GetObject(rec.AkarKotSummaryMtextId, OpenMode.ForWrite, false) as MText;

                    if (oldMt != null && !oldMt.IsErased)
                        oldMt.Erase();
                }

                // 2️⃣ TABLODA KOLON 7’Yİ TEMİZLE
                int rowIndex =
                    BacaTable.FindRowByBacaHandleString(
                        db, tr, mgr,
                        DbHandleUtils.ToHandleString(bacaId));

                if (rowIndex > 0)
                {
                    var bacaTable = mgr.GetBacalarTable(tr);
                    bacaTable.Cells[rowIndex, 7].TextString = "";
                }

                return;
            }

            // Values are sorted highest first, then formatted and de-duplicated as strings, so two
            // values that Elev prints identically appear once. If Elev prints two decimals,
            // 380.504 and 380.501 both become 380.50.
            kotList.Sort((a, b) => b.CompareTo(a));

            var orderedTexts = kotList
                .Select(z => InfraNumberFormat.Elev(z))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // \P is the MText paragraph break, so each elevation gets its own line, from highest
            // at the top to lowest.
            string newContents =
                string.Join(@"\P", orderedTexts);

            // A single value still gets a break: "380.50" becomes "380.50\P", which leaves an
            // empty second line.
            if (!newContents.Contains(@"\P"))
                newContents += @"\P";

            // ---------------------
            // KULVERT BORUSU
            // ---------------------
            Line kulvertLine =
                tr.GetObject(rec.CemberLineId, OpenMode.ForRead, false) as Line;

            // Without a readable Line at CemberLineId, no summary is created or updated, even
            // though values were found.
            if (kulvertLine == null)
                return;

            // ---------------------
            // REFERANS KAPAK → YÜKSEKLİK / AÇI / STİL ÖĞRENME
            // ---------------------
            MText refKapak = null;

            if (!rec.KapakMtextId.IsNull)
            {
                refKapak =
                    tr.GetObject(
                        rec.KapakMtextId,
                        OpenMode.ForRead,
                        false) as MText;
            }

            // Height, rotation and text style are copied from the KapakMtextId MText when it
            // exists. Otherwise they are 0.35, 0 and the drawing's current text style.
            double charHeight =
                refKapak != null ? refKapak.TextHeight : 0.35;

            double rotation =
                refKapak != null ? refKapak.Rotation : 0.0;

            ObjectId newTextStyleId =
                refKapak != null ? refKapak.TextStyleId : db.Textstyle;

            // -------------------------------------------------
            // 3.1) ÖZET KONUMLANDIRMA
            // -------------------------------------------------
            Point3d mid = new Point3d(
                (kulvertLine.StartPoint.X + kulvertLine.EndPoint.X) * 0.5,
                (kulvertLine.StartPoint.Y + kulvertLine.EndPoint.Y) * 0.5,
                kulvertLine.StartPoint.Z);

            // dir is the line direction, and esik is dir turned +90° in XY. The summary goes at
            // the line midpoint, shifted along esik by a quarter of the text height; Z comes from
            // StartPoint. For example, a line from (0,0) to (4,0) with height 0.4 gives mid (2,0),
            // esik (0,1) and pos (2,0.1).
            Vector3d dir = (kulvertLine.EndPoint - kulvertLine.StartPoint).GetNormal();
            Vector3d esik = new Vector3d(-dir.Y, dir.X, 0).GetNormal();

            double offsetPerp = Math.Abs(charHeight) * 0.25;
            Point3d pos = mid + esik * offsetPerp;

            // -------------------------------------------------
            // 3.2) TABLODAN ID
            // -------------------------------------------------
            ObjectId oldId = rec.AkarKotSummaryMtextId;
            MText summaryMt = null;

            // Same rule as the IsIllerBankasi branch: a stored id that resolves to an erased
            // object counts as no summary.
            if (!oldId.IsNull)
            {
                summaryMt =
                    tr.GetObject(
                        oldId,
                        OpenMode.ForWrite,
                        false) as MText;

                if (summaryMt != null && summaryMt.IsErased)
                    summaryMt = null;
            }

            // -------------------------------------------------
            // 3.3) HİÇ YOKSA → OLUŞTUR
            // -------------------------------------------------
            if (summaryMt == null)
            {
                BlockTable bt =
                    (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

                BlockTableRecord ms =
                    (BlockTableRecord)tr.GetObject(
                        bt[BlockTableRecord.ModelSpace],
                        OpenMode.ForWrite);

                summaryMt = new MText
                {
                    Location = pos,
                    Rotation = rotation,
                    TextHeight = charHeight,
                    Contents = newContents,
                    Attachment = AttachmentPoint.TopCenter,
                    TextStyleId = newTextStyleId,
                    Layer = "1E1_InfoSet_Summary"
                };

                ms.AppendEntity(summaryMt);
                tr.AddNewlyCreatedDBObject(summaryMt, true);

                // The new handle is linked in column 7 of the manhole's row, which only happens
                // when that row index is above 0.
                int rowIndex =
                    BacaTable.FindRowByBacaHandleString(
                        db, tr, mgr,
                        DbHandleUtils.ToHandleString(bacaId));

                if (rowIndex > 0)
                {
                    var t = mgr.GetBacalarTable(tr);
                    t.Cells[rowIndex, 7].TextString =
                        DbHandleUtils.ToHandleString(summaryMt.ObjectId);
                }
                // The style is InfraStyleManager.Current?.BacaKapakKotu, which is null when no
                // current style is set.
                InfrastructureStyleApplier.ApplyLabel(
                        db, tr,
                        DbHandleUtils.ToHandleString(summaryMt.ObjectId),
                        InfraStyleManager.Current?.BacaKapakKotu);
            }
            else
            {
                // -------------------------------------------------
                // 3.4) VARSA → GÜNCELLE
                // -------------------------------------------------
                summaryMt.Contents = newContents;
                // Updating also resets Location to pos, so an existing summary follows the line if
                // it has moved. The record-based styling is then used here instead of ApplyLabel.
                summaryMt.TextHeight = charHeight;
                summaryMt.Rotation = rotation;
                summaryMt.TextStyleId = newTextStyleId;
                summaryMt.Attachment = AttachmentPoint.TopCenter;
                summaryMt.Location = pos;

                InfrastructureStyleApplier.ApplyBacaAkarKotSummaryFromRecord(db, tr, rec);
            }
        }
        /// <summary>
        /// Takes the first number out of MText contents. \P breaks become spaces and braces are
        /// removed. If "Inv=" appears in any letter case, only the text after it is searched;
        /// otherwise the whole string is searched. The pattern allows an optional sign, digits and
        /// one comma or dot fraction, so "{Inv= 380,75}" gives 380.75 and "Inv=-2.5" gives -2.5.
        /// </summary>
        private static bool TryParseInvOrNumber(string s, out double val)
        {
            val = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;

            string clean = s.Replace("\\P", " ").Trim();
            clean = clean.Replace("{", "").Replace("}", "").Trim();

            // The offset of 4 skips exactly the four characters of "Inv=".
            int idx = clean.IndexOf("Inv=", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                string tail = clean.Substring(idx + 4).Trim();
                var m = System.Text.RegularExpressions.Regex.Match(
                    tail,
                    @"[-+]?\d+([.,]\d+)?");

                if (!m.Success) return false;

                return double.TryParse(
                    m.Value.Replace(',', '.'),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out val);
            }

            var m2 = System.Text.RegularExpressions.Regex.Match(
                clean,
                @"[-+]?\d+([.,]\d+)?");

            if (!m2.Success) return false;

            return double.TryParse(
                m2.Value.Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out val);
        }
        /// <summary>
        /// Sadece İLGİLİ baca için çağırılacak.
        /// Canlı hat ObjectId'lerini döndürür (basket/stale handle listesi değil).
        /// </summary>
 
        private static List<ObjectId> ResolveLinkedHatIdsForManhole(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId bacaId,
            string directHatList)
        {
            // Returns distinct canonical hat ids from two sources. The first is the manhole's own
            // list (directHatList, column 1 of its Bacalar row). The second is every Hatlar row
            // whose column 1 holds a "handle|…" entry naming this manhole; for those rows, the hat
            // in column 0 is added.
            var result = new List<ObjectId>();
            string bacaHandle = DbHandleUtils.ToHandleString(bacaId);

            // Accepts a plain handle or a two-part "key|…" pair. Text containing a comma is
            // ignored, and so is a pair that doesn't split into exactly two parts. A plain handle
            // that resolves is used directly; otherwise the part before '|' is resolved. Each id
            // passes through CanonicalObjectId and is added once, checked with List.Contains.
            void AddCanonicalHatId(string text)
            {
                if (string.IsNullOrWhiteSpace(text)) return;

                string trimmed = text.Trim();
                if (trimmed.Contains(",")) return;

                ObjectId direct = DbHandleUtils.FromHandleString(db, trimmed);
                if (!direct.IsNull)
                {
                    ObjectId canonDirect = DbHandleUtils.CanonicalObjectId(tr, direct);
                    if (!canonDirect.IsNull && !result.Contains(canonDirect)) result.Add(canonDirect);
                    return;
                }

                string[] parts = trimmed.Split(new[] { '|' });
                if (parts.Length != 2) return;

                string hatKey = parts[0];
                ObjectId bi = DbHandleUtils.FromHandleString(db, hatKey.Trim());
                if (bi.IsNull) return;

                ObjectId canonBi = DbHandleUtils.CanonicalObjectId(tr, bi);
                if (!canonBi.IsNull && !result.Contains(canonBi)) result.Add(canonBi);
            }

            // 1) BU BACANIN KENDİ DIRECT LİSTESİ
            foreach (string key in DbHandleUtils.Split(directHatList))
                AddCanonicalHatId(key);

            // 2) BAŞKA SATIRLARDA BU BACAYA BASKET OLARAK BAĞLANMIŞ HATLAR
            Table hatTbl = mgr.GetHatlarTable(tr, OpenMode.ForRead);
            // At least two columns are required because column 1 is read, and the table is opened
            // read-only.
            if (hatTbl != null && hatTbl.Columns.Count >= 2)
            {
                for (int r = 1; r < hatTbl.Rows.Count; r++)
                {
                    string bi = hatTbl.Cells[r, 1].TextString;

                    foreach (string key in DbHandleUtils.Split(bi))
                    {
                        if (string.IsNullOrWhiteSpace(key))
                            continue;

                        string[] parts = key.Split('|');
                        if (parts.Length != 2)
                            continue;

                        // The first part of the pair is compared with this manhole's handle
                        // string, ignoring case.
                        if (!string.Equals(parts[0], bacaHandle, StringComparison.OrdinalIgnoreCase))
                            continue;

                        AddCanonicalHatId(hatTbl.Cells[r, 0].TextString);
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Bacayı siler.
        /// - Bağlı hatların topolojisi onarılamazsa işlem iptal edilir.
        /// - Tablo bulunamazsa veya bir hata olursa sessizce false döner (throw YOK).
        /// </summary>
        public static bool DeleteManhole(Database db, Transaction tr, ObjectId bacaId)
        {
            // The Editor is used only to print the ERR messages before returning false.
            Editor ed = AcAp.DocumentManager.MdiActiveDocument.Editor;

            // ============================
            // 1) TABLE MANAGER + BACA SATIRI
            // ============================
            RelationalTableManager mgr = RelationalTableManager.InitForCurrentDrawing();
            // Rows are found through a manager created for the current drawing; a null manager
            // ends the call at once.
            if (mgr == null) return false;

            string bacaHandleStr = DbHandleUtils.ToHandleString(bacaId);

            // Bacalar tablo
            Table bacaTbl = mgr.GetBacalarTable(tr);
            if (bacaTbl == null) return false;

            int row = BacaTable.FindRowByBacaHandleString(db, tr, mgr, bacaHandleStr);
            // Row 0 and rows past the end both count as not found.
            if (row < 1 || row >= bacaTbl.Rows.Count)
            {
                ed.WriteMessage("\n[ERR] Baca Bacalar tablosunda bulunamadı.");
                return false;
            }

            // Baca satırındaki kolonlar
            string bacaHatList = bacaTbl.Cells[row, 1].TextString;
            string bacaKapakNoId = bacaTbl.Cells[row, 2].TextString;
            string bacaKolonIdleri = bacaTbl.Cells[row, 3].TextString;
            string bacaMtxtIdleri = bacaTbl.Cells[row, 4].TextString;
            string bacaCemberId = bacaTbl.Cells[row, 5].TextString;
            string bacaBlockId = bacaTbl.Cells[row, 6].TextString;
            string bacaAkarKotSummaryId =
                (bacaTbl.Columns.Count > 7) ? bacaTbl.Cells[row, 7].TextString : string.Empty;

            // ============================
            // 2) BACANIN LİNKLİ HATLARI
            // ============================
            List<ObjectId> linkedHats = ResolveLinkedHatIdsForManhole(db, tr, mgr, bacaId, bacaHatList);

            // A manhole that resolves to no live hat is kept, because deletion requires each
            // linked hat's topology to be repaired first.
            if (linkedHats.Count == 0)
            {
                ed.WriteMessage("\n[ERR] Baca silme iptal: baca hiçbir canlı hat topolojisine bağlanamadı. Baca tek başına silinmeyecek.");
                return false;
            }

            // Silmeden önce her bağlı hattın topolojisi onarılır.
            foreach (ObjectId hatId in linkedHats)
            {
                // Hats are repaired one at a time. When one fails, false is returned while repairs
                // on earlier hats remain applied in tr.
                if (!RepairTopologyOnHatForManhole(db, tr, mgr, hatId, bacaId))
                {
                    ed.WriteMessage("\n[ERR] Baca silme iptal: bağlı hat topolojisi onarılamadı. Baca ve borular değiştirilmeden işlem geri alınacak.");
                    return false;
                }
            }

            // ============================
            // 3) TABLODAKİ HANDLE'LARA GÖRE DWG OBJELERİNİ SİL
            // ============================

            // a) Kapak no / isim text (Text/MText olabilir)
            DeleteDwgEntityByHandle(db, tr, bacaKapakNoId);

            // b) Kolon
            DeleteDwgEntityByHandle(db, tr, bacaKolonIdleri);

            // c) Çember
            DeleteDwgEntityByHandle(db, tr, bacaCemberId);

            // d) Blok kolonu
            DeleteDwgEntityByHandle(db, tr, bacaBlockId);

            // e) Akar kot özeti
            DeleteDwgEntityByHandle(db, tr, bacaAkarKotSummaryId);

            // f) Bağlı MTEXT’ler (kapak/dip/bilgi vs.)
            foreach (string txHandle in DbHandleUtils.Split(bacaMtxtIdleri))
                DeleteDwgEntityByHandle(db, tr, txHandle);

            // g) Bacanın kendisini sil
            try
            {
                // The block is erased after its linked entities. An exception here returns false,
                // leaving those entities erased in tr and the table row still in place.
                DBObject blockObj = tr.GetObject(bacaId, OpenMode.ForWrite, false);
                if (blockObj != null && !blockObj.IsErased)
                    blockObj.Erase();
            }
            catch
            {
                return false;
            }

            // ============================
            // 4) Baca satırını Bacalar tablosundan sil
            // ============================
            bacaTbl.DeleteRows(row, 1);
            // Deleting the row shifts every row below it up by one, so BacaTable caches are
            // invalidated right after the deletion.
            BacaTable.InvalidateCaches();
            return true;
        }
    }
}
