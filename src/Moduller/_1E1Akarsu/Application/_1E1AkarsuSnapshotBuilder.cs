/*
 * Builds a detached hydraulic input snapshot for the active reach and one flow scenario. Olustur
 * resolves the scenario by id, takes the first analysis plan and its roughness set (or the first
 * set as a fallback), and throws InvalidOperationException when any of these is missing. It copies
 * the plan with the requested scenario id, deep-copies the scenario, and swaps in the resolved
 * boundary condition for the reach. It then converts cross-sections and deep-copies them, so later
 * edits to the live project do not reach the snapshot's lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;

namespace _valmeTia.Moduller._1E1Akarsu.Application
{
    internal static class _1E1AkarsuSnapshotBuilder
    {
        public static _1E1AkarsuHidrolikSnapshot Olustur(Models._1E1AkarsuCalismaDurumu d, Guid senaryoId)
        {
            if (d == null) throw new ArgumentNullException("d");
            // Runs before the active reach and d.Proje are read.
            Services._1E1AkarsuProjeEslemeService.GarantiyeAl(d);
            Domain.Network._1E1AkarsuReach reach = Services._1E1AkarsuProjeEslemeService.AktifReach(d);
            _1E1AkarsuDebiSenaryosu src = d.Proje.DebiSenaryolari.FirstOrDefault(x => x.Id == senaryoId);
            if (src == null) throw new System.InvalidOperationException("Debi senaryosu bulunamadı.");
            // The first plan is used whatever scenario is requested. Its copy below is re-pointed
            // at the requested scenario.
            _1E1AkarsuAnalizPlani srcPlan = d.Proje.AnalizPlanlari.FirstOrDefault();
            if (srcPlan == null) throw new System.InvalidOperationException("Analiz planı bulunamadı.");
            // If the plan's roughness id matches no set, the first set is used instead. The
            // exception is thrown only when the project has no sets at all.
            _1E1AkarsuPuruzlulukSeti src2 = d.Proje.PuruzlulukSetleri.FirstOrDefault(x => x.Id == srcPlan.PuruzlulukSetiId) ?? d.Proje.PuruzlulukSetleri.FirstOrDefault();
            if (src2 == null) throw new System.InvalidOperationException("Manning pürüzlülük seti bulunamadı.");
            // Field-by-field copy, so setting SenaryoId leaves the project's plan unchanged.
            _1E1AkarsuAnalizPlani plan = new _1E1AkarsuAnalizPlani
            {
                Id = srcPlan.Id,
                Ad = srcPlan.Ad,
                SenaryoId = src.Id,
                PuruzlulukSetiId = srcPlan.PuruzlulukSetiId,
                SinirKosuluSetiId = srcPlan.SinirKosuluSetiId,
                AkisRejimi = srcPlan.AkisRejimi,
                ContractionCoefficient = srcPlan.ContractionCoefficient,
                ExpansionCoefficient = srcPlan.ExpansionCoefficient
            };
            _1E1AkarsuDebiSenaryosu s = KopyalaSenaryo(src);
            // Snapshot, reach bazlı sınır koşulu kaynaklarını da dondurur.
            // Böylece çalışma sırasında canlı proje değişse bile her Reach'in kullandığı sınır koşulu korunabilir.
            _1E1AkarsuSinirKosulu snapshotSinir = Services._1E1AkarsuSinirKosuluResolver.Coz(d.Proje, plan, s, reach.Id);
            // Entries for this reach are removed first so that earlier copies from the source
            // scenario are not left next to the resolved one. The resolved boundary is copied
            // again, so the snapshot does not hold the instance the resolver returned.
            s.SinirKosullari.RemoveAll((_1E1AkarsuSinirKosulu x) => x.ReachId == reach.Id);
            s.SinirKosullari.Add(KopyalaSinir(snapshotSinir));
            // Conversion reads the live state and roughness set. The result is deep-copied on the
            // next line.
            List<_1E1AkarsuKesitHidrolikGirdisi> kesitler = Services._1E1AkarsuHidrolikModelDonusturucu.Donustur(d, src2, plan);
            return new _1E1AkarsuHidrolikSnapshot { ReachId = reach.Id, ReachAdi = reach.Ad, Senaryo = s, Plan = plan, Kesitler = KopyalaKesitler(kesitler) };
        }

        private static _1E1AkarsuDebiSenaryosu KopyalaSenaryo(_1E1AkarsuDebiSenaryosu s)
        {
            // Scalar fields are copied directly. The flow and boundary lists are rebuilt item by
            // item, so the copy shares no list with the source.
            _1E1AkarsuDebiSenaryosu r = new _1E1AkarsuDebiSenaryosu { Id = s.Id, Ad = s.Ad, TekerrurYili = s.TekerrurYili, Aktif = s.Aktif, Kaynak = s.Kaynak, Revizyon = s.Revizyon, Notlar = s.Notlar, SonGuncellemeUtc = s.SonGuncellemeUtc };
            foreach (_1E1AkarsuDebiAtamasi d in s.Debiler) r.Debiler.Add(new _1E1AkarsuDebiAtamasi { ReachId = d.ReachId, BaslangicKm = d.BaslangicKm, Debi = d.Debi });
            foreach (_1E1AkarsuSinirKosulu n in s.SinirKosullari) r.SinirKosullari.Add(KopyalaSinir(n));
            return r;
        }
        /// <summary>
        /// Copies the boundary and each rating-curve point into new objects.
        /// </summary>
        internal static _1E1AkarsuSinirKosulu KopyalaSinir(_1E1AkarsuSinirKosulu x)
        {
            _1E1AkarsuSinirKosulu r = new _1E1AkarsuSinirKosulu { ReachId = x.ReachId, Uc = x.Uc, Tip = x.Tip, Deger = x.Deger, EnerjiEgimi = x.EnerjiEgimi };
            foreach (_1E1AkarsuRatingCurveNoktasi p in x.RatingCurve) r.RatingCurve.Add(new _1E1AkarsuRatingCurveNoktasi { Debi = p.Debi, SuKotu = p.SuKotu });
            return r;
        }
        private static List<_1E1AkarsuKesitHidrolikGirdisi> KopyalaKesitler(IList<_1E1AkarsuKesitHidrolikGirdisi> l)
        {
            List<_1E1AkarsuKesitHidrolikGirdisi> list = new List<_1E1AkarsuKesitHidrolikGirdisi>();
            foreach (_1E1AkarsuKesitHidrolikGirdisi k in l) {
                // SonrakiKesiteUzunluklar is dereferenced, so each input section must carry one.
                // The points and special zones are copied item by item on the next line.
                _1E1AkarsuKesitHidrolikGirdisi r = new _1E1AkarsuKesitHidrolikGirdisi { Id = k.Id, ReachId = k.ReachId, Km = k.Km, SolKiyiOffset = k.SolKiyiOffset, TalvegOffset = k.TalvegOffset, SagKiyiOffset = k.SagKiyiOffset, TalvegKotu = k.TalvegKotu, SolN = k.SolN, KanalN = k.KanalN, SagN = k.SagN, ContractionCoefficient = k.ContractionCoefficient, ExpansionCoefficient = k.ExpansionCoefficient, SonrakiKesiteUzunluklar = new _1E1AkarsuReachUzunluklari { SolOverbank = k.SonrakiKesiteUzunluklar.SolOverbank, Kanal = k.SonrakiKesiteUzunluklar.Kanal, SagOverbank = k.SonrakiKesiteUzunluklar.SagOverbank } };
                foreach (_1E1AkarsuHidrolikNokta p in k.Noktalar) r.Noktalar.Add(new _1E1AkarsuHidrolikNokta { Offset = p.Offset, Kot = p.Kot }); foreach (_1E1AkarsuKesitOzelBolge b in k.OzelBolgeler) r.OzelBolgeler.Add(new _1E1AkarsuKesitOzelBolge { Id = b.Id, Tip = b.Tip, BaslangicOffset = b.BaslangicOffset, BitisOffset = b.BitisOffset, EsikKotu = b.EsikKotu, Aciklama = b.Aciklama, Aktif = b.Aktif });
                list.Add(r);
            }
            return list;
        }
    }
}
