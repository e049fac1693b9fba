/*
 * Walks the result list once, in its stored order. For each section result it adds warning or
 * error messages about convergence, iteration count, mean velocity, nearness to critical flow, the
 * water-level jump from the previous result, and water rising above the lower end of the section's
 * input profile. The jump check carries the previous result from one step to the next. The
 * overflow check finds the matching input section by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Quality;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;

namespace _valmeTia.Moduller._1E1Akarsu.Quality
{
    /// <summary>
    /// Checks a result set against the quality settings: solver convergence and iteration count, velocity, flow
    /// close to critical, water-level jumps between neighbouring sections, and water above a section's ends.
    /// </summary>
    internal static class _1E1AkarsuSonucKaliteMotoru
    {
        public static List<_1E1AkarsuKaliteMesaji> Degerlendir(IList<_1E1AkarsuKesitHidrolikGirdisi> kesitler, _1E1AkarsuSonucSeti set, _1E1AkarsuKaliteAyarlari ayar)
        {
            var list = new List<_1E1AkarsuKaliteMesaji>();
            // With no result set, the list comes back empty. Missing settings fall back to a
            // default settings object instead of failing.
            if (set == null || set.KesitSonuclari == null) return list;
            if (ayar == null) ayar = new _1E1AkarsuKaliteAyarlari();
            // Holds the previous result in list order. The first result therefore gets no jump
            // check, and the check is only meaningful when KesitSonuclari is ordered along the
            // river.
            _1E1AkarsuKesitSonucu onceki = null;
            foreach (var r in set.KesitSonuclari)
            {
                // A non-converged result is reported as an error. The iteration-count warning is
                // only considered when the solver converged.
                if (!r.SolverYakinsadi) Ekle(list, _1E1AkarsuKaliteSeviyesi.Hata, "YAKINSAMA", "Çözücü yakınsamadı.", r.Km);
                else if (r.IterasyonSayisi > ayar.MaksimumIterasyon) Ekle(list, _1E1AkarsuKaliteSeviyesi.Uyari, "ITERASYON", "İterasyon sayısı " + r.IterasyonSayisi + " > " + ayar.MaksimumIterasyon + ".", r.Km);
                if (r.OrtalamaHiz > ayar.MaksimumHiz) Ekle(list, _1E1AkarsuKaliteSeviyesi.Uyari, "HIZ", "Ortalama hız " + r.OrtalamaHiz.ToString("0.00") + " m/s > " + ayar.MaksimumHiz.ToString("0.00") + " m/s.", r.Km);
                // This warns inside a band around Fr = 1. With a tolerance of 0.1, for example, Fr
                // = 0.95 gives |−0.05| ≤ 0.1 and warns, while Fr = 0.85 does not.
                if (Math.Abs(r.Froude - 1.0) <= ayar.KritikFroudeToleransi) Ekle(list, _1E1AkarsuKaliteSeviyesi.Uyari, "KRITIK", "Akım kritik rejime yakın (Fr = " + r.Froude.ToString("0.000") + ").", r.Km);
                if (onceki != null && Math.Abs(r.SuKotu - onceki.SuKotu) > ayar.MaksimumKesitWseDegisimi)
                    Ekle(list, _1E1AkarsuKaliteSeviyesi.Uyari, "WSE_SIÇRAMA", "Komşu kesitler arasında su kotu farkı " + Math.Abs(r.SuKotu - onceki.SuKotu).ToString("0.000") + " m; ara kesit gerekebilir.", r.Km);
                // The inputs may be null, or may lack this result's id. In either case the
                // overflow check is skipped.
                var k = kesitler?.FirstOrDefault(x => x.Id == r.KesitId);
                if (k != null && k.Noktalar.Count > 1)
                {
                    var pts = k.Noktalar.OrderBy(p => p.Offset).ToList();
                    // Ends are taken after sorting by offset, and the lower of the two counts. For
                    // example, ends at 102.0 and 101.5 with water at 101.7 trigger the warning.
                    if (r.SuKotu > Math.Min(pts[0].Kot, pts[pts.Count - 1].Kot))
                        Ekle(list, _1E1AkarsuKaliteSeviyesi.Uyari, "KESIT_TASIYOR", "Su kotu kesit uçlarını aşıyor; kesit genişliği yetersiz.", r.Km);
                }
                onceki = r;
            }
            return list;
        }

        private static void Ekle(List<_1E1AkarsuKaliteMesaji> list, _1E1AkarsuKaliteSeviyesi seviye, string kod, string mesaj, double km)
            => list.Add(new _1E1AkarsuKaliteMesaji { Seviye = seviye, Kod = kod, Mesaj = mesaj, Km = km });
    }
}
