/*
 * Asks the user for the project start chainage of a tunnel alignment. It keeps that value beside
 * the Civil 3D alignment start, and the difference maps Civil 3D stations to project KM. Input is
 * read either as kilometre+metre or as plain metres, with a point or a comma as the decimal
 * separator. FormatKm prints values back in the kilometre+metre form.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.EditorInput;

namespace CaldaDex.Civil3D.Tunnel
{
    internal sealed class RingIciKmReferansi
    {
        public double AlignmentBaslangicKm { get; private set; }

        public double ProjeBaslangicKm { get; private set; }

        // Ilk support = alignment start (Civil 3D STA 0) olarak gosterilir.
        // Polyline projeksiyonu ve Civil 3D profil/kesit kontrolu CivilStation kullanir;
        // bu sebeple gosterilen baslangic KM profil sorgusuna bir daha eklenmez.
        public double Kaydirma => ProjeBaslangicKm - AlignmentBaslangicKm;

        /// <summary>
        /// Private, so instances come only from Sor.
        /// </summary>
        private RingIciKmReferansi(double alignmentBaslangici, double projeBaslangici)
        {
            AlignmentBaslangicKm = alignmentBaslangici;
            ProjeBaslangicKm = projeBaslangici;
        }

        /// <summary>
        /// Example: alignment start 0 and project start 124999.401 give Kaydirma 124999.401, so
        /// station 100 maps to 125099.401.
        /// </summary>
        public double ProjeKm(double civilStation)
        {
            return civilStation + Kaydirma;
        }

        /// <summary>
        /// Returns null on cancel or unparsable input. Enter or blank input keeps the alignment
        /// start, so Kaydirma becomes 0.
        /// </summary>
        public static RingIciKmReferansi Sor(
            Editor ed,
            string alignmentAdi,
            double alignmentBaslangici,
            double alignmentBitisi)
        {
            ed.WriteMessage($"\n[PELNEVIO] Guzergah: {alignmentAdi}");
            ed.WriteMessage(
                $"\n[PELNEVIO] Civil 3D Alignment baslangic KM: {FormatKm(alignmentBaslangici)} " +
                $"({alignmentBaslangici.ToString("0.000", CultureInfo.InvariantCulture)} m)");
            ed.WriteMessage(
                $"\n[PELNEVIO] Civil 3D Alignment bitis KM: {FormatKm(alignmentBitisi)}");
            ed.WriteMessage(
                "\n[PELNEVIO] Alignment kilometresi dogruysa Enter. Proje kilometresi " +
                "farkliysa gercek PROJE BASLANGIC KM'yi yazin.");

            var options = new PromptStringOptions(
                $"\nProje baslangic KM <{FormatKm(alignmentBaslangici)}> [ornegin 124+999.401]: ")
            {
                AllowSpaces = false
            };

            var result = ed.GetString(options);
            // Any status other than OK or None aborts, for example a cancel.
            if (result.Status != PromptStatus.OK && result.Status != PromptStatus.None)
                return null;

            double projeBaslangici = alignmentBaslangici;
            if (result.Status == PromptStatus.OK &&
                !string.IsNullOrWhiteSpace(result.StringResult))
            {
                if (!TryParseKm(result.StringResult.Trim(), out projeBaslangici) ||
                    double.IsNaN(projeBaslangici) ||
                    double.IsInfinity(projeBaslangici))
                {
                    ed.WriteMessage(
                        "\n[PELNEVIO] Hatali KM. Ornek gecerli formatlar: " +
                        "124+999.401, 124999.401, 124+999,401. Islem iptal.");
                    return null;
                }
            }

            var referans = new RingIciKmReferansi(alignmentBaslangici, projeBaslangici);
            ed.WriteMessage(
                $"\n[PELNEVIO] Proje baslangic KM: {FormatKm(referans.ProjeBaslangicKm)} | " +
                $"KM gosterim farki: {referans.Kaydirma.ToString("+0.000;-0.000;0.000", CultureInfo.InvariantCulture)} m");
            ed.WriteMessage(
                "\n[PELNEVIO] Profil kotlari ve 3B izdusu icin CIVIL 3D istasyonlari kullanilir; " +
                "baslangic KM iki kez eklenmez.");
            return referans;
        }

        public static bool TryParseKm(string text, out double km)
        {
            km = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;

            text = text.Trim();
            // The search starts at index 1 so that a leading '+' sign is not taken as the
            // separator.
            int sembol = text.IndexOf('+', 1);
            if (sembol >= 0)
            {
                // The metre part must be in [0, 1000); a value of 1000 or more, or a negative one,
                // rejects the text.
                if (!long.TryParse(
                        text.Substring(0, sembol),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out long kilometre) ||
                    !TryParseDecimal(text.Substring(sembol + 1), out double metre) ||
                    metre < 0.0 || metre >= 1000.0)
                    return false;

                // Example: "124+999.401" gives 124000 + 999.401 = 124999.401, and "-1+200" gives
                // -1000 - 200 = -1200, because metres take the sign of the kilometre.
                km = kilometre * 1000.0 + (kilometre < 0 ? -metre : metre);
                return !double.IsInfinity(km);
            }

            // Text without a separator is read as plain metres, for example "124999.401".
            return TryParseDecimal(text, out km);
        }

        private static bool TryParseDecimal(string text, out double value)
        {
            // Nokta ondalik ayirici olarak, Turkce Civil 3D/Excel ayarlari icin Virgul kabul edilir.
            const NumberStyles stil = NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
            // AllowThousands is not set, so "999,401" fails the invariant parse and then reads as
            // 999.401 under tr-TR, where the comma is the decimal separator.
            return double.TryParse(text, stil, CultureInfo.InvariantCulture, out value) ||
                   double.TryParse(text, stil, CultureInfo.GetCultureInfo("tr-TR"), out value);
        }

        public static string FormatKm(double km)
        {
            // Non-finite values print as "?".
            if (double.IsNaN(km) || double.IsInfinity(km)) return "?";

            // Rounding to millimetres first lets 124999.9996 become 125000.000 and print as
            // "125+000.000" rather than "124+1000.000".
            double yuvarlanmis = Math.Round(km, 3, MidpointRounding.AwayFromZero);
            // Negative chainages within the first kilometre print as a plain number, because "-0"
            // carries no sign when parsed back.
            if (yuvarlanmis < 0.0 && yuvarlanmis > -1000.0)
                return yuvarlanmis.ToString("0.000", CultureInfo.InvariantCulture);
            // Truncation goes toward zero, so -1200 gives kilometre -1 and metre 200, printing
            // "-1+200.000", which TryParseKm reads back as -1200.
            long kilometre = (long)Math.Truncate(yuvarlanmis / 1000.0);
            double metre = Math.Abs(yuvarlanmis - (kilometre * 1000.0));
            return kilometre.ToString(CultureInfo.InvariantCulture) + "+" +
                metre.ToString("000.000", CultureInfo.InvariantCulture);
        }
    }
}
