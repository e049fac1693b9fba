/*
 * Suggests extra cross-sections for one result set. Sections are sorted by chainage, and wherever
 * the water surface elevation jumps by more than the configured limit between neighbours, a
 * suggestion spanning that pair is added with the midpoint as the proposed chainage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Quality;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;

namespace _valmeTia.Moduller._1E1Akarsu.Quality
{
    internal static class _1E1AkarsuAdaptifKesitDanismani
    {
        public static List<_1E1AkarsuAraKesitOnerisi> Oner(_1E1AkarsuSonucSeti set, _1E1AkarsuKaliteAyarlari settings)
        {
            var liste = new List<_1E1AkarsuAraKesitOnerisi>();
            // A null input or the option being switched off returns an empty list rather than
            // throwing.
            if (set == null || settings == null || !settings.HidrolikAraKesitOner) return liste;
            var kesitler = set.KesitSonuclari.OrderBy(x => x.Km).ToList();
            for (int i = 1; i < kesitler.Count; i++)
            {
                double fark = Math.Abs(kesitler[i].SuKotu - kesitler[i - 1].SuKotu);
                // Example: sections at km 1.0 (WSE 10.2) and km 1.2 (WSE 10.9) with a 0.5 limit
                // differ by 0.7, so a suggestion at km 1.1 follows; a difference exactly equal to
                // the limit is not flagged.
                if (fark <= settings.MaksimumKesitWseDegisimi) continue;
                liste.Add(new _1E1AkarsuAraKesitOnerisi
                {
                    ReachId = set.ReachId,
                    SenaryoId = set.SenaryoId,
                    BaslangicKm = kesitler[i - 1].Km,
                    BitisKm = kesitler[i].Km,
                    OnerilenKm = .5 * (kesitler[i - 1].Km + kesitler[i].Km),
                    Neden = "WSE değişimi " + fark.ToString("0.###") + " m."
                });
            }
            return liste;
        }
    }
}
