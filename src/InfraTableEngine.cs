/*
 * Turns the rows of a table grid into ordered row models, checks them before saving, and keeps
 * AkarGiris, AkarCikis and Sut consistent within a row. ReadRows reads cells by column name, and
 * ValidateForSave then checks the sorted list for a single HatAdi with complete pipe values.
 * SaveFromTable takes the active document's lock, opens a transaction on the given database and
 * creates the layers through InfraLayers.EnsureAll. ApplyChuteRule works on one row at a time and
 * uses LastPriority to choose which value it recomputes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using static _valmeTia.InfraStyleManager;

// AutoCAD Runtime.Exception ile System.Exception çakışmasını keser
using SysException = System.Exception;

namespace _valmeTia
{
    /// <summary>
    /// Nullable values stay null when their cell is blank or unparseable, while X, Y and KapakKotu
    /// fall back to 0.
    /// </summary>
    internal sealed class BacaRowModel
    {
        public string HatAdi { get; set; } = "";
        public int SiraNo { get; set; }
        public string BacaAdi { get; set; } = "";
        public double X { get; set; }
        public double Y { get; set; }
        public double KapakKotu { get; set; }
        public double? AkarGiris { get; set; }
        public double? AkarCikis { get; set; }
        public double? Sut { get; set; }
        public double? GirisCap { get; set; }
        public double? CikisCap { get; set; }
        public double? GirisEğim { get; set; }
        public double? CikisEğim { get; set; }
        public double? ZeminKotu { get; set; }
        public string CikisBoruTipi { get; set; } = "";
        public string BacaTuru { get; set; } = "";
        /// <summary>
        /// This picks which of AkarCikis or Sut ApplyChuteRule derives; ReadRows does not set it,
        /// so rows read from the grid start at InvertIn.
        /// </summary>
        public ChutePriority LastPriority { get; set; } = ChutePriority.InvertIn;
    }

    internal static class InfraTableEngine
    {
        public static List<BacaRowModel> ReadRows(DataGridView dgv)
        {
            var list = new List<BacaRowModel>();

            foreach (DataGridViewRow r in dgv.Rows)
            {
                // The grid's new-entry row and any row with a blank HatAdi are skipped, so they
                // never reach validation.
                if (r.IsNewRow) continue;

                string hat = GetStr(r, "HatAdi");
                if (string.IsNullOrWhiteSpace(hat)) continue;

                list.Add(new BacaRowModel
                {
                    HatAdi = hat.Trim(),
                    SiraNo = GetInt(r, "SiraNo"),
                    BacaAdi = GetStr(r, "BacaAdi"),
                    X = GetDbl(r, "X"),
                    Y = GetDbl(r, "Y"),
                    KapakKotu = GetDbl(r, "KapakKotu"),
                    AkarGiris = GetNullableDbl(r, "AkarGiris"),
                    AkarCikis = GetNullableDbl(r, "AkarCikis"),
                    Sut = GetNullableDbl(r, "Sut"),
                    GirisCap = GetNullableDbl(r, "GirisCap"),
                    CikisCap = GetNullableDbl(r, "CikisCap"),
                    GirisEğim = GetNullableDbl(r, "GirisEğim"),
                    CikisEğim = GetNullableDbl(r, "CikisEğim"),
                    ZeminKotu = GetNullableDbl(r, "ZeminKotu"),
                    CikisBoruTipi = GetStr(r, "CikisBoruTipi"),
                    BacaTuru = GetStr(r, "BacaTuru")
                });
            }

            // OrderBy is stable, so rows with equal SiraNo keep their grid order, and an
            // unparseable SiraNo becomes 0 and sorts before positive numbers.
            return list.OrderBy(x => x.SiraNo).ToList();
        }

        public static bool ValidateForSave(IReadOnlyList<BacaRowModel> rows, out string reason)
        {
            reason = "";
            // Rows are expected sorted by SiraNo, as ReadRows returns them, because first and last
            // position decide which pipe fields are required.
            if (rows == null || rows.Count < 2) { reason = "En az 2 baca olmalı."; return false; }

            string hat = rows[0].HatAdi;
            // The comparison ignores case, so Hat1 and HAT1 count as one line.
            if (rows.Any(x => !string.Equals(x.HatAdi, hat, StringComparison.OrdinalIgnoreCase)))
            {
                reason = "Tabloda birden fazla hat adı var (şimdilik tek hat destekleniyor).";
                return false;
            }

            if (rows.Any(x => string.IsNullOrWhiteSpace(x.BacaAdi)))
            {
                reason = "Baca adı boş olamaz.";
                return false;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // A blank or unparseable KapakKotu reads as 0 and is rejected here.
                if (r.KapakKotu <= 0) { reason = $"Kapak kotu geçersiz (Sıra {r.SiraNo})."; return false; }

                bool isFirst = (i == 0);
                bool isLast = (i == rows.Count - 1);

                // The first row has no incoming pipe and the last has no outgoing one, so with
                // three rows only the middle row needs all four values.
                if (!isFirst)
                {
                    if (!r.AkarGiris.HasValue) { reason = $"Giriş akar kotu eksik (Sıra {r.SiraNo})."; return false; }
                    if (!r.GirisCap.HasValue) { reason = $"Giriş boru çapı eksik (Sıra {r.SiraNo})."; return false; }
                }
                if (!isLast)
                {
                    if (!r.AkarCikis.HasValue) { reason = $"Çıkış akar kotu eksik (Sıra {r.SiraNo})."; return false; }
                    if (!r.CikisCap.HasValue) { reason = $"Çıkış boru çapı eksik (Sıra {r.SiraNo})."; return false; }
                }
            }

            return true;
        }

        public static void ApplyChuteRule(BacaRowModel row)
        {
            // Without AkarGiris nothing is derived and the row is left as it is.
            if (!row.AkarGiris.HasValue) return;

            double akarGiris = row.AkarGiris.Value;

            if (row.LastPriority == ChutePriority.Chute)
            {
                // For example, AkarGiris 100.50 with Sut 0.05 gives AkarCikis of about 100.45.
                if (row.Sut.HasValue) row.AkarCikis = akarGiris - row.Sut.Value;
            }
            else if (row.LastPriority == ChutePriority.InvertOut)
            {
                // Here Sut is derived instead, so 100.50 and 100.45 give a Sut of about 0.05.
                if (row.AkarCikis.HasValue) row.Sut = akarGiris - row.AkarCikis.Value;
            }
            else
            {
                // Any other priority prefers an existing AkarCikis, then an existing Sut, and with
                // neither it sets Sut to 0 and leaves AkarCikis null.
                if (row.AkarCikis.HasValue) row.Sut = akarGiris - row.AkarCikis.Value;
                else if (row.Sut.HasValue) row.AkarCikis = akarGiris - row.Sut.Value;
                else row.Sut = 0.0;
            }
        }

        public static bool SaveFromTable(
            Database db,
            RelationalTableManager mgr,
            ObjectId topoHatPolylineId,
            string bacaBlockName,
            bool useAngleBisector,
            IReadOnlyList<BacaRowModel> rows,
            out string message)
        {
            message = "";

            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // The lock and transaction below are taken only when an active document exists.
            if (doc == null) { message = "Aktif doküman yok."; return false; }

            using (doc.LockDocument())
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // An exception skips Commit, so the transaction is disposed uncommitted
                        // and none of its changes are kept, and the exception text is returned in
                        // message.
                        InfraLayers.EnsureAll(db, tr);

                        tr.Commit();
                        message = "Kaydet başarılı.";
                        return true;
                    }
                    catch (SysException ex)
                    {
                        message = ex.Message;
                        return false;
                    }
                }
            }
        }

        // ---------- helpers ----------
        private static string GetStr(DataGridViewRow r, string col)
            => Convert.ToString(r.Cells[col].Value ?? "")?.Trim() ?? "";

        private static int GetInt(DataGridViewRow r, string col)
        {
            string s = GetStr(r, col);
            // This parses in the current culture, and anything unparseable, blank included, yields
            // 0.
            return int.TryParse(s, out int v) ? v : 0;
        }

        private static double GetDbl(DataGridViewRow r, string col)
        {
            string s = GetStr(r, col);
            if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v)) return v;
            // A comma decimal such as 12,5 fails the first parse and succeeds here as 12.5, while
            // other unparseable text gives 0.0.
            if (double.TryParse(s.Replace(",", "."), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
            return 0.0;
        }

        private static double? GetNullableDbl(DataGridViewRow r, string col)
        {
            string s = GetStr(r, col);
            // Blank text means absent, and so does text neither parse accepts, whereas GetDbl
            // returns 0.0 in those cases.
            if (string.IsNullOrWhiteSpace(s)) return null;

            if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v)) return v;
            if (double.TryParse(s.Replace(",", "."), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
            return null;
        }
    }
}
