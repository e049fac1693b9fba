/*
 * Exports the successful result sets of the active reach to a semicolon-separated file, with one
 * row per cross-section. Rows are grouped by scenario name and ordered by chainage within each
 * scenario. Numbers use the invariant culture, and text fields are quoted only when needed.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using _valmeTia.Moduller._1E1Akarsu.Models;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    internal static class _1E1AkarsuSonucCsvService
    {
        public static void Yaz(string path, _1E1AkarsuCalismaDurumu d)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("CSV yolu boş.");
            if (d == null || d.Proje == null) throw new InvalidOperationException("Akarsu projesi bulunamadı.");
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            var sets = d.Proje.SonucSetleri.Where(x => x.ReachId == reach.Id && x.Basarili).OrderBy(x => x.SenaryoAdi).ToList();
            if (sets.Count == 0) throw new InvalidOperationException("Aktif Reach için hesaplanmış sonuç yok.");
            // The target file is overwritten, and its text is written as UTF-8 with a byte order
            // mark.
            using (var w = new StreamWriter(path, false, new UTF8Encoding(true)))
            {
                w.WriteLine("Reach;Senaryo;Km;Q_m3s;WSE_m;Derinlik_m;Hiz_ms;Froude;EnerjiKotu_m;KritikSuKotu_m;Uyari");
                foreach (var set in sets)
                    foreach (var k in set.KesitSonuclari.OrderBy(k => k.Km))
                    {
                        w.WriteLine(string.Join(";", new[]{
                            Csv(reach.Ad),Csv(set.SenaryoAdi),F(k.Km),F(k.Debi),F(k.SuKotu),F(k.Derinlik),F(k.OrtalamaHiz),F(k.Froude),F(k.EnerjiKotu),F(k.KritikSuKotu),Csv(string.Join(" | ",k.Uyarilar))}));
                    }
            }
        }

        private static string F(double v)
        {
            // NaN and infinite values become empty cells. Other values keep up to six decimals, so
            // 12.3456789 is written as 12.345679.
            return double.IsNaN(v) || double.IsInfinity(v) ? string.Empty : v.ToString("0.######", CultureInfo.InvariantCulture);
        }
        private static string Csv(string s)
        {
            s = s ?? string.Empty;
            // A field that contains the separator, a quote or a line break is wrapped in quotes
            // with its inner quotes doubled, so a"b becomes "a""b".
            return s.Contains(";") || s.Contains("\"") || s.Contains("\n") || s.Contains("\r") ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
    }
}
