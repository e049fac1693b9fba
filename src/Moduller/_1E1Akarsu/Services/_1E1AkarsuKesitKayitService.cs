/*
 * Keeps the project's stored cross-section records for the active reach in step with the runtime
 * cross-section list, matching the two by station within a small tolerance. SenkronizeEt marks
 * matched records active, creates any missing ones (seeding them from a km-based override where
 * one exists) and recomputes river stations. It also copies stored manual bank values onto the
 * runtime sections, then recomputes reach lengths and reapplies manual lengths. Kayit looks up the
 * record for one runtime section, and RuntimeDegerleriniKaydet writes edited runtime values back
 * into that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Domain.Network;
using _valmeTia.Moduller._1E1Akarsu.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Models;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    internal static class _1E1AkarsuKesitKayitService
    {
        /// <summary>
        /// Two stations within 0.0001 of each other count as the same section, so 1250.00005
        /// matches 1250.0.
        /// </summary>
        private const double StationTolerance = 0.0001;

        public static void SenkronizeEt(_1E1AkarsuCalismaDurumu d, IList<_1E1AkarsuKesiti> runtimeKesitler)
        {
            if (d == null || d.Proje == null || runtimeKesitler == null) return;
            _1E1AkarsuProjeEslemeService.GarantiyeAl(d);
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            // Every record of the reach is deactivated first, so only those matched below end up
            // active. Unmatched records are kept, just inactive, and an empty runtime list leaves
            // every record of the reach inactive.
            foreach (var k in d.Proje.Kesitler.Where(x => x.ReachId == reach.Id)) k.Aktif = false;
            // The km range of the runtime list feeds the river station calculation. With no
            // sections the range is 0 to 0.
            double min = runtimeKesitler.Count == 0 ? 0.0 : runtimeKesitler.Min(x => x.Km);
            double max = runtimeKesitler.Count == 0 ? 0.0 : runtimeKesitler.Max(x => x.Km);
            foreach (var k in runtimeKesitler)
            {
                var rec = d.Proje.Kesitler.FirstOrDefault(x =>
                    x.ReachId == reach.Id && Math.Abs(x.CivilStation - k.Km) <= StationTolerance);
                if (rec == null)
                {
                    // When an override sits at the same km, the new record takes the override's
                    // Id, manual banks and special zones. Otherwise it takes the runtime section's
                    // KesitId.
                    var ov = d.Proje.KesitOverrideListesi.FirstOrDefault(x =>
                        x.ReachId == reach.Id && Math.Abs(x.Km - k.Km) <= StationTolerance);
                    rec = new _1E1AkarsuKesitKaydi
                    {
                        Id = ov != null ? ov.Id : k.KesitId,
                        ReachId = reach.Id,
                        CivilStation = k.Km
                    };
                    if (ov != null)
                    {
                        rec.SolKiyiManuel = ov.SolKiyiManuel;
                        rec.TalvegManuel = ov.TalvegManuel;
                        rec.SagKiyiManuel = ov.SagKiyiManuel;
                        rec.SolKiyiOffset = ov.SolKiyiOffset;
                        rec.TalvegOffset = ov.TalvegOffset;
                        rec.SagKiyiOffset = ov.SagKiyiOffset;
                        rec.OzelBolgeler = ov.OzelBolgeler ?? new List<_1E1AkarsuKesitOzelBolge>();
                    }
                    d.Proje.Kesitler.Add(rec);
                }
                rec.Aktif = true;
                rec.CivilStation = k.Km;
                // A river station flagged as manual is kept. Otherwise it is recomputed from the
                // reach setting, the flow-direction flag and the km range.
                if (!rec.RiverStationManuel)
                    rec.RiverStation = _1E1AkarsuRiverStationService.Hesapla(
                        reach.RiverStationAyari, d.AkisEkseneGoreTers, min, max, k.Km);
                rec.SonGuncellemeUtc = DateTime.UtcNow;
                // Writing the record Id onto the runtime section lets the second loop and Kayit
                // find this record by Id.
                k.KesitId = rec.Id;
                k.RiverStation = rec.RiverStation;
                k.Aciklama = rec.Aciklama;
                UygulaKayit(k, rec);
            }
            // Manual lengths are applied after the calculated ones, so a stored manual Lob,
            // channel or Rob length overwrites the computed value. Negative stored lengths become
            // 0.
            _1E1AkarsuReachUzunlukHesaplayici.Uygula(runtimeKesitler);
            foreach (var k in runtimeKesitler)
            {
                var rec = d.Proje.Kesitler.FirstOrDefault(x => x.Id == k.KesitId);
                if (rec == null) continue;
                if (rec.LobManuel) k.SonrakiKesiteUzunluklar.SolOverbank = Math.Max(0.0, rec.Lob);
                if (rec.KanalUzunlukManuel) k.SonrakiKesiteUzunluklar.Kanal = Math.Max(0.0, rec.KanalUzunluk);
                if (rec.RobManuel) k.SonrakiKesiteUzunluklar.SagOverbank = Math.Max(0.0, rec.Rob);
            }
        }

        /// <summary>
        /// Matches either by the runtime section's KesitId or by station on the active reach, and
        /// returns the first record meeting either test, or null.
        /// </summary>
        public static _1E1AkarsuKesitKaydi Kayit(_1E1AkarsuCalismaDurumu d, _1E1AkarsuKesiti k)
        {
            if (d == null || k == null || d.Proje == null) return null;
            var reach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            return d.Proje.Kesitler.FirstOrDefault(x =>
                x.Id == k.KesitId || (x.ReachId == reach.Id && Math.Abs(x.CivilStation - k.Km) <= StationTolerance));
        }

        /// <summary>
        /// Reverse of UygulaKayit: pushes the station, river station, description and manual bank
        /// values from the runtime section into its stored record. A null description is stored as
        /// empty, and nothing happens if no record matches.
        /// </summary>
        public static void RuntimeDegerleriniKaydet(_1E1AkarsuCalismaDurumu d, _1E1AkarsuKesiti k)
        {
            if (d == null || k == null) return;
            var rec = Kayit(d, k);
            if (rec == null) return;
            rec.CivilStation = k.Km;
            rec.RiverStation = k.RiverStation;
            rec.Aciklama = k.Aciklama ?? "";
            rec.SolKiyiManuel = k.ManuelSolKiyi;
            rec.TalvegManuel = k.ManuelTalveg;
            rec.SagKiyiManuel = k.ManuelSagKiyi;
            rec.SolKiyiOffset = k.ManuelSolKiyiOffset;
            rec.TalvegOffset = k.ManuelTalvegOffset;
            rec.SagKiyiOffset = k.ManuelSagKiyiOffset;
            rec.SonGuncellemeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Copies the stored manual bank positions and offsets onto the runtime section.
        /// </summary>
        private static void UygulaKayit(_1E1AkarsuKesiti k, _1E1AkarsuKesitKaydi rec)
        {
            k.ManuelSolKiyi = rec.SolKiyiManuel;
            k.ManuelTalveg = rec.TalvegManuel;
            k.ManuelSagKiyi = rec.SagKiyiManuel;
            k.ManuelSolKiyiOffset = rec.SolKiyiOffset;
            k.ManuelTalvegOffset = rec.TalvegOffset;
            k.ManuelSagKiyiOffset = rec.SagKiyiOffset;
        }
    }
}
