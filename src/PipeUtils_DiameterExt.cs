/*
 * Reads and writes pipe diameters for pipes tracked in the BORULAR table from
 * RelationalTableManager. In each row, column 0 holds a pipe handle and column 1 a meta string
 * that DbHandleUtils.Split turns into an Akar handle, a Baca handle and the handle of the MText
 * that shows the diameter. Writers find rows by pipe handle or by an end handle and rewrite only
 * that MText; readers parse the diameter back from it, and the pipe types table can supply a
 * diameter from its third column instead. Every table scan starts at row 1, and all work runs
 * inside the caller's Transaction, so MText opened for write is committed or discarded with it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    /// <summary>
    /// Holds only static helpers and no state, so each call reads the tables again through mgr.
    /// </summary>
    public static class PipeUtils_DiameterExt
    {
        /// <summary>
        /// Borular tablosunda “Boru” satırını bulup MText’ini günceller.
        /// Sadece MText içeriğini değiştirir; satır meta verisi (Akar/Baca) aynı kalır.
        /// </summary>
        public static void UpdatePipeDiameter(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            string pipeHandle,
            double newDiameter)
        {
            // A blank handle, or a diameter of zero or less, leaves the drawing untouched, so this
            // cannot be used to clear a label.
            if (string.IsNullOrWhiteSpace(pipeHandle) || newDiameter <= 0)
                return;

            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument.Editor;

            Table borular = mgr.GetBorularTable(tr);
            if (borular == null) return;

            // -1 means no row was found. The scan stops at the first row whose column 0 equals
            // pipeHandle, ignoring case, so if handles are duplicated only the first of those rows
            // is used.
            int hitRow = -1;

            // Boru handle’ı göre satır bul
            for (int r = 1; r < borular.Rows.Count; r++)
            {
                string handle = borular.Cells[r, 0].TextString;
                if (pipeHandle.Equals(handle, StringComparison.OrdinalIgnoreCase))
                {
                    hitRow = r; break;
                }
            }

            if (hitRow < 0)
            {
                return;
            }

            // Without a meta string of at least three parts there is no MText handle to follow, so
            // the method returns without doing anything.
            string meta = borular.Cells[hitRow, 1].TextString;
            if (string.IsNullOrWhiteSpace(meta))
            {
                return;
            }

            string[] parts = DbHandleUtils.Split(meta); // [0]=Akar, [1]=Baca, [2]=Boru
            if (parts.Length < 3)
            {
                return;
            }

            string akarHandle = parts[0];
            string bacaHandle = parts[1];
            string boruMText = parts[2];

            // borular satırındaki “Boru” MText handle’ı
            var boruMTextId = DbHandleUtils.FromHandleString(db, boruMText);
            // An unresolved handle gives a null ObjectId, and an object that is not an MText is
            // skipped. Only Contents is replaced: the suffix that ExtractSuffix takes from the old
            // text is passed to FormatWithSuffix together with the new diameter.
            if (!boruMTextId.IsNull)
            {
                if (tr.GetObject(boruMTextId, OpenMode.ForWrite) is MText boruMt)
                {
                    string suffix = PipeUtils.Diameter.ExtractSuffix(boruMt.Contents);
                    boruMt.Contents = PipeUtils.Diameter.FormatWithSuffix(newDiameter, suffix);
                }
            }

            // --- AŞAĞISI: satırı YENİDEN YAZMA, sadece MText'i güncelle ---

            // meta satırı olduğu gibi kalıyor:
            // parts[0] = AKAR handle
            // parts[1] = BACA handle
            // parts[2] = Boru MText handle

            string newMeta = DbHandleUtils.Join(new[] { akarHandle, bacaHandle, boruMText });

            // BURADA Cells[hitRow,1].TextString = newMeta YOK.
            // yani tabloyu string olarak geri basmıyoruz.
        }

        /// <summary>
        /// Applies many diameters in one pass over BORULAR. The map is keyed by end handles, not
        /// pipe handles, and every row whose Akar or Baca handle is a key has its diameter MText
        /// rewritten. Because || short-circuits, an Akar match wins when both ends are keys. A Baca
        /// key shared by several rows updates all of them, since the loop keeps going after a
        /// match.
        /// </summary>
        public static void ApplyDiameterMapUsingInvHandle(
        Database db,
        Transaction tr,
        RelationalTableManager mgr,
        Dictionary<string, double> pipeDiameterMap)
        {
            // A null or empty map returns before the table is fetched.
            if (pipeDiameterMap == null || pipeDiameterMap.Count == 0)
                return;

            Table borular = mgr.GetBorularTable(tr);
            if (borular == null)
                return;

            int rowCount = borular.Rows.Count;

            // 0. satır başlık olabilir → 1’den başla
            for (int r = 1; r < rowCount; r++)
            {
                string meta = borular.Cells[r, 1].TextString;
                if (string.IsNullOrWhiteSpace(meta))
                    continue;

                string[] parts = DbHandleUtils.Split(meta); // [0]=AkarHandle, [1]=BacaHandle, [2]=BoruMTextHandle
                if (parts.Length < 3)
                    continue;

                string akarHandle = parts[0];
                string bacaHandle = parts[1];
                string boruMTextHandle = parts[2];

                // bu akar handlelardan biri pipeDiameterMap'te var mı?
                double dia;
                bool found =
                    pipeDiameterMap.TryGetValue(akarHandle, out dia) ||
                    pipeDiameterMap.TryGetValue(bacaHandle, out dia);

                if (!found)
                    continue;

                // Boru MText handle → ObjectId
                ObjectId txId = DbHandleUtils.FromHandleString(db, boruMTextHandle);
                // A row whose MText handle does not resolve, or resolves to something other than
                // an MText, is skipped, and the loop moves on to the next row.
                if (txId.IsNull)
                    continue;

                // MText'i aç, Ø çapını mevcut sonekle yaz
                if (tr.GetObject(txId, OpenMode.ForWrite) is MText mt)
                {
                    string oldSuffix = PipeUtils.Diameter.ExtractSuffix(mt.Contents);

                    mt.Contents = PipeUtils.Diameter.FormatWithSuffix(dia, oldSuffix);
                }
            }
        }

        /// <summary>
        /// Example: diameter 159.6 with showPipeType false gives "Ø160", because the "0" format
        /// rounds to a whole number. With showPipeType true and a non-blank short name from
        /// NetworkBuilder, that name follows after one space. A blank type or a blank short name
        /// falls back to the bare diameter part.
        /// </summary>
        public static string BuildDiameterText(double diameter, string pipeType, bool showPipeType)
        {
            string diaPart = $"Ø{diameter:0}";

            if (!showPipeType)
                return diaPart;

            if (string.IsNullOrWhiteSpace(pipeType))
                return diaPart;

            string shortName = NetworkBuilder.GetPipeTypeShortName(pipeType);
            if (string.IsNullOrWhiteSpace(shortName))
                return diaPart;

            return diaPart + " " + shortName;
        }

        /// <summary>
        /// Takes the first BORULAR row whose Akar or Baca handle equals akarHandle, ignoring case,
        /// so a Baca handle also matches. That first row decides the result: if its MText handle
        /// does not resolve, the object is not an MText, or PipeUtils.TryParseDiameterText fails on
        /// its contents, the method returns false and no later row is tried.
        /// </summary>
        public static bool TryGetDiameterForAkarHandle(
    RelationalTableManager mgr,
    Database db,
    Transaction tr,
    string akarHandle,
    out double dia)
        {
            // dia stays 0.0 when there is no table or no matching row. On a parse failure it holds
            // whatever TryParseDiameterText wrote.
            dia = 0.0;

            // BORULAR tablo
            Table borular = mgr.GetBorularTable(tr);
            if (borular == null)
                return false;

            // BORULAR sütunları:
            // 0 = Boru Handle
            // 1 = META (AkarHandle + BacaHandle + BoruMTextHandle)

            for (int r = 1; r < borular.Rows.Count; r++)
            {
                string meta = borular.Cells[r, 1].TextString;
                if (string.IsNullOrWhiteSpace(meta))
                    continue;

                string[] parts = DbHandleUtils.Split(meta);
                if (parts.Length < 3)
                    continue;

                string handleAkar = parts[0];
                string handleBaca = parts[1];
                string boruMTextHandle = parts[2];

                // İstediğimiz akara bakıyor muyuz?
                if (!string.Equals(handleAkar, akarHandle, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(handleBaca, akarHandle, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // 1) META'daki Boru MText'i aç ve çapı parse et
                ObjectId txId = DbHandleUtils.FromHandleString(db, boruMTextHandle);
                if (txId.IsNull)
                    return false;

                MText mt = tr.GetObject(txId, OpenMode.ForRead) as MText;
                if (mt == null)
                    return false;

                if (PipeUtils.TryParseDiameterText(mt.Contents, out dia))
                    return true;

                return false;
            }

            return false;
        }

        // Akar handle’dan çapı, MText içeriğini yalnızca sayı olarak okuyarak çeken fonksiyon (strict)
        public static bool TryGetDiameterByAkarHandleStrict(
    RelationalTableManager mgr,
    Database db,
    Transaction tr,
    string akarHandle,
    out double dia)
        {
            // Uses the same row lookup and first-match rule as TryGetDiameterForAkarHandle, but
            // parses the text here. PipeUtils.StripMtextFormatting runs first, then the characters
            // Ø, ⌀ and = are removed, and what is left must be a plain number in the invariant
            // culture.
            dia = 0.0;

            Table borular = mgr.GetBorularTable(tr);
            if (borular == null)
                return false;

            // BORULAR meta formatı (IDs):
            // [0] = Akar handle
            // [1] = Baca handle
            // [2] = Boru (MText handle)

            for (int row = 1; row < borular.Rows.Count; row++)
            {
                string meta = borular.Cells[row, 1].TextString;
                if (string.IsNullOrWhiteSpace(meta))
                    continue;

                // Meta satırını parçalara böl
                string[] parts = DbHandleUtils.Split(meta);
                if (parts.Length < 3)
                    continue;

                string akarCell = parts[0];
                string bacaCell = parts[1];
                string boruCell = parts[2];

                // Bizim aradığımız akar değil mi?
                if (!string.Equals(akarCell, akarHandle, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(bacaCell, akarHandle, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Burada "Boru MText" ObjectId
                ObjectId txId = DbHandleUtils.FromHandleString(db, boruCell);
                if (txId.IsNull)
                    return false;

                MText mt = tr.GetObject(txId, OpenMode.ForRead) as MText;
                if (mt == null)
                    return false;

                // Null contents become an empty string, which fails the parse below.
                string cont = mt.Contents ?? "";

                // "=Ø250" gibi çözümleme:
                string clean = PipeUtils.StripMtextFormatting(cont);
                // Ø ve ⌀ karakterlerini ve '=' işaretini temizle
                clean = clean.Replace("Ø", "")
                             .Replace("⌀", "")
                             .Replace("=", "")
                             .Trim();

                // Example: if the stripped text is "=Ø250" it becomes "250" and yields 250. If it
                // is "Ø250 PE", the text "250 PE" is left, which is not a number, so false is
                // returned and double.TryParse resets dia to 0.
                if (double.TryParse(
                        clean,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out dia))
                {
                    return true;
                }

                // parse edemediysek false dön, dia=0.0 kalacak
                return false;
            }

            // bu akar için hiç satır bulamadık
            return false;
        }

        /// <summary>
        /// Finds the pipe's row through BoruTable using its ObjectId, then reads the MText named by
        /// the record's DiameterMtextHandle. Every failed step returns 0.0, so callers cannot tell
        /// a missing row from an unreadable label. TryParseDiameterText decides what counts as a
        /// diameter.
        /// </summary>
        public static double GetPipeDiameter(
              Database db,
              Transaction tr,
              RelationalTableManager mgr,
              ObjectId pipeId)
        {
            // boruya ait tablo satırı var mı?
            int row = BoruTable.FindRowByBoruHandle(db, tr, mgr, pipeId);
            if (row < 0)
                return 0.0;

            BoruRecord rec = BoruTable.GetRecordAtRow(db, tr, mgr, row);
            if (rec == null)
                return 0.0;

            // BORULAR tablosunda çap için saklanan text handle var mı?
            if (string.IsNullOrWhiteSpace(rec.DiameterMtextHandle))
                return 0.0;

            ObjectId txId = DbHandleUtils.FromHandleString(db, rec.DiameterMtextHandle);
            if (txId.IsNull)
                return 0.0;

            MText mt = tr.GetObject(txId, OpenMode.ForRead) as MText;
            if (mt == null)
                return 0.0;

            if (PipeUtils.TryParseDiameterText(mt.Contents, out var dia))
                return dia;

            return 0.0;
        }

        /// <summary>
        /// Determines the pipe diameter that should be persisted in the Boru DB table.
        ///
        /// Priority order:
        /// 1) Existing Boru DIAMETER_MTEXT_HANDLE MText
        /// 2) PIPE TYPE table (PIPE_NAME, DIAMETER)
        /// 3) Explicit fallback value
        /// </summary>
        public static double ResolvePipeDiameterMm(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            BoruRecord rec,
            double fallbackMm = 0)
        {
            // A null record skips both lookups. The order works like this: a label that reads as a
            // positive diameter wins; a label that parses to 0 or fails falls through to the pipe
            // types table; if that table has no row with the type's name, fallbackMm is returned.
            if (rec == null)
                return fallbackMm;

            // 1) Try existing Boru DIAMETER MText first
            if (!string.IsNullOrWhiteSpace(rec.DiameterMtextHandle))
            {
                var txId = DbHandleUtils.FromHandleString(db, rec.DiameterMtextHandle);
                if (!txId.IsNull)
                {
                    var mt = tr.GetObject(txId, OpenMode.ForRead) as MText;
                    if (mt != null &&
                        PipeUtils.TryParseDiameterText(mt.Contents, out double dia) &&
                        dia > 0)
                    {
                        return dia;
                    }
                }
            }

            // 2) Resolve from PIPE DIAMETER metadata
            if (!string.IsNullOrWhiteSpace(rec.PipeType))
            {
                // Only the first part from DbHandleUtils.Split is used as the name, and only when
                // it is not blank; otherwise the whole PipeType string is compared.
                string pipeName = rec.PipeType;

                // PIPE TYPE stored as "PE | HDPE" in some flows
                var parts = DbHandleUtils.Split(rec.PipeType);
                if (parts.Length >= 1 && !string.IsNullOrWhiteSpace(parts[0]))
                    pipeName = parts[0];

                Table pipeTypes = mgr.GetPipeTypesTable(tr);
                if (pipeTypes != null)
                {
                    for (int rPipe = 1; rPipe < pipeTypes.Rows.Count; rPipe++)
                    {
                        string tableName = pipeTypes.Cells[rPipe, 0].TextString;

                        if (!string.Equals(
                            tableName,
                            pipeName,
                            StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Column 2 is read only from the first row whose column 0 matches the
                        // name. If neither parser gives a positive value, the break ends the scan
                        // and the fallback is used, so a later row with the same name is never
                        // checked.
                        string raw = pipeTypes.Cells[rPipe, 2].TextString;

                        // Standard neutral numeric format
                        if (double.TryParse(
                            raw,
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out double diaValue) && diaValue > 0)
                        {
                            return diaValue;
                        }

                        // Backward compatibility for existing table cells
                        // such as "160 mm", "160 DN", "160 Opti", "160m"
                        if (PipeUtils.TryParseDiameterText(raw, out diaValue) && diaValue > 0)
                            return diaValue;

                        break;
                    }
                }
            }

            // 3) Fallback
            return fallbackMm;
        }

        /// <summary>
        /// Unlike ResolvePipeDiameterMm, this splits on '|' itself and matches a row when column 0
        /// equals the part before the bar or column 1 equals the part after it. Without a bar, the
        /// whole string is matched only against column 1. Example: "A|B" matches a row whose name
        /// is "A" or whose brand is "B", ignoring case.
        /// </summary>
        public static bool TryGetDiameterFromPipeType(
        RelationalTableManager mgr,
        Transaction tr,
        string pipeType,
        out double diameterMm)
        {
            diameterMm = 0;

            if (string.IsNullOrWhiteSpace(pipeType))
                return false;

            Table pipeTable = mgr.GetPipeTypesTable(tr);
            if (pipeTable == null)
                return false;

            // pipeType bazen "PE | HDPE"; PipeTypeManager yazar: "SiraNo|BlockName"
            string pipeName = null;
            string pipeBrand = null;

            string[] parts = pipeType.Split('|');
            if (parts.Length >= 2)
            {
                pipeName = parts[0];
                pipeBrand = parts[1];
            }
            else
            {
                pipeBrand = pipeType;
            }

            // PIPE DIAMETER kolonları:
            // 0: PIPE_NAME
            // 1: PIPE_BRAND
            // 2: DIAMETER
            for (int r = 1; r < pipeTable.Rows.Count; r++)
            {
                string name = pipeTable.Cells[r, 0].TextString; // PIPE_NAME
                string brand = pipeTable.Cells[r, 1].TextString; // PIPE_BRAND
                string diaCell = pipeTable.Cells[r, 2].TextString; // DIAMETER

                bool pipeMatch =
                    (!string.IsNullOrWhiteSpace(pipeName) &&
                     string.Equals(name, pipeName, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(pipeBrand) &&
                     string.Equals(brand, pipeBrand, StringComparison.OrdinalIgnoreCase));

                // The first matching row decides the result. A positive invariant-culture number
                // is taken first, then TryParseDiameterText is tried, and if both fail the method
                // returns false without looking at later rows.
                if (!pipeMatch)
                    continue;

                // Preferred format: neutral number only, e.g. "160"
                if (double.TryParse(
                    diaCell,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double d) && d > 0)
                {
                    diameterMm = d;
                    return true;
                }

                // Backward compatibility: accept older values such as
                // "160 mm", "160 DN", "160 Opti" if such cells already exist
                double parsed;
                if (PipeUtils.TryParseDiameterText(diaCell, out parsed) && parsed > 0)
                {
                    diameterMm = parsed;
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Belirtilen BACA (shaft) nesnesine bağlanan TÜM boruları döndürür.
        /// Başlangıç ya da bitiş olarak bu BACA handle'ını içeren BORULAR satırlarını tarar.
        /// </summary>
        public static List<ObjectId> FindAllPipesConnectedToBaca(
            Database db,
            Transaction tr,
            RelationalTableManager mgr,
            string bacaHandle)
        {
            // An empty list is returned when the table is missing. Each row is read through
            // BoruTable.GetRecordAtRow, and its Start and End handles are compared with ==, which
            // is case-sensitive, unlike the scans above. The result holds the ObjectIds of each
            // matching row's PolyHandle, leaving out handles that do not resolve.
            var result = new List<ObjectId>();
            Table borular = mgr.GetBorularTable(tr);
            if (borular == null) return result;

            // 0. satır başlık varsayıyoruz → 1'den başla
            for (int row = 1; row < borular.Rows.Count; row++)
            {
                BoruRecord rec = BoruTable.GetRecordAtRow(db, tr, mgr, row);
                if (rec == null) continue;

                // Bu boru bu BACA'ya bağlı mı?
                if (rec.StartHandle == bacaHandle || rec.EndHandle == bacaHandle)
                {
                    var pipeId = DbHandleUtils.FromHandleString(db, rec.PolyHandle);
                    if (!pipeId.IsNull)
                        result.Add(pipeId);
                }
            }

            return result;
        }
    }
}
