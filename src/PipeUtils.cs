/*
 * Keeps a pipe network's drawing objects consistent: INV MText labels, the Polyline3d pipes whose
 * end-vertex Z values follow them, the derived L2D, L3D and slope labels, the arrow block
 * references, and the baca kapak/taban texts. Objects are reached by handle strings stored in the
 * pipe (BORULAR), baca (BACALAR) and hat (HATLAR) tables from RelationalTableManager, resolved
 * with DbHandleUtils and opened in the caller's Transaction, which the caller must keep open and
 * commit. A typical edit runs from an INV text, to its parsed Z, to the matching pipe vertex, then
 * to the derived labels, and last to the arrow, which rereads both INV texts to pick its
 * direction. The session overwrite methods push edit-session row values into the same objects and
 * table records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Management;
using Microsoft.Win32;
using _valmeTia.EditSession;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    /// <summary>
    /// No method here commits or disposes the transaction. The table loops start at row 1, so row 0
    /// is never read as data, and the row lookups treat a result of 0 or below as no match.
    /// </summary>
    public static class PipeUtils
    {
        /// <summary>
        /// Bir baca bloğu için boru tablosundaki INV_START / INV_END
        /// MText'lerinden akar kotu değerlerini okur.
        /// Sonuç: { pipeHandleString -> akarKot }
        /// </summary>
        public static Dictionary<string, double> GetPipeAkarKotuMapForBaca(
            ObjectId bacaBlockId,
            Transaction tr,
            Database db,
            RelationalTableManager mgr)
        {
            // Keys are the INV MText handle strings listed in the baca's row, and values are their
            // parsed elevations. An empty map comes back when the baca has no row or no listed
            // handles.
            var map = new Dictionary<string, double>();

            string bacaHandle = DbHandleUtils.ToHandleString(bacaBlockId);
            // A negative row means the baca handle was not found in the baca table.
            int row = BacaTable.FindRowByBacaHandleString(db, tr, mgr, bacaHandle);
            if (row < 0)
                return map;

            var bacTable = mgr.GetBacalarTable(tr);
            // Column 4 holds every INV handle for this baca as a single string, split below by
            // DbHandleUtils.Split.
            string invHandlesStr = bacTable.Cells[row, 4].TextString; // INV_HANDLES kolonu

            if (string.IsNullOrWhiteSpace(invHandlesStr))
                return map;

            string[] handles = DbHandleUtils.Split(invHandlesStr);
            foreach (string invH in handles)
            {
                // Blank entries, handles that no longer resolve, objects that are not MText and
                // texts with no number are all skipped, so the map can be shorter than the handle
                // list.
                if (string.IsNullOrWhiteSpace(invH))
                    continue;

                ObjectId mtId = DbHandleUtils.FromHandleString(db, invH);
                if (mtId.IsNull)
                    continue;

                MText mt = tr.GetObject(mtId, OpenMode.ForRead) as MText;
                if (mt == null)
                    continue;

                if (TryParseInvText(mt.Contents, out double z))
                {
                    // Indexer assignment, so a handle listed twice just writes the same value
                    // again instead of throwing.
                    map[invH] = z;
                }
            }

            return map;
        }

        /// <summary>
        /// Boru tablosundaki START_INV / END_INV MText'lerine göre
        /// pipe polyline vertex Z'lerini günceller.
        /// </summary>
        public static void ApplyPipeAkarKotuMap(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            Dictionary<string, double> pipeAkarMap)
        {
            // A null map does nothing. Each entry is handled on its own, so one unresolved handle
            // does not stop the rest.
            if (pipeAkarMap == null) return;

            foreach (var kvp in pipeAkarMap)
            {
                string invHandleStr = kvp.Key;
                double akarKot = kvp.Value;

                if (string.IsNullOrWhiteSpace(invHandleStr))
                    continue;

                ObjectId invMtId = DbHandleUtils.FromHandleString(db, invHandleStr);
                if (invMtId.IsNull)
                    continue;

                // For example, the entry {"1A2": 52.278} rewrites MText 1A2 to Elev(52.278), sets
                // Z = 52.278 on the pipe end that uses it, and refreshes that pipe's labels and
                // arrow.
                UpdatePipeFromInvMtext(db, tr, mgr, invMtId, akarKot);
            }
        }


        /// <summary>
        /// The order matters. The INV text is rewritten first because UpdatePipeArrowFromRecord,
        /// called last, rereads both INV texts to decide the arrow direction. The vertex moves
        /// before the derived labels because they are computed from the vertex positions. If any
        /// lookup after the text write fails, the method returns with only the text changed.
        /// </summary>
        public static void UpdatePipeFromInvMtext(
      Database db,
      Transaction tr,
      RelationalTableManager mgr,
      ObjectId invMtextId,
      double newZ)
        {
            // A null manager or id returns before anything is opened for write.
            if (mgr == null || invMtextId.IsNull)
                return;

            // 1) Ters kotu MText içeriğini GERÇEKTEN newZ ile güncelle
            var invMt = tr.GetObject(invMtextId, OpenMode.ForWrite) as MText;
            if (invMt == null)
                return;

            // The text is replaced with the formatted value alone, so any earlier prefix or inline
            // formatting in the MText is dropped. TryParseInvText can read this text back because
            // it takes the last number in it.
            invMt.Contents = InfraNumberFormat.Elev(newZ);

            string invHandleStr = DbHandleUtils.ToHandleString(invMtextId);

            // 2) Bu MText'i boru tablosunda bul (START_INV veya END_INV)
            int rowIndex;
            bool isStart;
            // isStart reports whether the handle sits in the row's START_INV or END_INV slot. That
            // decides which end vertex moves.
            if (!BoruTable.TryFindRowByInvertHandle(db, tr, mgr, invHandleStr, out rowIndex, out isStart))
                return; // Bu MText hiçbir borunun INV MText’i değilmiş

            var pipeRec = BoruTable.GetRecordAtRow(db, tr, mgr, rowIndex);
            if (pipeRec == null || string.IsNullOrWhiteSpace(pipeRec.PolyHandle))
                return;

            // The record's PolyHandle names the pipe polyline. An empty or stale handle stops the
            // method here.
            ObjectId polyId = DbHandleUtils.FromHandleString(db, pipeRec.PolyHandle);
            if (polyId.IsNull)
                return;

            var pl = tr.GetObject(polyId, OpenMode.ForWrite) as Polyline3d;
            if (pl == null) return;

            // 3) Polyline vertexlerine Z değerini yaz (sadece Z'e dokun)
            var verts = new List<ObjectId>();
            // The vertex ids are collected to reach the first and last vertex by index. A pipe
            // with fewer than two vertices is left unchanged.
            foreach (ObjectId vId in pl) verts.Add(vId);
            if (verts.Count < 2) return;

            // Both ends are opened for write even though only one moves, because both positions
            // feed the derived-label step.
            var v0 = tr.GetObject(verts[0], OpenMode.ForWrite) as PolylineVertex3d;
            var vN = tr.GetObject(verts[verts.Count - 1], OpenMode.ForWrite) as PolylineVertex3d;
            if (v0 == null || vN == null) return;

            if (isStart)
            {
                // Bu MText, borunun START_INV'siymiş => ilk vertex yukarı/aşağı gitsin
                var p = v0.Position;
                // Only Z is replaced. X and Y stay where they were, so the plan view of the pipe
                // does not move.
                v0.Position = new Point3d(p.X, p.Y, newZ);
            }
            else
            {
                // END_INV ise son vertex
                var p = vN.Position;
                vN.Position = new Point3d(p.X, p.Y, newZ);
            }

            // 4) Derived textleri (PIPE_L2D, PIPE_L3D, PIPE_SLOPE) güncelle
            UpdatePipeDerivedTextsFromRecord(db, tr, pipeRec, v0.Position, vN.Position);

            // Ok sembolünü de güncelle
            UpdatePipeArrowFromRecord(db, tr, pipeRec);
        }

        /// <summary>
        /// Recomputes a pipe's derived labels when only the polyline and its new end points are
        /// known. The table row is found from the polyline's own ObjectId. A row of 0 or below
        /// means not found.
        /// </summary>
        public static void UpdatePipeDerivedTexts(
    Database db,
    Transaction tr,
    Polyline3d pl,
    Point3d pStart,
    Point3d pEnd)
        {
            if (pl == null) return;

            try
            {
                // A fresh manager is built for the current drawing, rather than one passed in by
                // the caller, so this overload needs no manager argument.
                var mgr = RelationalTableManager.InitForCurrentDrawing(db, tr);

                int rowIndex = BoruTable.FindRowByBoruHandle(db, tr, mgr, pl.ObjectId);
                // Any exception in the lookup or the update is swallowed by the catch below, so
                // the labels can stay stale without any sign.
                if (rowIndex <= 0)
                    return;

                var pipeRec = BoruTable.GetRecordAtRow(db, tr, mgr, rowIndex);

                // Yeni vertex'leri kullanacak şekilde derived metinleri güncelle
                UpdatePipeDerivedTextsFromRecord(db, tr, pipeRec, pStart, pEnd);
            }
            catch
            {
                // Tablo/ilişki bulunamazsa sessiz geç
            }
        }

        /// <summary>
        /// Boru uzunluğu 2D etiket metnini oluşturur.
        /// Merkezden merkeze modda hat baca merkezlerinden,
        /// yoksa mevcut duvardan duvara değerden yazar.
        /// </summary>
        public static string BuildPipeLength2DText(
            Database db,
            Transaction tr,
            ObjectId topoHatId,
            int topoStartVertex,
            int topoEndVertex,
            double wallToWallLength)
        {
            // Wall-to-wall is the default. Center-to-center is used only when the style asks for
            // it and the hat vertices can be read. For example, in CenterToCenter mode with hat
            // vertices 3 and 4 at (0,0) and (30,40), the length is 50 and the text is "L="
            // followed by Len(50). If either vertex is missing, the given wall-to-wall length is
            // used.
            double length = wallToWallLength;
            bool useCenterToCenter =
                InfraStyleManager.PipeLengthMode == InfraStyleManager.
                    PipeLengthDisplayMode.CenterToCenter;

            if (useCenterToCenter &&
                TryGetCenterToCenterLength2D(
                    db,
                    tr,
                    topoHatId,
                    topoStartVertex,
                    topoEndVertex,
                    out double centerLength))
            {
                length = centerLength;
            }
            else
            {
                length = wallToWallLength;
            }

            return $"L={InfraNumberFormat.Len(length)}";
        }

        /// <summary>
        /// Builds the wall-to-wall value as the horizontal (XY) distance between the pipe's
        /// physical end points. For example, (0,0,10) to (3,4,9) gives 5, with Z ignored.
        /// </summary>
        public static string BuildPipeLength2DText(
            Database db,
            Transaction tr,
            BoruRecord rec,
            Point3d physicalStart,
            Point3d physicalEnd)
        {
            double dx = physicalEnd.X - physicalStart.X;
            double dy = physicalEnd.Y - physicalStart.Y;
            double wallToWallLength = Math.Sqrt(dx * dx + dy * dy);
            ObjectId topoHatId = ObjectId.Null;
            int topoStartVertex = -1;
            int topoEndVertex = -1;

            // With a null record the hat id stays Null and both indices stay -1, so the
            // center-to-center lookup fails and the wall-to-wall length is used.
            if (rec != null)
            {
                topoStartVertex = rec.TopoStartVertex;
                topoEndVertex = rec.TopoEndVertex;
                if (!string.IsNullOrWhiteSpace(rec.TopoHatHandle))
                    topoHatId = DbHandleUtils.FromHandleString(db, rec.TopoHatHandle);
            }

            return BuildPipeLength2DText(
                db,
                tr,
                topoHatId,
                topoStartVertex,
                topoEndVertex,
                wallToWallLength);
        }

        /// <summary>
        /// Reads two hat vertices by their zero-based position in the polyline's vertex
        /// enumeration. The result is their horizontal distance. It fails on a missing hat,
        /// negative or equal indices, an index past the last vertex, or two coincident points.
        /// </summary>
        public static bool TryGetCenterToCenterLength2D(
            Database db,
            Transaction tr,
            ObjectId hatId,
            int startVertexIndex,
            int endVertexIndex,
            out double length)
        {
            length = 0.0;
            if (db == null || tr == null || hatId.IsNull ||
                startVertexIndex < 0 || endVertexIndex < 0 ||
                startVertexIndex == endVertexIndex)
            {
                return false;
            }

            // The false argument means an erased hat is not opened, and the cast gives null for
            // any entity that is not a Polyline3d.
            var hat = tr.GetObject(
                hatId,
                OpenMode.ForRead,
                false) as Polyline3d;
            if (hat == null) return false;

            Point3d? p0 = null;
            Point3d? p1 = null;
            int idx = 0;
            foreach (ObjectId vId in hat)
            {
                // One enumeration serves both indices, so the order of start and end does not
                // matter. For example, (5, 2) reads vertex 2 first and vertex 5 later.
                if (idx == startVertexIndex || idx == endVertexIndex)
                {
                    var vtx = tr.GetObject(
                        vId,
                        OpenMode.ForRead,
                        false) as PolylineVertex3d;
                    if (vtx != null)
                    {
                        if (idx == startVertexIndex) p0 = vtx.Position;
                        if (idx == endVertexIndex) p1 = vtx.Position;
                    }
                }
                // Stops enumerating as soon as both positions are known, so a long hat is not
                // walked to its end.
                if (p0.HasValue && p1.HasValue) break;
                idx++;
            }

            if (!p0.HasValue || !p1.HasValue) return false;

            var dx = p1.Value.X - p0.Value.X;
            var dy = p1.Value.Y - p0.Value.Y;
            length = Math.Sqrt(dx * dx + dy * dy);
            // A near-zero length counts as failure, so the caller falls back to the wall-to-wall
            // value instead of printing L=0.
            return length > 1e-9;
        }

        /// <summary>
        /// Rewrites every pipe's L2D label from its current end vertices, so the labels follow the
        /// current PipeLengthMode. Each row is handled inside its own try block, so a row that
        /// throws keeps its old label and the loop goes on.
        /// </summary>
        public static void UpdateAllPipeLength2DLabels(
            Database db,
            Transaction tr,
            RelationalTableManager mgr)
        {
            if (db == null || tr == null || mgr == null) return;

            // A missing pipe table means no labels change.
            Table bora = mgr.GetBorularTable(tr, OpenMode.ForRead);
            if (bora == null) return;

            for (int row = 1; row < bora.Rows.Count; row++)
            {
                try
                {
                    var pipeRec = BoruTable.GetRecordAtRow(db, tr, mgr, row);
                    if (pipeRec == null ||
                        string.IsNullOrWhiteSpace(pipeRec.PolyHandle))
                    {
                        continue;
                    }

                    ObjectId polyId = DbHandleUtils.FromHandleString(
                        db,
                        pipeRec.PolyHandle);
                    if (polyId.IsNull) continue;

                    var pl = tr.GetObject(
                        polyId,
                        OpenMode.ForRead,
                        false) as Polyline3d;
                    if (pl == null) continue;

                    ObjectId vStart = ObjectId.Null;
                    ObjectId vEnd = ObjectId.Null;
                    // A single pass keeps the first vertex id and overwrites the last one each
                    // time. On a one-vertex polyline both are the same vertex, which gives a
                    // wall-to-wall length of 0.
                    foreach (ObjectId vId in pl)
                    {
                        if (vStart.IsNull) vStart = vId;
                        vEnd = vId;
                    }
                    if (vStart.IsNull || vEnd.IsNull) continue;

                    var v0 = tr.GetObject(
                        vStart,
                        OpenMode.ForRead,
                        false) as PolylineVertex3d;
                    var vN = tr.GetObject(
                        vEnd,
                        OpenMode.ForRead,
                        false) as PolylineVertex3d;
                    if (v0 == null || vN == null) continue;

                    string labelText = BuildPipeLength2DText(
                        db,
                        tr,
                        pipeRec,
                        v0.Position,
                        vN.Position);

                    // Only the L2D text changes here. L3D and slope are left as they are.
                    SetMTextContents(db, tr, pipeRec.L2DMtextHandle, labelText);
                }
                catch
                {
                    // Eski/bozuk satırlar genel güncellemeyi durdurmasın.
                }
            }
        }

        /// <summary>
        /// Derives all three labels from the two end points. For start (0,0,52.30) and end
        /// (40,0,52.10): d2d = 40, d3d is about 40.0005, and slope = 0.20/40 = 0.005, shown as 0.5%
        /// in percent mode. The slope is positive when the start is higher, and it always uses the
        /// wall-to-wall d2d even when the L2D text shows center-to-center.
        /// </summary>
        private static void UpdatePipeDerivedTextsFromRecord(
            Database db,
            Transaction tr,
            BoruRecord rec,
            Point3d pStart,
            Point3d pEnd)
        {
            if (rec == null)
                return;

            // 2D uzunluk (XY)
            double dx = pEnd.X - pStart.X;
            double dy = pEnd.Y - pStart.Y;
            double d2d = Math.Sqrt(dx * dx + dy * dy);
            // Clamping to 1e-9 keeps the slope division finite for a vertical pipe. That case then
            // gives a very large slope rather than infinity or NaN.
            if (d2d < 1e-9) d2d = 1e-9;

            // 3D uzunluk
            double d3d = pStart.DistanceTo(pEnd);

            // Eğim: düşüş / yatay mesafe
            double slope = (pStart.Z - pEnd.Z) / d2d;

            // MText'leri güncelle
            SetMTextContents(
                db,
                tr,
                rec.L2DMtextHandle,
                BuildPipeLength2DText(db, tr, rec, pStart, pEnd));

            SetMTextContents(
                db,
                tr,
                rec.L3DMtextHandle,
                $"L3D={InfraNumberFormat.Len(d3d)}");

            // The slope text follows the style's current display mode, chosen inside
            // FormatPipeSlope.
            SetMTextContents(db, tr, rec.SlopeMtextHandle, FormatPipeSlope(slope));
        }

        /// <summary>
        /// Silently does nothing for a blank handle, an unresolved id or a non-MText object.
        /// Otherwise it replaces the whole Contents, dropping any inline formatting the label had.
        /// </summary>
        private static void SetMTextContents(
            Database db,
            Transaction tr,
            string handle,
            string contents)
        {
            if (string.IsNullOrWhiteSpace(handle))
                return;

            ObjectId id = DbHandleUtils.FromHandleString(db, handle);
            if (id.IsNull)
                return;

            var mt = tr.GetObject(id, OpenMode.ForWrite) as MText;
            if (mt != null)
                mt.Contents = contents;
        }

        // =========================================================
        //  INV TEXT PARSE / FORMAT
        // =========================================================

        /// <summary>
        /// "inv=52.278" veya sadece "52.278" gibi bir string'ten Z'yi parse eder.
        /// </summary>
        public static bool TryParseInvText(string contents, out double z)
        {
            // Example: "{\fArial|b0|i0;inv=52.126}" is stripped to "inv=52.126", loses the prefix
            // to become "52.126", and parses as 52.126. When several numbers remain the last one
            // wins, so "DN200 52.126" gives 52.126. The pattern only knows '.' as a decimal point,
            // so "52,126" yields 126.
            z = 0.0;
            if (string.IsNullOrWhiteSpace(contents))
                return false;

            // ZWD/AutoCAD MText kontrol kodlarını temizle:
            // {\fArial|b0|...;inv=52.126} -> inv=52.126
            string clean = StripMtextFormatting(contents);

            // İçindeki 'inv=' prefix'ini temizle
            clean = Regex.Replace(clean, "inv=", "", RegexOptions.IgnoreCase).Trim();

            // Regex ile son numeric sayıyı bul (örn. "DN200 52.126" -> 52.126, "CEV=52.126" -> 52.126)
            var matches = Regex.Matches(clean, @"[-+]?\d+(\.\d+)?");
            // Text with no digits, such as "inv=-", fails here and z stays 0.
            if (matches.Count == 0) return false;

            string lastNum = matches[matches.Count - 1].Value;
            // Invariant culture keeps '.' as the decimal separator whatever the machine's regional
            // settings are.
            return double.TryParse(
                lastNum,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out z);
        }

        /// <summary>
        /// Thin alias that runs the same text, vertex, label and arrow update as
        /// UpdatePipeFromInvMtext.
        /// </summary>
        public static void UpdatePipeVertexAndLabelsFromAkarMtext(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId invMtextId,
            double newZ)
        {
            UpdatePipeFromInvMtext(db, tr, mgr, invMtextId, newZ);
        }

        // =========================================================
        //  BORU ÇAPI PARSE / FORMAT
        // =========================================================

        /// <summary>
        /// "Ø1200 PVC" gibi bir string'ten çapı (mm) çıkarır.
        /// AutoCAD MText prefix kodlarını ({\fArial|b0|i0...;) temizler.
        /// </summary>
        public static bool TryParseDiameterText(string contents, out double d)
        {
            // Example: "Ø1200 PVC" becomes "1200 PVC" and then 1200. The last number wins, so a
            // trailing number in the suffix, as in "Ø200 SN8", gives 8. "DN200 PVC" gives 200
            // because "DN" is not removed but holds no digits.
            d = 0.0;
            if (string.IsNullOrWhiteSpace(contents))
                return false;

            // ZWD/AutoCAD MText kontrol kodlarını temizle
            string text = StripMtextFormatting(contents);

            // Both the Latin Ø and the diameter sign ⌀ are removed, so either way of writing the
            // symbol parses the same.
            text = text.Replace("Ø", "").Replace("⌀", "");
            text = Regex.Replace(text, "D=", "", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "d=", "", RegexOptions.IgnoreCase);
            text = text.Replace("=", "").Trim();

            var matches = Regex.Matches(text, @"[-+]?\d+(\.\d+)?");
            if (matches.Count == 0) return false;

            string lastDigitStr = matches[matches.Count - 1].Value;
            return double.TryParse(
                lastDigitStr, 
                System.Globalization.NumberStyles.Float, 
                System.Globalization.CultureInfo.InvariantCulture, 
                out d);
        }

        /// <summary>
        /// AutoCAD MText'in baştaki {\fArial|b0|i0...;...} formatlama kodlarını, sondaki {...} parantezlerini
        /// ve fazla boşlukları temizler.
        /// </summary>
        public static string StripMtextFormatting(string text)
        {
            // Null or whitespace gives "". One outer pair of braces is removed, then every run
            // that starts with a backslash and letters is cut up to and including the next
            // semicolon. For example, "{\fArial|b0|i0|c162|p34;inv=52.126}" becomes "inv=52.126".
            if (string.IsNullOrWhiteSpace(text)) return "";
            string clean = text;

            // Dış süslü parantezleri temizle
            if (clean.StartsWith("{") && clean.EndsWith("}"))
                clean = clean.Substring(1, clean.Length - 2);

            // Belirli kontrol kodları: \fArial|b0|i0...;, \P, \W, \C, \H
            clean = Regex.Replace(clean, @"\\[A-Za-z]+[^;]*;", "");

            // Kalan diğer süslü parantezleri kaldır
            clean = clean.Replace("{", "").Replace("}", "");

            // Birden fazla boşluğu teke indir
            clean = Regex.Replace(clean, @"\s+", " ").Trim();

            return clean;
        }


        /// <summary>
        /// Zero or negative diameters show "Ø-". Others are rounded to whole units, so 199.6 gives
        /// "Ø200".
        /// </summary>
        public static string FormatDiameterText(double dia)
        {
            if (dia <= 0)
                return "Ø-";
            return $"Ø{dia:0}";
        }


        /// <summary>
        /// Tüm borular için ok sembolünü günceller
        /// </summary>
        public static void UpdatePipeArrowsFromInvTexts(
            Database db,
            Transaction tr,
            RelationalTableManager mgr)
        {
            // Refreshes the arrow of every pipe row. There is no try block here, so an exception
            // on one row aborts the rest. A null record is ignored by UpdatePipeArrowFromRecord.
            if (mgr == null) return;

            Table bora = mgr.GetBorularTable(tr, OpenMode.ForRead);
            if (bora == null) return;

            for (int row = 1; row < bora.Rows.Count; row++)
            {
                BoruRecord rec = BoruTable.GetRecordAtRow(db, tr, mgr, row);
                UpdatePipeArrowFromRecord(db, tr, rec);
            }
        }

        /// <summary>
        /// Verilen boru için ok sembolünü günceller
        /// </summary>
        public static void UpdatePipeArrowForPipe(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId pipeId)
        {
            // The row is found from the pipe polyline's ObjectId, and a row of 0 or below means
            // there is no record for it.
            if (mgr == null || pipeId.IsNull) return;

            int row = BoruTable.FindRowByBoruHandle(db, tr, mgr, pipeId);
            if (row <= 0) return;

            BoruRecord rec = BoruTable.GetRecordAtRow(db, tr, mgr, row);
            UpdatePipeArrowFromRecord(db, tr, rec);
        }

        /// <summary>
        /// Boru BoruRecord kaydına bağlı ok block'unu günceller.
        /// Tablodaki START_INV / END_INV ve ARROW handle'larını kullanır.
        /// </summary>
        public static void UpdatePipeArrowFromRecord(Database db, Transaction tr, BoruRecord rec)
        {
            // Points the arrow from the higher INV end to the lower one. It assumes the START_INV
            // text belongs to the first vertex and END_INV to the last. Example: first (0,0), last
            // (10,0), startZ 52.3, endZ 52.1 gives tail = first and head = last, direction (1,0),
            // rotation 0, and position (10 − ArrowAlong, 0, head Z).
            if (rec == null ||
                string.IsNullOrWhiteSpace(rec.PolyHandle) ||
                string.IsNullOrWhiteSpace(rec.StartHandle) ||
                string.IsNullOrWhiteSpace(rec.EndHandle) ||
                string.IsNullOrWhiteSpace(rec.ArrowHandle))
            {
                return;
            }

            // Inv değerlerini INV textlerinden oku
            double startZ, endZ;
            // Both INV texts must parse. Otherwise the arrow keeps its current placement.
            if (!TryReadInv(db, tr, rec.StartHandle, out startZ) ||
                !TryReadInv(db, tr, rec.EndHandle, out endZ))
            {
                return; // Inv okunamazsa bozma
            }

            // Polyline'ı bul
            ObjectId polyId = DbHandleUtils.FromHandleString(db, rec.PolyHandle);
            if (polyId.IsNull) return;

            var pl = tr.GetObject(polyId, OpenMode.ForRead) as Polyline3d;
            if (pl == null) return;

            // Polyline'ın gerçek başlangıç ve bitiş noktasını al
            Point3d firstPt = Point3d.Origin;
            Point3d lastPt = Point3d.Origin;
            bool firstSet = false;

            // Entries that are not PolylineVertex3d are skipped, so first and last mean the first
            // and last real vertices.
            foreach (ObjectId vId in pl)
            {
                var v = tr.GetObject(vId, OpenMode.ForRead) as PolylineVertex3d;
                if (v == null) continue;

                if (!firstSet)
                {
                    firstPt = v.Position;
                    firstSet = true;
                }
                lastPt = v.Position;
            }

            // A polyline with no readable vertex, or whose ends coincide, has no direction to
            // show.
            if (!firstSet || firstPt.DistanceTo(lastPt) < 1e-9) return;

            // Equal elevations make this false, so a flat pipe's arrow points toward the first
            // vertex.
            bool firstIsStart = startZ > endZ;

            // Ok, yüksek kotlu uçtan düşük kotlu uca doğru göstermeli
            Point3d tail = firstIsStart ? firstPt : lastPt;
            Point3d head = firstIsStart ? lastPt : firstPt;

            // Z=0 düzleminde (yatay) yön hesabı
            var t = new Point3d(tail.X, tail.Y, 0.0);
            var h = new Point3d(head.X, head.Y, 0.0);
            var d = h - t;

            if (d.Length < 1e-9)
                return;

            // Normalising makes ArrowAlong a distance in drawing units back from the head.
            d = d.GetNormal();

            //  Ok blok referansını bul
            ObjectId arrowId = DbHandleUtils.FromHandleString(db, rec.ArrowHandle);
            if (arrowId.IsNull) return;

            var br = tr.GetObject(arrowId, OpenMode.ForWrite) as BlockReference;
            if (br == null) return;

            // InfraStyle .Akar_Ok_Mesafesi
            double arrowAlong = InfraStyleManager.Current.PipeOffset.ArrowAlong;

            // Blok + 90 döndürülmüş olduğu varsayılıyor (boruya paralel).
            br.Rotation = Math.Atan2(d.Y, d.X);

            // Konum: HEAD noktasının biraz içinde dursun
            var posXY = h - d * arrowAlong;
            // The arrow's Z is taken from the head vertex, which is the lower end's Z.
            br.Position = new Point3d(posXY.X, posXY.Y, head.Z); // Z = head'in Z'si
        }
        /// <summary>
        /// Estimates how far the block's extents reach along a direction from the XY centre of its
        /// bounding box. For a box (0,0)-(4,2) and direction (1,0), the centre is (2,1), vMin is
        /// (-2,-1), and the result is 2. For a direction in the XY plane both dot products have the
        /// same size, because the corners are symmetric about the centre. Any exception, for
        /// example from GeometricExtents, gives 0.
        /// </summary>
        private static double GetArrowTipOffset(BlockReference br, Vector3d dir2d)
        {
            try
            {
                // Entity'nin ekran/dünyada kapladığı kutu
                Extents3d ext = br.GeometricExtents;

                // Kutunun merkezini Z=0 düzleminde al
                var center = new Point3d(
                    (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                    (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5,
                    0.0);

                // Kutunun köşelerini merkeze göre vektör haline getir
                var vMin = ext.MinPoint - center;
                var vMax = ext.MaxPoint - center;

                // dir2d ile dot alarak, ucu bu yönde en çok taşıyan
                // köşenin mesafesini al (en az bir tanesi pozitif olacak)
                double p = Math.Abs(vMin.DotProduct(dir2d));
                double q = Math.Abs(vMax.DotProduct(dir2d));

                return Math.Max(p, q);
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Fails on a blank handle, an unresolved id, a non-MText object or text with no number. In
        /// every failing case z is 0.
        /// </summary>
        private static bool TryReadInv(Database db, Transaction tr, string handleStr, out double z)
        {
            z = 0.0;
            if (string.IsNullOrWhiteSpace(handleStr))
                return false;

            ObjectId invId = DbHandleUtils.FromHandleString(db, handleStr);
            if (invId.IsNull)
                return false;

            var mt = tr.GetObject(invId, OpenMode.ForRead) as MText;
            if (mt == null)
                return false;

            // mevcut TryParseInvText metodunu kullan
            return PipeUtils.TryParseInvText(mt.Contents, out z);
        }

        /// <summary>
        /// Eğim değeri (örneğin 0.005 → %0.5) string biçiminde döndürür.
        /// Ayarlar formuna göre eğim metin biçimi belirlenir.
        /// </summary>
        internal static string FormatPipeSlope(double slope)
        {
            // 0 olsa bile 0,000000 saçmalığına düşmeyelim
            if (Math.Abs(slope) < 1e-6)
                return "0";

            // Values below 1e-6 in magnitude have already returned "0". Ratio and fraction use the
            // absolute slope and lose the sign, while percent keeps it. So −0.004 gives "1:250",
            // "1/250" or Pct(−0.4)%, and 0.003 rounds to "1:333".
            InfraStyleManager.PipeSlopeDisplayMode displayMode =
                InfraStyleManager.Current.PipeSlopeMode;

            switch (displayMode)
            {
                case InfraStyleManager.PipeSlopeDisplayMode.Ratio:
                    {
                        // 0,005 → 200  → "1:200"
                        double ratio = 1.0 / Math.Abs(slope);
                        if (double.IsInfinity(ratio) || double.IsNaN(ratio))
                            return "1:∞";
                        return $"1:{ratio:0}";
                    }

                case InfraStyleManager.PipeSlopeDisplayMode.Fraction:
                    {
                        // 0,005 → 200  → "1/200"
                        double frac = 1.0 / Math.Abs(slope);
                        if (double.IsInfinity(frac) || double.IsNaN(frac))
                            return "1/∞";
                        return $"1/{frac:0}";
                    }

                // Percent is also used for any mode value not listed.
                case InfraStyleManager.PipeSlopeDisplayMode.Percent:
                default:
                    {
                        // 0,005 → %0.5 → "0.5%"
                        double yuzde = slope * 100.0;
                        return $"{InfraNumberFormat.Pct(yuzde)}%";
                    }
            }
        }

        /// <summary>
        /// Bir hat (HAT polyline) üzerindeki belirli bir vertex index'ine karşılık gelen
        /// BACA blok referansını bulur. Split işlemleri sonrası bacaId'yi garanti almak için.
        /// </summary>
        public static bool TryGetVertexForBacaOnHat(
            Database db, Transaction tr, RelationalTableManager mgr,
            ObjectId topoHatId, ObjectId bacaId, out int vertexNo)
        {
            // The first HATLAR row whose column 0 equals the hat handle (ignoring case) decides
            // the result. Its column 1 pairs are parsed by HatRecord.FromTableRow into (baca id,
            // vertex index). If that row has no matching baca, the method returns false without
            // looking at later rows.
            vertexNo = -1;
            if (topoHatId.IsNull || bacaId.IsNull) return false;

            string hatHandle = DbHandleUtils.ToHandleString(topoHatId);
            if (string.IsNullOrWhiteSpace(hatHandle)) return false;

            var hatTable = mgr.GetHatlarTable(tr);
            if (hatTable == null) return false;

            for (int row = 1; row < hatTable.Rows.Count; row++)
            {
                if (!string.Equals(
                        hatTable.Cells[row, 0].TextString,
                        hatHandle,
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                string bacalarStr = hatTable.Cells[row, 1].TextString;
                // A matched hat with an empty baca list ends the search with false.
                if (string.IsNullOrWhiteSpace(bacalarStr)) return false;

                var hatRec = HatRecord.FromTableRow(db, hatHandle, bacalarStr);

                // The match is by ObjectId, so the first pair whose baca id equals bacaId supplies
                // the vertex index.
                foreach (var (id, idx) in hatRec.Bacalar)
                {
                    if (id == bacaId)
                    {
                        vertexNo = idx;
                        return true;
                    }
                }
                return false;
            }
            return false;
        }


        /// <summary>
        /// Hat üzerindeki verilen vertex index'ine bağlı baca bloğunu
        /// HATLAR tablosundaki baca|vertex eşleşmelerinden bulur.
        /// </summary>
        public static bool TryGetBacaForVertexOnHat(
            Database db, Transaction tr, RelationalTableManager mgr,
            ObjectId hatId, int vertexIndex, out ObjectId bacaId)
        {
            // The reverse lookup. It parses column 1 itself as "handle|index" pairs, and unlike
            // TryGetVertexForBacaOnHat it goes on to later rows with the same hat handle. The
            // first pair with the wanted index decides, and a handle that no longer resolves gives
            // false.
            bacaId = ObjectId.Null;

            string hatHandle = DbHandleUtils.ToHandleString(hatId);

            var hatTable = mgr.GetHatlarTable(tr);
            if (hatTable == null) return false;

            for (int r = 1; r < hatTable.Rows.Count; r++)
            {
                if (!string.Equals(hatTable.Cells[r, 0].TextString, hatHandle, StringComparison.OrdinalIgnoreCase))
                    continue;

                string bacalarStr = hatTable.Cells[r, 1].TextString;
                foreach (string pair in DbHandleUtils.Split(bacalarStr))
                {
                    string[] p = pair.Split('|');
                    // Pairs without exactly one '|' or with a non-integer index are skipped
                    // instead of failing the whole row.
                    if (p.Length != 2) continue;
                    if (!int.TryParse(p[1], out int idx)) continue;
                    if (idx != vertexIndex) continue;

                    bacaId = DbHandleUtils.FromHandleString(db, p[0]);
                    return !bacaId.IsNull;
                }
            }

            return false;
        }
        /// <summary>
        /// Finds the pipe whose column 2 holds exactly three parts: hat handle, start vertex and
        /// end vertex. The order matters, so (3,4) does not match a row stored as 4,3. Column 0
        /// gives the pipe and column 1 the start and end INV handles. Once a row matches, any later
        /// failure returns false without trying further rows, and pipeId may already be set.
        /// </summary>
        public static bool TryGetPipeAndInvertDataByTopology(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId hatId,
            int v1, int v2,
            out ObjectId pipeId,
            out ObjectId invStartId,
            out ObjectId invEndId,
            out double invStartZ,
            out double invEndZ)
        {
            pipeId = ObjectId.Null;
            invStartId = ObjectId.Null;
            invEndId = ObjectId.Null;
            invStartZ = 0.0;
            invEndZ = 0.0;

            var borTable = mgr.GetBorularTable(tr);
            if (borTable == null)
                return false;

            string hatHandle = DbHandleUtils.ToHandleString(hatId);

            for (int row = 1; row < borTable.Rows.Count; row++)
            {
                // A table with fewer than three columns has no topology cell, so every row is
                // skipped.
                string topoStr = borTable.Columns.Count >= 3
                    ? borTable.Cells[row, 2].TextString
                    : null;

                if (string.IsNullOrWhiteSpace(topoStr))
                    continue;

                var tParts = DbHandleUtils.Split(topoStr);
                if (tParts.Length != 3) continue;

                if (!tParts[0].Equals(hatHandle, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!int.TryParse(tParts[1], out int sv))
                    continue;

                if (!int.TryParse(tParts[2], out int ev))
                    continue;

                if (sv != v1 || ev != v2)
                    continue;

                // pipeId is assigned before the INV checks, so a caller can see a pipe id even
                // when the method returns false.
                pipeId = DbHandleUtils.FromHandleString(
                    db, borTable.Cells[row, 0].TextString);

                string invStr = borTable.Cells[row, 1].TextString;
                if (string.IsNullOrWhiteSpace(invStr))
                    return false;

                var invParts = DbHandleUtils.Split(invStr);
                if (invParts.Length < 2)
                    return false;

                // Only the first two INV handles are used: index 0 as start and index 1 as end.
                invStartId = DbHandleUtils.FromHandleString(db, invParts[0]);
                invEndId = DbHandleUtils.FromHandleString(db, invParts[1]);
                if (invStartId.IsNull || invEndId.IsNull)
                    return false;

                var invStartMt = tr.GetObject(invStartId, OpenMode.ForRead) as MText;
                var invEndMt = tr.GetObject(invEndId, OpenMode.ForRead) as MText;
                if (invStartMt == null || invEndMt == null)
                    return false;

                // Each parse writes its own out value, so a failure on the end text can leave
                // invStartZ already filled.
                if (!TryParseInvText(invStartMt.Contents, out invStartZ)) return false;
                if (!TryParseInvText(invEndMt.Contents, out invEndZ)) return false;

                return true;
            }

            return false;
        }


        /// <summary>
        /// Sets the pipe's first vertex Z to the start INV and its last vertex Z to the end INV, as
        /// read from the INV texts. The texts are not changed. Then the derived labels and the
        /// arrow are refreshed. A pipe with fewer than two vertices is left alone.
        /// </summary>
        public static void OverwritePipeInfosetFromBacas(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId hatId,
            ObjectId startBacaId,
            ObjectId endBacaId,
            int startVertex,
            int endVertex)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            if (!PipeUtils.TryGetPipeAndInvertDataByTopology(
                    db, tr, mgr, hatId, startVertex, endVertex,
                    out var pipeId,
                    out var invStartId,
                    out var invEndId,
                    out var invStartZ,
                    out var invEndZ))
            {
                return;
            }

            var pl = tr.GetObject(pipeId, OpenMode.ForWrite) as Polyline3d;
            if (pl == null) return;

            var vIds = new List<ObjectId>();
            foreach (ObjectId vId in pl) vIds.Add(vId);
            if (vIds.Count < 2) return;

            var v0 = tr.GetObject(vIds[0], OpenMode.ForWrite) as PolylineVertex3d;
            var v1 = tr.GetObject(vIds[vIds.Count - 1], OpenMode.ForWrite) as PolylineVertex3d;

            if (v0 != null)
            {
                var p = v0.Position;
                v0.Position = new Point3d(p.X, p.Y, invStartZ);
            }
            if (v1 != null)
            {
                var p = v1.Position;
                v1.Position = new Point3d(p.X, p.Y, invEndZ);
            }

            // This goes through UpdatePipeDerivedTexts, which finds the record again from the
            // polyline with its own manager.
            UpdatePipeDerivedTexts(db, tr, pl, v0.Position, v1.Position);
            UpdatePipeArrowForPipe(db, tr, mgr, pipeId);
        }




        /// <summary>
        /// Uses the outgoing INV (CikisAkar) of the upstream row and the incoming INV (GirisAkar)
        /// of the downstream row. If either is missing, nothing changes. The pipe is looked up with
        /// fromRow then toRow vertex indices, which must match the stored direction.
        /// </summary>
        public static void OverwritePipeInfosetFromSession(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            ObjectId hatId,
            _valmeTia.EditSession.BacaEditRow fromRow,
            _valmeTia.EditSession.BacaEditRow toRow)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            string hatHandle = DbHandleUtils.ToHandleString(hatId);
            string fromHandle = DbHandleUtils.ToHandleString(fromRow.BacaId);
            string toHandle = DbHandleUtils.ToHandleString(toRow.BacaId);

            if (!fromRow.CikisAkar.HasValue || !toRow.GirisAkar.HasValue)
                return;

            double fromInv = fromRow.CikisAkar.Value;
            double toInv = toRow.GirisAkar.Value;

            // 0) Profil modülü için TABLO'dan pipeId + inv MText id'lerini, ESKİ inv değerlerini oku
            if (!PipeUtils.TryGetPipeAndInvertDataByTopology(
                    db, tr, mgr, hatId, fromRow.VertexIndex, toRow.VertexIndex,
                    out var pipeId,
                    out var invStartId,
                    out var invEndId,
                    out var oldInvFrom,
                    out var oldInvTo))
            {
                return;
            }

            // Kullanıcı Session'da CikisAkar / GirisAkar'ı değiştirdiyse
            // inv MText'lerini (ve bağlı boru vertex'lerini) yeni değerlere güncelle:
            if (Math.Abs(oldInvFrom - fromInv) > 1e-6)
            {
                UpdatePipeFromInvMtext(db, tr, mgr, invStartId, fromInv);
            }
            if (Math.Abs(oldInvTo - toInv) > 1e-6)
            {
                UpdatePipeFromInvMtext(db, tr, mgr, invEndId, toInv);
            }

            // Refreshes the arrow even when neither end changed.
            UpdatePipeArrowForPipe(db, tr, mgr, pipeId);

        }

        /// <summary>
        /// Rewrites a baca's kapak/taban text from its session row. Taban = base INV − taban payı.
        /// For example, GirisAkar 51.80 and CikisAkar 51.75 give base 51.75, and a payı of 0.10
        /// gives 51.65. The session row's TabanKotu is set before the kapak text is looked up, so
        /// it changes even when a later check returns early.
        /// </summary>
        public static void OverwriteBacaKapakFromSession(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            _valmeTia.EditSession.InfraEditSession session,
            ObjectId bacaId)
        {
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            string bacaHandle = DbHandleUtils.ToHandleString(bacaId);
            if (mgr == null)
            {
                return;
            }
            if (session == null || session.Bacalar == null)
            {
                return;
            }

            if (bacaId.IsNull)
            {
                return;
            }

            // ---- 2) Baca registry kaydı ----
            var bacaRec = BacaTable.GetRecordByBacaId(db, tr, mgr, bacaId);
            if (bacaRec == null)
            {
                return;
            }

            // ---- 3) Session'dan bu bacaya ait editable row'u bul ----
            var row = session.Bacalar.FirstOrDefault(b => b.BacaId == bacaId);
            if (row == null)
            {
                return;
            }
            if (!row.KapakKotu.HasValue)
            {
                return;
            }

            // ---- 4) Taban hesabı: önce AKAR (çıkış akar kotu) tercih et; Giris null olabilir ----
            double kapakKot = row.KapakKotu.Value;

            double? baseInv = null;
            string baseSrc = "";

            // 4.1 Session
            if (row.GirisAkar.HasValue || row.CikisAkar.HasValue)
            {
                // With both INVs present the lower one is the base. With only one, that one is
                // used.
                if (row.GirisAkar.HasValue && row.CikisAkar.HasValue)
                    baseInv = Math.Min(row.GirisAkar.Value, row.CikisAkar.Value);
                else
                    baseInv = row.GirisAkar ?? row.CikisAkar; // null olmayan

                baseSrc = $"Session(min(GirisAkar={Fmt(row.GirisAkar)}, CikisAkar={Fmt(row.CikisAkar)}))";
            }
            else
            {
                // 4.2 Fallback: inv map (boru INV MText'lerinden)
                var pipeMapBaca = PipeUtils.GetPipeAkarKotuMapForBaca(bacaId, tr, db, mgr);
                // If the session has no INVs, the lowest INV among the texts listed for this baca
                // is used.
                if (pipeMapBaca != null && pipeMapBaca.Count > 0)
                {
                    baseInv = pipeMapBaca.Values.Min();
                    baseSrc = $"InvMap(min={baseInv:0.###}, count={pipeMapBaca.Count})";
                }
            }

            // 4.3 Taban payı
            if (baseInv.HasValue)
            {
                // A negative fark from the table is clamped to 0, so the taban is never placed
                // above the base INV.
                double tabanPayi = Math.Max(0.0,
                    ProfileBuilder.ReadTabanKotFarkiFromBacaTable(db, tr, mgr, bacaId));
                row.TabanKotu = baseInv.Value - tabanPayi;
                baseSrc += $" - TabanPayi({tabanPayi:0.###})"; // debug amaçlı
            }

            // Fallback HESAPLANAMADIYSA: en azından kapaktan türet (bozmamak için)
            if (!baseInv.HasValue)
            {
                // With no INV from either source, the taban equals the kapak elevation.
                row.TabanKotu = kapakKot;
                baseSrc = "Fallback(kapak)";
            }

            // ---- 6) Baca bloğu İÇİNDEKİ "Z=" metnini güncelle ----
            if (string.IsNullOrWhiteSpace(bacaRec.KapakMtextHandle))
            {
                return;
            }

            ObjectId kapakMtextId = DbHandleUtils.FromHandleString(db, bacaRec.KapakMtextHandle);
            if (kapakMtextId.IsNull)
            {
                return;
            }

            var kapakMt = tr.GetObject(kapakMtextId, OpenMode.ForWrite) as Autodesk.AutoCAD.DatabaseServices.MText;
            if (kapakMt == null)
            {
                return;
            }

            string oldMtext = kapakMt.Contents ?? "";
            // The new text is built from both elevations by NetworkBuilder.FormatKapakTabanText
            // and replaces the old contents entirely.
            string newMtext = NetworkBuilder.FormatKapakTabanText(kapakKot, row.TabanKotu.Value);
            kapakMt.Contents = newMtext;

            // Kayıttaki kapak / taban Z değerlerini güncelle
            bacaRec.KapakKotZ = kapakKot;
            // The new Z values go only into this record object. This method makes no BacaTable
            // update call itself and hands the record to ApplyBacaFromRecord.
            bacaRec.BacaIcTabanZ = row.TabanKotu;

            // 7) Radius yeniden hesaplanacak ihtimaline karşı: record yazımından sonra stili uygula
            //    (bacaRec nesnesi bu bloğun BacaTable'dan okunan satırı; yeni değerler record içinde)
            try
            {
                // Any exception from applying the style is swallowed, so the text and record
                // changes above remain in the transaction.
                InfrastructureStyleApplier.ApplyBacaFromRecord(db, tr, bacaRec);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// A blank name in the session leaves the block's name text as it is. Otherwise the text is
        /// rebuilt with the current style's font and bold setting.
        /// </summary>
        internal static void OverwriteBacaAdiFromSession(
            Database db, Transaction tr, RelationalTableManager mgr,
            _valmeTia.EditSession.InfraEditSession session,
            ObjectId bacaId)
        {
            if (bacaId.IsNull) return;

            var bacaRec = BacaTable.GetRecordByBacaId(db, tr, mgr, bacaId);
            if (bacaRec == null || bacaRec.BacaAdiMtextId.IsNull) return;

            var row = session.Bacalar.FirstOrDefault(b => b.BacaId == bacaId);
            if (row == null) return;

            // BacaAdi empty/null => skip overwrite (leave block text unchanged)
            if (string.IsNullOrWhiteSpace(row.BacaAdi)) return;

            var mt = tr.GetObject(bacaRec.BacaAdiMtextId, OpenMode.ForWrite) as MText;
            if (mt == null) return;

            mt.Contents = NetworkEditor.FormatMText(
                row.BacaAdi,
                InfraStyleManager.Current.BacaAdi.FontName,
                InfraStyleManager.Current.BacaAdi.Bold);

        }

        /// <summary>
        /// If the block's name differs from the session's BacaTuru (ignoring case), the baca is
        /// erased and a new one of that type is created at the same point. Only position and
        /// rotation carry over. Everything else on the new block comes from CreateBacaAtPoint.
        /// </summary>
        internal static void OverwriteBacaTuruFromSession(
            Database db, Transaction tr, RelationalTableManager mgr,
            _valmeTia.EditSession.InfraEditSession session,
            _valmeTia.EditSession.BacaEditRow row)
        {
            if (row == null || row.BacaId.IsNull) return;

            // BacaTuru empty/null => skip overwrite
            if (string.IsNullOrWhiteSpace(row.BacaTuru)) return;

            var bacaRec = BacaTable.GetRecordByBacaId(db, tr, mgr, row.BacaId);
            if (bacaRec == null || bacaRec.BacaBlockId.IsNull) return;

            var blk = tr.GetObject(bacaRec.BacaBlockId, OpenMode.ForRead) as BlockReference;
            if (blk == null) return;

            // Check if block type changed
            if (String.Equals(blk.Name, row.BacaTuru, StringComparison.OrdinalIgnoreCase))
                return;

            // Recreate baca at the same position and rotation
            var pos = blk.Position;
            double rot = blk.Rotation;

            // The block was opened for read, and Erase needs write access, so it is upgraded
            // first.
            blk.UpgradeOpen();
            blk.Erase();

            ObjectId newBacaId = NetworkEditor.CreateBacaAtPoint(
                pos, row.BacaTuru, ObjectId.Null, row.VertexIndex,
                tr, db, mgr);
            if (newBacaId.IsNull) return;

            var newBlk = tr.GetObject(newBacaId, OpenMode.ForWrite) as BlockReference;
            if (newBlk != null) newBlk.Rotation = rot;

            // The session row is pointed at the new block, so later steps that use row.BacaId
            // reach it instead of the erased one.
            row.BacaId = newBacaId;

            // Update HAT mapping
            HatTable.AddBacaToHat(db, tr, mgr, session.HatId, newBacaId, row.VertexIndex);
        }

        /// <summary>
        /// The from row's CikisBoruTipi is a block name mapped to a pipe type. Only the first pipe
        /// on this hat that runs from from.VertexIndex to to.VertexIndex changes. Its type,
        /// diameter label and CombinedData are updated and the row is written back, and then the
        /// method returns.
        /// </summary>
        internal static void OverwritePipeTypeFromSession(
            Database db, Transaction tr, RelationalTableManager mgr,
            ObjectId hatId,
            _valmeTia.EditSession.BacaEditRow from,
            _valmeTia.EditSession.BacaEditRow to)
        {
            if (from == null || to == null) return;
            if (string.IsNullOrWhiteSpace(from.CikisBoruTipi)) return;

            string hatHandle = DbHandleUtils.ToHandleString(hatId);

            var borTable = mgr.GetBorularTable(tr);
            if (borTable == null) return;

            for (int row = 1; row < borTable.Rows.Count; row++)
            {
                BoruRecord rec = BoruTable.GetRecordAtRow(db, tr, mgr, row);
                if (rec == null) continue;

                // Sadece bu HAT üzerindeki borular
                if (!string.Equals(rec.TopoHatHandle, hatHandle, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Bu boru from -> to bacalarını birleştiriyor mu?
                if (rec.TopoStartVertex == from.VertexIndex &&
                    rec.TopoEndVertex == to.VertexIndex)
                {
                    string ptype = PipeTypeManager.GetPipeTypeForBlockName(db, tr, mgr, from.CikisBoruTipi);
                    // If either lookup fails the method returns, and the record changes made in
                    // memory are never written.
                    if (string.IsNullOrWhiteSpace(ptype)) return;

                    rec.PipeType = ptype;

                    // İlgili PipeTypeRecord'tan çapı etikete yaz
                    var dia = PipeTypeBuilder.GetPipeTypeByBlockName(db, tr, mgr, from.CikisBoruTipi);
                    if (dia == null) return;

                    if (!string.IsNullOrWhiteSpace(rec.DiameterMtextHandle))
                    {
                        ObjectId dimId = DbHandleUtils.FromHandleString(db, rec.DiameterMtextHandle);
                        if (!dimId.IsNull)
                        {
                            var dmt = tr.GetObject(dimId, OpenMode.ForWrite) as MText;
                            if (dmt != null)
                            {
                                string shortName = NetworkBuilder.GetPipeTypeShortName(ptype);
                                // For example, diameter 315 with short name "PVC" gives "Ø315
                                // PVC". With no short name it gives "Ø315".
                                string nt = $"Ø{dia.Diameter:0}";
                                if (!string.IsNullOrWhiteSpace(shortName))
                                    nt += $" {shortName}";
                                dmt.Contents = nt;
                            }
                        }
                    }

                    // CombinedData'yı yeni PipeType ile senkronla
                    rec.CombinedData = rec.ToCombinedDataString();
                    // Until this call the new PipeType and CombinedData exist only in the record
                    // object.
                    BoruTable.UpdateBoruRecord(db, tr, mgr, rec);
                    return;
                }
            }
        }

        // Formatlama sadece log amaçlı
        private static string Fmt(double? v) => v.HasValue ? v.Value.ToString("0.###") : "null";

        /// <summary>
        /// Diameter text extraction + formatting used by profile label.
        /// </summary>
        public static class Diameter
        {
            /// <summary>
            /// Produces the same output as FormatDiameterText: "Ø-" for zero or below, and
            /// otherwise a whole number.
            /// </summary>
            public static string Format(double dia)
                => dia <= 0 ? "Ø-" : $"Ø{dia:0}";

            /// <summary>
            /// After stripping formatting, the lazy pattern removes everything up to and including
            /// the first run of digits. So "{\fArial;Ø1200 PVC}" becomes "PVC", and "DN200 PVC-U 2"
            /// becomes "PVC-U 2". Text with no digits comes back unchanged apart from the
            /// stripping.
            /// </summary>
            public static string ExtractSuffix(string mtext)
            {
                if (string.IsNullOrWhiteSpace(mtext)) return "";

                // Strip AutoCAD formatting
                var clean = PipeUtils.StripMtextFormatting(mtext);

                // Remove leading diameter-number prefix (e.g. "DN200 PVC" -> "PVC")
                clean = System.Text.RegularExpressions.Regex.Replace(clean, @"^.*?\d+", "").Trim();
                return clean; // whole word after diameter
            }

            /// <summary>
            /// For example, (200, "PVC") gives "Ø200 PVC", while a blank suffix gives just "Ø200".
            /// </summary>
            public static string FormatWithSuffix(double dia, string suffix)
            {
                var d = Format(dia);
                return string.IsNullOrWhiteSpace(suffix)
                    ? d
                    : $"{d} {suffix}";
            }
        }
    }
}
