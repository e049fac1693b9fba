/*
 * Turns a two-dimensional network adjustment result into a fixed-width plain-text report and can
 * write that report to a file. MetinOlustur appends every section to one StringBuilder in a fixed
 * order: header, statistics, optional pre-corrections, global model test, optional triangle
 * closures, coordinates, error ellipses, observation residuals, check messages, an optional
 * free-network pre-check and closing notes. A failed result stops after the header, error and
 * messages. DosyayaYaz only wraps MetinOlustur and saves its text. The helpers Safe and
 * FormatNullable turn null values into empty strings so that every padding call gets a string.
 */
using System;
using System.Globalization;
using System.Text;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    /// <summary>
    /// Has no fields, so one instance can be reused for any number of reports.
    /// </summary>
    public sealed class AgDengelemeRaporu
    {
        /// <summary>
        /// Returns the whole report as one string. Each line ends with Environment.NewLine because
        /// every line is added with AppendLine.
        /// </summary>
        public string MetinOlustur(AgDengelemeProjesi proje, AgDengelemeSonucu sonuc)
        {
            // Both arguments are checked before any text is built, so a null argument never yields
            // a partial report.
            if (proje == null) throw new ArgumentNullException("proje");
            if (sonuc == null) throw new ArgumentNullException("sonuc");

            StringBuilder text = new StringBuilder();
            // The invariant culture keeps the decimal separator a dot whatever the machine locale,
            // so number columns read the same everywhere. The timestamp on the next lines does not
            // pass this culture.
            CultureInfo culture = CultureInfo.InvariantCulture;
            text.AppendLine("zennorel.NET - İKİ BOYUTLU AĞ DENGELEME RAPORU");
            text.AppendLine(new string('=', 92));
            text.AppendLine("Proje                  : " + proje.Ad);
            // This records when the report was generated, not when the adjustment ran. Two calls
            // for the same result therefore give different text.
            text.AppendLine("Rapor zamanı           : " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            text.AppendLine("İstenen çözüm          : " + proje.Mod.ToString());
            text.AppendLine("Hesap senaryosu        : " + sonuc.HesapSenaryosu.ToString());
            text.AppendLine("Uygulanan çözüm        : " + sonuc.UygulananMod.ToString());
            text.AppendLine("Başarılı               : " + (sonuc.Basarili ? "Evet" : "Hayır"));

            // On failure only the error text and the check messages follow the header. No
            // statistics, tables or closing notes are written.
            if (!sonuc.Basarili)
            {
                text.AppendLine("Hata                   : " + sonuc.HataMesaji);
                MesajlariYaz(text, sonuc);
                return text.ToString();
            }

            text.AppendLine("Aktif ölçü             : " + sonuc.AktifOlcuSayisi.ToString());
            text.AppendLine("Bilinmeyen             : " + sonuc.BilinmeyenSayisi.ToString());
            text.AppendLine("Datum defekti          : " + sonuc.DatumDefekti.ToString());
            text.AppendLine("Serbestlik derecesi    : " + sonuc.SerbestlikDerecesi.ToString());
            text.AppendLine("İterasyon              : " + sonuc.IterasyonSayisi.ToString());
            text.AppendLine("Varyans faktörü        : " + sonuc.VaryansFaktoru.ToString("0.000000", culture));
            text.AppendLine("Birim ağr. std. sapma  : " + sonuc.BirimAgirlikliStandartSapma.ToString("0.000000", culture));
            text.AppendLine("Son iterasyon max dXY  : " + sonuc.MaksimumKoordinatDuzeltmesi.ToString("0.000000", culture) + " m");
            text.AppendLine();

            // The pre-correction section appears only when the list is non-null and has at least
            // one entry.
            if (sonuc.OnDuzeltmeler != null && sonuc.OnDuzeltmeler.Count > 0)
            {
                text.AppendLine("ALTERNATİF HESAP SENARYOSU - ÖN DÜZELTMELER");
                text.AppendLine(new string('-', 170));
                text.AppendLine("Ham Rasat değerleri değiştirilmemiştir. Aşağıdaki değerler yalnız hesap proje kopyasında kullanılmıştır.");
                text.AppendLine("Açısı düzeltilen üçgen   : " + sonuc.AcisiDuzeltilenUcgenSayisi.ToString());
                text.AppendLine("Kenarı düzeltilen üçgen  : " + sonuc.KenariDuzeltilenUcgenSayisi.ToString());
                text.AppendLine("Çift uyuşmazlık, atlanan : " + sonuc.CiftUyusmazlikNedeniyleAtlananUcgenSayisi.ToString());
                text.AppendLine();
                text.AppendLine(
                    "Tür".PadRight(14) +
                    "Durulan".PadRight(14) +
                    "Hedef/GB-İB".PadRight(26) +
                    "Ham".PadLeft(16) +
                    "Senaryo".PadLeft(16) +
                    "Düzeltme".PadLeft(16) +
                    "|d|/σ".PadLeft(10) +
                    "Birim".PadLeft(10));

                // Each pre-correction takes two lines: the table row, then an indented line with
                // its triangle or justification.
                foreach (AgOnDuzeltmeKaydi item in sonuc.OnDuzeltmeler)
                {
                    // For horizontal angles the target column shows backsight→foresight without
                    // spaces. Every other observation type shows the single sighted point.
                    string target = item.OlcuTuru == AgOlcuTuru.YatayAci ? Safe(item.GeriBakilan) + "→" + Safe(item.IleriBakilan) : Safe(item.Bakilan);
                    // PadRight and PadLeft only add spaces and never cut text. A value wider than
                    // its column, such as a point name longer than 14 characters, shifts the rest
                    // of that row to the right.
                    text.AppendLine(
                        item.OlcuTuru.ToString().PadRight(14) +
                        Safe(item.Durulan).PadRight(14) +
                        target.PadRight(26) +
                        item.HamDeger.ToString("0.000000", culture).PadLeft(16) +
                        item.SenaryoDegeri.ToString("0.000000", culture).PadLeft(16) +
                        item.Duzeltme.ToString("0.000000", culture).PadLeft(16) +
                        item.DuzeltmeSigma.ToString("0.00", culture).PadLeft(10) +
                        Safe(item.Birim).PadLeft(10));
                    text.AppendLine("  Üçgen/Gerekçe: " + Safe(item.Gerekce));
                }
                text.AppendLine();
            }

            text.AppendLine("GLOBAL MODEL TESTİ");
            text.AppendLine(new string('-', 92));
            text.AppendLine("Sonuç                  : " + (sonuc.GlobalTest.Gecti ? "GEÇTİ" : "KALDI"));
            text.AppendLine("Test değeri            : " + sonuc.GlobalTest.TestDegeri.ToString("0.000000", culture));
            text.AppendLine("Alt sınır              : " + sonuc.GlobalTest.AltSinir.ToString("0.000000", culture));
            text.AppendLine("Üst sınır              : " + sonuc.GlobalTest.UstSinir.ToString("0.000000", culture));
            text.AppendLine("Alfa                    : " + sonuc.GlobalTest.Alfa.ToString("0.0000", culture));
            text.AppendLine("Açıklama                : " + sonuc.GlobalTest.Aciklama);
            text.AppendLine();

            // Like the pre-corrections, the closure table is printed only for a non-null,
            // non-empty list.
            if (sonuc.UcgenKapanmalari != null && sonuc.UcgenKapanmalari.Count > 0)
            {
                text.AppendLine("ÜÇGEN KAPANMA KONTROLLERİ");
                text.AppendLine(new string('-', 170));
                text.AppendLine(
                    "Üçgen".PadRight(30) +
                    "A(g)".PadLeft(12) +
                    "B(g)".PadLeft(12) +
                    "C(g)".PadLeft(12) +
                    "Toplam(g)".PadLeft(14) +
                    "fβ(cc)".PadLeft(12) +
                    "Tol.(cc)".PadLeft(12) +
                    "|f|/σ".PadLeft(10) +
                    "fM(mm)".PadLeft(12) +
                    "Tol.M(mm)".PadLeft(12) +
                    "Durum".PadLeft(16));
                foreach (AgUcgenKapanmaSonucu item in sonuc.UcgenKapanmalari)
                {
                    // A missing value becomes an empty string that is still padded to full width,
                    // so the following columns stay aligned.
                    text.AppendLine(
                        Safe(item.Ucgen).PadRight(30) +
                        FormatNullable(item.AciA_Gon, "0.0000").PadLeft(12) +
                        FormatNullable(item.AciB_Gon, "0.0000").PadLeft(12) +
                        FormatNullable(item.AciC_Gon, "0.0000").PadLeft(12) +
                        FormatNullable(item.AciToplami_Gon, "0.0000").PadLeft(14) +
                        FormatNullable(item.AcisalKapanma_Cc, "0.0").PadLeft(12) +
                        FormatNullable(item.AcisalSinir_Cc, "0.0").PadLeft(12) +
                        FormatNullable(item.AcisalStandartDeger, "0.00").PadLeft(10) +
                        FormatNullable(item.MesafeKapanma_Mm, "0.00").PadLeft(12) +
                        FormatNullable(item.MesafeSinir_Mm, "0.00").PadLeft(12) +
                        Safe(item.Durum).PadLeft(16));
                }
                text.AppendLine();
            }


            text.AppendLine("DENGELİ NOKTA KOORDİNATLARI");
            text.AppendLine(new string('-', 132));
            text.AppendLine(
                "Nokta".PadRight(18) +
                "İlk X".PadLeft(16) +
                "İlk Y".PadLeft(16) +
                "Dengeli X".PadLeft(16) +
                "Dengeli Y".PadLeft(16) +
                "dX(mm)".PadLeft(12) +
                "dY(mm)".PadLeft(12) +
                "σX(mm)".PadLeft(12) +
                "σY(mm)".PadLeft(12));

            // The same Noktalar list feeds both the coordinate table and the ellipse table, so
            // both list the points in the same order.
            foreach (AgNoktaSonucu item in sonuc.Noktalar)
            {
                text.AppendLine(
                    Safe(item.Ad).PadRight(18) +
                    item.IlkX.ToString("0.0000", culture).PadLeft(16) +
                    item.IlkY.ToString("0.0000", culture).PadLeft(16) +
                    item.DengeliX.ToString("0.0000", culture).PadLeft(16) +
                    item.DengeliY.ToString("0.0000", culture).PadLeft(16) +
                    (item.DuzeltmeX * 1000.0).ToString("0.00", culture).PadLeft(12) +
                    (item.DuzeltmeY * 1000.0).ToString("0.00", culture).PadLeft(12) +
                    (item.SigmaX * 1000.0).ToString("0.00", culture).PadLeft(12) +
                    (item.SigmaY * 1000.0).ToString("0.00", culture).PadLeft(12));
            }

            text.AppendLine();
            text.AppendLine("HATA ELİPSLERİ - 1σ");
            text.AppendLine(new string('-', 92));
            text.AppendLine(
                "Nokta".PadRight(18) +
                "a(mm)".PadLeft(14) +
                "b(mm)".PadLeft(14) +
                "Yön(g)".PadLeft(14));
            foreach (AgNoktaSonucu item in sonuc.Noktalar)
            {
                // Converts radians to gon, where 2π rad equals 400 gon. For example, π/4 rad
                // becomes 50.0000.
                double yonGrad = item.ElipsYonRadyan * 200.0 / Math.PI;
                text.AppendLine(
                    Safe(item.Ad).PadRight(18) +
                    (item.ElipsBuyukYariEksen * 1000.0).ToString("0.00", culture).PadLeft(14) +
                    (item.ElipsKucukYariEksen * 1000.0).ToString("0.00", culture).PadLeft(14) +
                    yonGrad.ToString("0.0000", culture).PadLeft(14));
            }

            text.AppendLine();
            text.AppendLine("ÖLÇÜ DÜZELTMELERİ VE GÜVENİLİRLİK");
            text.AppendLine(new string('-', 150));
            text.AppendLine(
                "Tür".PadRight(14) +
                "Durulan".PadRight(15) +
                "Bakılan/GB-İB".PadRight(28) +
                "Ölçülen".PadLeft(15) +
                "Dengeli".PadLeft(15) +
                "Artık".PadLeft(15) +
                "Std.Artık".PadLeft(12) +
                "r".PadLeft(10) +
                "Durum".PadLeft(12));

            foreach (AgOlcuSonucu item in sonuc.Olculer)
            {
                // This table writes the arrow with spaces around it, unlike the pre-correction
                // table above.
                string target = item.Tur == AgOlcuTuru.YatayAci
                    ? Safe(item.GeriBakilan) + " → " + Safe(item.IleriBakilan)
                    : Safe(item.Bakilan);
                // Status precedence: an inactive observation is PASİF whatever its flags. An
                // active one is ŞÜPHELİ if it is suspect, otherwise ZAYIF-r if its redundancy is
                // low, otherwise UYGUN.
                string durum = item.Aktif ? (item.Supheli ? "ŞÜPHELİ" : item.DusukRedundanz ? "ZAYIF-r" : "UYGUN") : "PASİF";

                text.AppendLine(
                    item.Tur.ToString().PadRight(14) +
                    Safe(item.Durulan).PadRight(15) +
                    target.PadRight(28) +
                    item.OlculenDeger.ToString("0.000000", culture).PadLeft(15) +
                    item.DengeliDeger.ToString("0.000000", culture).PadLeft(15) +
                    item.ArtikGosterimDegeri.ToString("0.000000", culture).PadLeft(15) +
                    item.StandartlastirilmisArtik.ToString("0.000", culture).PadLeft(12) +
                    item.Redundanz.ToString("0.000", culture).PadLeft(10) +
                    durum.PadLeft(12));
            }

            // On success the messages come after the observation table and before the free-network
            // block.
            MesajlariYaz(text, sonuc);
            // The free-network block appears only when a pre-check result exists and that check
            // succeeded. A failed pre-check is left out entirely.
            if (sonuc.SerbestOnKontrolSonucu != null && sonuc.SerbestOnKontrolSonucu.Basarili)
            {
                text.AppendLine();
                text.AppendLine("AKILLI MOD - SERBEST AĞ ÖN KONTROLÜ");
                text.AppendLine(new string('-', 92));
                text.AppendLine("Serbest çözüm s0       : " + sonuc.SerbestOnKontrolSonucu.BirimAgirlikliStandartSapma.ToString("0.000000", culture));
                text.AppendLine("Serbest çözüm global   : " + (sonuc.SerbestOnKontrolSonucu.GlobalTest.Gecti ? "GEÇTİ" : "KALDI"));
                // Counts only observations that are both active and suspect in the free solution.
                // LINQ is called by its full name because System.Linq is not imported.
                text.AppendLine("Serbest çözüm şüpheli  : " + System.Linq.Enumerable.Count(sonuc.SerbestOnKontrolSonucu.Olculer, x => x.Aktif && x.Supheli).ToString());
            }

            text.AppendLine();
            text.AppendLine("NOT: Şüpheli ölçüler otomatik olarak silinmez. Kullanıcı ham rasadı ve saha koşullarını incelemelidir.");
            text.AppendLine("NOT: Alternatif senaryolardaki ön düzeltmeler ham Rasat veritabanına yazılmaz.");

            return text.ToString();
        }

        public void DosyayaYaz(string filePath, AgDengelemeProjesi proje, AgDengelemeSonucu sonuc)
        {
            // An empty or whitespace-only path is rejected before any directory or text work
            // begins.
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Rapor dosya yolu boş.", "filePath");
            string directory = System.IO.Path.GetDirectoryName(filePath);
            // GetDirectoryName gives an empty value for a bare file name. Creation is then skipped
            // and the file goes to the current working directory.
            if (!string.IsNullOrWhiteSpace(directory) && !System.IO.Directory.Exists(directory))
                System.IO.Directory.CreateDirectory(directory);

            // The full report is built in memory first and then written in one call, replacing any
            // existing file. UTF8Encoding(true) adds a byte-order mark. The null checks inside
            // MetinOlustur run only after a missing directory may already have been created.
            System.IO.File.WriteAllText(filePath, MetinOlustur(proje, sonuc), new UTF8Encoding(true));
        }

        /// <summary>
        /// Writes nothing, not even a blank line, when the list is null or empty. Otherwise each
        /// message becomes one line in the form "[level] code - message".
        /// </summary>
        private static void MesajlariYaz(StringBuilder text, AgDengelemeSonucu result)
        {
            if (result.Mesajlar == null || result.Mesajlar.Count == 0) return;

            text.AppendLine();
            text.AppendLine("KONTROL MESAJLARI");
            text.AppendLine(new string('-', 92));
            foreach (AgDogrulamaMesaji message in result.Mesajlar)
            {
                text.AppendLine("[" + message.Seviye.ToString() + "] " + message.Kod + " - " + message.Mesaj);
            }
        }

        /// <summary>
        /// Formats with the invariant culture like the rest of the report. A missing value yields
        /// an empty cell rather than a zero.
        /// </summary>
        private static string FormatNullable(double? value, string format)
        {
            return value.HasValue ? value.Value.ToString(format, CultureInfo.InvariantCulture) : "";
        }
        /// <summary>
        /// Maps null text to an empty string so that concatenation and padding produce blank cells.
        /// </summary>
        private static string Safe(string value)
        {
            return value ?? "";
        }
    }
}
