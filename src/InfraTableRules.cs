using System.Globalization;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>
    /// Edit Session içinde kullanılacak kural motoru.
    /// (Autofill, shut-kurallar, kot->kot, boru kot->merkezi kot geçişi)
    /// </summary>
    public static class InfraTableRules
    {
        /// <summary>
        /// Kural: A = Giriş Akar Kot. Girilen B (Çıkış Akar veya Shut) ise diğeri = A - B.
        /// </summary>
        public static void ApplyKotShutRule(BacaRowState row)
        {
            if (row == null) return;
            // With no inlet invert, neither outlet invert nor Shut can be derived, so the row is
            // left as is.
            if (!row.AkarKotGiris.HasValue) return;

            double A = row.AkarKotGiris.Value;

            switch (row.LastKotEdit)
            {
                // The value the user typed last is kept and the other is recomputed. Example:
                // inlet 100.00 and outlet 99.70 give Shut 0.30.
                case KotEditField.AkarCikis:
                    // B = Çıkış Akar
                    if (row.AkarKotCikis.HasValue)
                        row.Shut = A - row.AkarKotCikis.Value;
                    break;

                // Example: inlet 100.00 and Shut 0.30 give outlet 99.70.
                case KotEditField.Shut:
                    // B = Shut
                    if (row.Shut.HasValue)
                        row.AkarKotCikis = A - row.Shut.Value;
                    break;

                case KotEditField.AkarGiris:
                    // Giriş Akar girildi → B = Çıkış Akar varsa onu kullan, yoksa Shut
                    if (row.AkarKotCikis.HasValue)
                        row.Shut = A - row.AkarKotCikis.Value;
                    else if (row.Shut.HasValue)
                        row.AkarKotCikis = A - row.Shut.Value;
                    break;

                default:
                    // Başlangıçta otomatik tamamlama için: öncelik Çıkış Akar, sonra Shut
                    if (row.AkarKotCikis.HasValue)
                        row.Shut = A - row.AkarKotCikis.Value;
                    else if (row.Shut.HasValue)
                        row.AkarKotCikis = A - row.Shut.Value;
                    break;
            }
        }

        /// <summary>
        /// Çıkış kotu = giriş kotu - (eğim * length2D)
        /// </summary>
        public static double? ComputeNextInvertFromSlope(double startInvert, double slope, double length2D)
        {
            // Infinity is not screened, only NaN. Example: start 100, slope 0.01, length 50 gives
            // 99.5.
            if (double.IsNaN(slope) || double.IsNaN(length2D)) return null;
            return startInvert - slope * length2D;
        }

        /// <summary>
        /// t is not clamped, so values outside 0..1 extrapolate; either end missing yields null.
        /// Example: 100 and 98 at t 0.25 give 99.5.
        /// </summary>
        public static double? Interpolate(double? a, double? b, double t)
        {
            if (!a.HasValue || !b.HasValue) return null;
            return a.Value + (b.Value - a.Value) * t;
        }

        /// <summary>
        /// Autofill:
        /// - Boru çap varsa eşle
        /// - Akar kotu varsa interpole
        /// - Shut yoksa 0 kabul et, Çıkış Akar'ı hesapla (ApplyKotShutRule)
        /// - Kapak/Zemin: interpole
        /// - Eğim: komşu bacaların eğimlerinden aktarılır.
        /// </summary>
        public static void AutofillInsertedRow(BacaRowState prev, BacaRowState next, BacaRowState inserted, double t01)
        {
            if (inserted == null) return;

            // Boru çap
            if (!inserted.GirisBoruCap.HasValue)
                inserted.GirisBoruCap = prev?.CikisBoruCap ?? prev?.GirisBoruCap ?? inserted.GirisBoruCap;
            if (!inserted.CikisBoruCap.HasValue)
                inserted.CikisBoruCap = next?.GirisBoruCap ?? next?.CikisBoruCap ?? inserted.CikisBoruCap;

            // Akar Kotu
            if (!inserted.AkarKotGiris.HasValue)
                inserted.AkarKotGiris = Interpolate(prev?.AkarKotCikis ?? prev?.AkarKotGiris, next?.AkarKotGiris, t01);

            // Shut
            if (!inserted.Shut.HasValue) inserted.Shut = 0.0;
            inserted.LastKotEdit = KotEditField.Shut;
            ApplyKotShutRule(inserted);

            // Kapak
            if (!inserted.KapakKotu.HasValue)
                inserted.KapakKotu = Interpolate(prev?.KapakKotu, next?.KapakKotu, t01);

            // Zemin
            if (!inserted.ZeminKotu.HasValue)
                inserted.ZeminKotu = Interpolate(prev?.ZeminKotu, next?.ZeminKotu, t01);

            // Eğim
            if (!inserted.CikisEğim.HasValue)
                inserted.CikisEğim = prev?.CikisEğim ?? next?.GirisEğim ?? inserted.CikisEğim;
            if (!inserted.GirisEğim.HasValue)
                inserted.GirisEğim = prev?.CikisEğim ?? next?.GirisEğim ?? inserted.GirisEğim;
        }

        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        public static double? ParseNullableDouble(object cellValue)
        {
            if (cellValue == null) return null;
            var s = cellValue.ToString();
            if (string.IsNullOrWhiteSpace(s)) return null;

            // TR virgül formatı da, "." formatı da kabul edilir.
            if (double.TryParse(s, NumberStyles.Float, Tr, out var v)) return v;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;

            return null;
        }
    }
}
