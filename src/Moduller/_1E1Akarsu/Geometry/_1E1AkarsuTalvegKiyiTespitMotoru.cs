/*
 * Finds a section's thalweg and its left and right bank offsets from its surface points, then
 * marks the section valid, or invalid with a warning. Points are kept only when on the surface
 * with a finite elevation, then sorted by offset. The lowest point is the thalweg. EnIyiKiyiAdayi
 * scores interior points on each side to choose the banks, and falls back to the outermost point
 * on a side where nothing scores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Models;

namespace _valmeTia.Moduller._1E1Akarsu.Geometry
{
    internal static class _1E1AkarsuTalvegKiyiTespitMotoru
    {
        public static void TespitEt(_1E1AkarsuKesiti kesit)
        {
            var noktalar = kesit.Noktalar
                .Where(n => n.Yuzeyde && !double.IsNaN(n.Kot) && !double.IsInfinity(n.Kot))
                .OrderBy(n => n.Offset)
                .ToList();

            // With fewer than five usable points the section is invalid, and its thalweg and bank
            // fields are left unchanged.
            if (noktalar.Count < 5)
            {
                kesit.Gecerli = false;
                kesit.Uyari = "Yüzey üzerinde yeterli kesit noktası bulunamadı.";
                return;
            }

            // Because the list is already sorted by offset and OrderBy is stable, an elevation tie
            // goes to the smallest offset.
            var talveg = noktalar.OrderBy(n => n.Kot).First();
            kesit.TalvegOffset = talveg.Offset;
            kesit.TalvegKotu = talveg.Kot;

            var sol = EnIyiKiyiAdayi(noktalar, talveg, true);
            var sag = EnIyiKiyiAdayi(noktalar, talveg, false);

            // If no point on a side scores, the outermost point on that side is used.
            if (sol == null) sol = noktalar.FirstOrDefault(n => n.Offset < talveg.Offset);
            if (sag == null) sag = noktalar.LastOrDefault(n => n.Offset > talveg.Offset);

            // This happens, for example, when the thalweg is the first or last point by offset.
            if (sol == null || sag == null)
            {
                kesit.Gecerli = false;
                kesit.Uyari = "Talvegin iki tarafında da yeterli yüzey verisi yok.";
                return;
            }

            kesit.SolKiyiOffset = sol.Offset;
            kesit.SagKiyiOffset = sag.Offset;
            kesit.Gecerli = true;
            kesit.Uyari = string.Empty;
        }

        private static _1E1AkarsuKesitNoktasi EnIyiKiyiAdayi(List<_1E1AkarsuKesitNoktasi> noktalar, _1E1AkarsuKesitNoktasi talveg, bool solTaraf)
        {
            double bestScore = double.MinValue;
            _1E1AkarsuKesitNoktasi best = null;

            // The first and last points are skipped because a candidate needs a neighbour on each
            // side to measure the slope change.
            for (int i = 1; i < noktalar.Count - 1; i++)
            {
                var n = noktalar[i];
                double ofsFarkAbs = Math.Abs(n.Offset - talveg.Offset);
                // Points within 2 units of the thalweg offset are never bank candidates.
                if (ofsFarkAbs < 2.0) continue;

                if (solTaraf && n.Offset >= talveg.Offset) continue;
                if (!solTaraf && n.Offset <= talveg.Offset) continue;

                double kotFark = n.Kot - talveg.Kot;
                if (kotFark <= 0.0) continue; // Kıyı adayı talvegden yüksek olmalı

                var onceki = noktalar[i - 1];
                var sonraki = noktalar[i + 1];
                double egimOnce = Egim(onceki, n);
                double egimSonra = Egim(n, sonraki);
                double egimFark = Math.Abs(egimSonra - egimOnce);

                double uzaklik = ofsFarkAbs;

                // Basit puanlama:
                // + talvege göre kot farkı
                // + eğim değişimi
                // - talvege uzaklık
                double score = (kotFark * 2.0) + (egimFark * 5.0) - (uzaklik * 0.02);

                // The strict comparison keeps the lower-offset point on a tie.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = n;
                }
            }

            return best;
        }

        private static double Egim(_1E1AkarsuKesitNoktasi a, _1E1AkarsuKesitNoktasi b)
        {
            double dOfs = b.Offset - a.Offset;
            // Coincident offsets give a zero slope instead of a division by zero.
            if (Math.Abs(dOfs) < 1e-9) return 0.0;
            return (b.Kot - a.Kot) / dOfs;
        }
    }
}
