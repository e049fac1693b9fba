/*
 * Converts the valid preview sections of the active reach into hydraulic input sections, ordered
 * by the flow-direction flag. Roughness and contraction/expansion coefficients come from
 * per-section manual values when flagged, otherwise from the roughness set and the plan. Each
 * input also gets its on-surface points, its active special zones, and the lengths to the next
 * section.
 */
using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Network;
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    internal static class _1E1AkarsuHidrolikModelDonusturucu
    {
        public static List<_1E1AkarsuKesitHidrolikGirdisi> Donustur(Models._1E1AkarsuCalismaDurumu d,
            _1E1AkarsuPuruzlulukSeti n, _1E1AkarsuAnalizPlani plan)
        {
            _1E1AkarsuReach reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            // If the reach names a default roughness set and the project contains it, that set
            // replaces the `n` passed in. Otherwise `n` is used as given.
            _1E1AkarsuPuruzlulukSeti varsayilan = reach.VarsayilanPuruzlulukSetiId == Guid.Empty ? null : d.Proje.PuruzlulukSetleri.FirstOrDefault(x => x.Id == reach.VarsayilanPuruzlulukSetiId);
            if(varsayilan != null) n = varsayilan;

            // Only valid sections are kept, sorted by station. They are reversed when flow runs
            // against the axis, so `src` and `sonuc` share indices.
            List<Models._1E1AkarsuKesiti> src = d.OnizlemeKesitleri
                .Where(x => x.Gecerli)
                .OrderBy(x => x.Km)
                .ToList();

            if(d.AkisEkseneGoreTers)
                src.Reverse();

            List<_1E1AkarsuKesitHidrolikGirdisi> sonuc = new List<_1E1AkarsuKesitHidrolikGirdisi>();

            foreach(Models._1E1AkarsuKesiti k in src)
            {
                // The record is found by section id, or failing that by station within 0.00001 in
                // the active reach.
                _1E1AkarsuKesitKaydi kayit = d.Proje.Kesitler.FirstOrDefault(x => x.Id == k.KesitId)
                    ?? d.Proje.Kesitler.FirstOrDefault(x => x.ReachId == reach.Id && Math.Abs(x.CivilStation - k.Km) < 0.00001);

                double solN =
                    kayit != null && kayit.SolNManuel ? kayit.SolN : n.SolN;

                double kanalN =
                    kayit != null && kayit.KanalNManuel ? kayit.KanalN : n.KanalN;

                double sagN =
                    kayit != null && kayit.SagNManuel ? kayit.SagN : n.SagN;

                double contraction =
                    kayit != null && kayit.ContractionManuel ? kayit.ContractionCoefficient : plan.ContractionCoefficient;

                double expansion =
                    kayit != null && kayit.ExpansionManuel ? kayit.ExpansionCoefficient : plan.ExpansionCoefficient;

                _1E1AkarsuKesitHidrolikGirdisi hk = new _1E1AkarsuKesitHidrolikGirdisi
                {
                    Id = k.KesitId,
                    ReachId = reach.Id,
                    Km = k.Km,
                    SolKiyiOffset = k.EtkinSolKiyiOffset,
                    TalvegOffset = k.EtkinTalvegOffset,
                    SagKiyiOffset = k.EtkinSagKiyiOffset,
                    TalvegKotu = k.EtkinTalvegKotu,
                    SolN = solN,
                    KanalN = kanalN,
                    SagN = sagN,
                    ContractionCoefficient = contraction,
                    ExpansionCoefficient = expansion
                };

                foreach(Models._1E1AkarsuKesitNoktasi np in k.Noktalar)
                {
                    // Points off the surface or without an elevation are dropped, so a hydraulic
                    // section holds only sampled ground.
                    if(!np.Yuzeyde || double.IsNaN(np.Kot))
                        continue;

                    hk.Noktalar.Add(new _1E1AkarsuHidrolikNokta
                    {
                        Offset = np.Offset,
                        Kot = np.Kot
                    });
                }

                // A record with a non-null zone list wins even when that list is empty. The
                // override list is consulted only when there is no record or no list.
                if(kayit != null && kayit.OzelBolgeler != null)
                    hk.OzelBolgeler.AddRange(kayit.OzelBolgeler.Where(x => x.Aktif));
                else
                {
                    _1E1AkarsuKesitOverride ovr = d.Proje.KesitOverrideListesi.FirstOrDefault(x =>
                        x.ReachId == reach.Id && Math.Abs(x.Km - k.Km) < 0.00001);
                    if(ovr != null && ovr.OzelBolgeler != null)
                        hk.OzelBolgeler.AddRange(ovr.OzelBolgeler.Where(x => x.Aktif));
                }

                sonuc.Add(hk);
            }

            // Each input except the last gets lengths to its successor in the list. The last one
            // is not assigned any here.
            for(int i = 0; i < sonuc.Count - 1; i++)
            {
                Models._1E1AkarsuKesiti a = src[i];
                Models._1E1AkarsuKesiti b = src[i + 1];

                // Lengths are stored on the lower-station section of a pair, so after a reversal
                // they are read from `b`. Example: a.Km 200, b.Km 100 uses b's lengths and b's
                // record.
                _1E1AkarsuReachUzunluklari aaraligi =
                    a.Km < b.Km
                        ? a.SonrakiKesiteUzunluklar
                        : b.SonrakiKesiteUzunluklar;

                _1E1AkarsuKesitKaydi aktif = d.Proje.Kesitler.FirstOrDefault(x => x.Id == (a.Km < b.Km ? a.KesitId : b.KesitId));
                sonuc[i].SonrakiKesiteUzunluklar =
                    new _1E1AkarsuReachUzunluklari
                    {
                        SolOverbank = aktif != null && aktif.LobManuel ? Math.Max(0d, aktif.Lob) : (aaraligi.SolOverbank > 0 ? aaraligi.SolOverbank : Math.Abs(b.Km - a.Km)),
                        Kanal = aktif != null && aktif.KanalUzunlukManuel ? Math.Max(0d, aktif.KanalUzunluk) : (aaraligi.Kanal > 0 ? aaraligi.Kanal : Math.Abs(b.Km - a.Km)),
                        SagOverbank = aktif != null && aktif.RobManuel ? Math.Max(0d, aktif.Rob) : (aaraligi.SagOverbank > 0 ? aaraligi.SagOverbank : Math.Abs(b.Km - a.Km))
                    };
            }

            return sonuc;
        }
    }
}
