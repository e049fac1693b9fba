/*
 * Builds the ordered list of cross-section stations along an alignment, from its start station to
 * its end station. Planla steps forward by the base spacing. When adaptive spacing is on, it
 * shrinks each step according to the direction change that LokalYonDegisimiDerece measures over a
 * window around the current station. The list always ends at the end station, or within 1e-6 of
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Civil.DatabaseServices;
using _valmeTia.Moduller._1E1Akarsu.Models;

namespace _valmeTia.Moduller._1E1Akarsu.Geometry
{
    internal static class _1E1AkarsuAdaptifKesitPlanlayici
    {
        private const int MaxKesitSayisi = 5000;

        public static List<double> Planla(Alignment alignment, _1E1AkarsuAyarlar ayarlar)
        {
            if (alignment == null) throw new ArgumentNullException(nameof(alignment));
            if (ayarlar == null) throw new ArgumentNullException(nameof(ayarlar));

            double bas = alignment.StartingStation;
            double son = alignment.EndingStation;
            // Both spacings are floored at 0.1, and the minimum is capped at the base spacing, so
            // an adaptive step never grows beyond the base step.
            double temel = Math.Max(0.1, ayarlar.TemelKesitAraligi);
            double min = Math.Max(0.1, Math.Min(temel, ayarlar.MinimumKesitAraligi));
            var liste = new List<double>();
            double cur = bas;
            liste.Add(cur);
            int guard = 0;
            // The 1e-7 tolerance ends the loop once cur is within floating error of the end
            // station.
            while (cur < son - 1e-7)
            {
                guard++;
                // guard counts steps. For example, a 600-unit alignment at 0.1 spacing needs 6000
                // steps and throws here instead of building a huge list.
                if (guard > MaxKesitSayisi)
                    throw new InvalidOperationException($"Kesit sayısı {MaxKesitSayisi} sınırını aşıyor. Kesit aralığını büyütün.");
                double step = temel;
                if (ayarlar.AdaptifKesit)
                {
                    double w = LokalYonDegisimiDerece(alignment, cur, min, temel);
                    // Example: base 20 and minimum 5. A 10° change gives step max(5, 10) = 10, and
                    // a change of 15° or more gives max(5, 7) = 7.
                    if (w >= 15.0) step = Math.Max(min, temel * 0.35);
                    else if (w >= 8.0) step = Math.Max(min, temel * 0.50);
                    else if (w >= 3.0) step = Math.Max(min, temel * 0.75);
                }
                double next = Math.Min(son, cur + step);
                // Stops if a step no longer moves cur forward.
                if (next <= cur + 1e-7) { break; }
                cur = next;
                liste.Add(cur);
            }
            // Adds the end station when the loop stopped short of it, so the last section always
            // sits at the alignment end.
            if (liste.Count == 0 || Math.Abs(liste[liste.Count - 1] - son) > 1e-6)
                liste.Add(son);
            return liste;
        }

        private static double LokalYonDegisimiDerece(Alignment alignment, double km, double minimum, double temel)
        {
            // The window is half the base spacing, but at least the minimum, on each side, clipped
            // to the alignment ends. Example: base 20, minimum 5, km 5, start 0 gives a = 0 and b
            // = 15.
            double yari = Math.Max(minimum, temel * 0.5);
            double a = Math.Max(alignment.StartingStation, km - yari);
            double b = Math.Min(alignment.EndingStation, km + yari);
            if (b - a < 1e-6) return 0;
            double xa = 0, ya = 0, za = 0;
            double xb = 0, yb = 0, zb = 0;
            alignment.PointLocation(a, 0, 0, ref xa, ref ya, ref za);
            alignment.PointLocation(b, 0, 0, ref xb, ref yb, ref zb);
            // The third PointLocation output is treated as an angle in radians. The difference is
            // folded into 0..π, so 0.1 versus 6.2 reads as 0.18 rad and not 6.1.
            double ters = NormalizeAci(Math.Abs(zb - za));
            return ters * 180.0 / Math.PI;
        }

        private static double NormalizeAci(double radyan)
        {
            while (radyan > Math.PI * 2.0) radyan -= Math.PI * 2.0;
            if (radyan > Math.PI) radyan = Math.PI * 2.0 - radyan;
            return Math.Abs(radyan);
        }
    }
}
