/*
 * Fills each cross-section's lengths to the next section by station. The left overbank, channel
 * and right overbank lengths are plan distances between the surface points nearest to each
 * section's effective left bank, thalweg and right bank offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Models;

namespace _valmeTia.Moduller._1E1Akarsu.Geometry
{
    internal static class _1E1AkarsuReachUzunlukHesaplayici
    {
        public static void Uygula(IList<_1E1AkarsuKesiti> kesitler)
        {
            if (kesitler == null) return;
            // Sorting makes a new list, so the caller's order is unchanged. The lengths are still
            // written onto the same section objects.
            var liste = kesitler.OrderBy(x => x.Km).ToList();
            // Every section gets a fresh empty length set first, including the last one and
            // invalid ones, so no stale lengths survive.
            for (int i=0;i<liste.Count;i++) liste[i].SonrakiKesiteUzunluklar = new _1E1AkarsuReachUzunluklari();
            for (int i=0;i<liste.Count-1;i++)
            {
                var a = liste[i]; var b = liste[i+1];
                // A pair with an invalid section keeps the empty set.
                if (!a.Gecerli || !b.Gecerli) continue;
                a.SonrakiKesiteUzunluklar = new _1E1AkarsuReachUzunluklari {
                    SolOverbank = NoktaMesafe(a, a.EtkinSolKiyiOffset, b, b.EtkinSolKiyiOffset),
                    Kanal = NoktaMesafe(a, a.EtkinTalvegOffset, b, b.EtkinTalvegOffset),
                    SagOverbank = NoktaMesafe(a, a.EtkinSagKiyiOffset, b, b.EtkinSagKiyiOffset)
                };
                // A zero channel length, for example from coincident points, falls back to the
                // station difference.
                if (a.SonrakiKesiteUzunluklar.Kanal <= 1e-6)
                    a.SonrakiKesiteUzunluklar.Kanal = Math.Abs(b.Km-a.Km);
            }
        }

        private static double NoktaMesafe(_1E1AkarsuKesiti a, double ao, _1E1AkarsuKesiti b, double bo)
        {
            var pa = EnYakin(a, ao);
            var pb = EnYakin(b, bo);
            // If either section has no surface point, the station difference is used instead of a
            // plan distance.
            if (pa == null || pb == null) return Math.Abs(b.Km-a.Km);
            double dx = pb.X-pa.X, dy = pb.Y-pa.Y;
            return Math.Sqrt(dx*dx + dy*dy);
        }

        private static _1E1AkarsuKesitNoktasi EnYakin(_1E1AkarsuKesiti k, double o)
        {
            _1E1AkarsuKesitNoktasi best = null; double d = double.MaxValue;
            foreach (var p in k.Noktalar)
            {
                // Only points flagged as on the surface are candidates. On a tie the first point
                // found is kept.
                if (!p.Yuzeyde) continue;
                double x = Math.Abs(p.Offset-o);
                if (x < d) { d=x; best=p; }
            }
            return best;
        }
    }
}
