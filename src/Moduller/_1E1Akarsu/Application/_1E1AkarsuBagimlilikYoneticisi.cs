/*
 * Keeps a per-project record of which calculation parts are current, stale or missing, keyed by
 * component, reach id and scenario id, in p.BagimlilikDurumu, which is created the first time it
 * is needed. Change events mark the affected inputs Dirty and then call SonuclariGecersizKil,
 * which marks hydraulic and flood results Invalid and removes matching entries from
 * p.SonucSetleri. Completion events mark components Clean and set the stages after them to
 * NotCalculated. Every write goes through Set, which finds or creates the record and stamps its
 * status, reason and UTC time. A null project turns each method into a no-op.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.Moduller._1E1Akarsu.Application
{
    internal static class _1E1AkarsuBagimlilikYoneticisi
    {
        public static void SurfaceDegisti(Domain.Project._1E1AkarsuProjesi p, Guid? reachId)
        {
            // With a null reachId the records are written under a null reach key, and the
            // invalidation below becomes a wildcard: it removes result sets for every reach and
            // scenario in the project.
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.TerrainGeometry, Domain.State._1E1AkarsuDurumSeviyesi.Dirty, reachId, null, "Arazi yüzeyi değişti.");
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.CrossSections, Domain.State._1E1AkarsuDurumSeviyesi.Dirty, reachId, null, "Arazi yüzeyi değişti.");
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.ReachLengths, Domain.State._1E1AkarsuDurumSeviyesi.Dirty, reachId, null, "Kesitler yenilenmeli.");
            SonuclariGecersizKil(p, reachId, null, "Arazi/geometri değişti.");
        }

        public static void GeometriDegisti(Domain.Project._1E1AkarsuProjesi p, Guid reachId, string neden)
        {
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.CrossSections, Domain.State._1E1AkarsuDurumSeviyesi.Dirty, reachId, null, neden);
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.ReachLengths, Domain.State._1E1AkarsuDurumSeviyesi.Dirty, reachId, null, neden);
            SonuclariGecersizKil(p, reachId, null, neden);
        }

        public static void GeometriHesaplandi(Domain.Project._1E1AkarsuProjesi p, Guid reachId)
        {
            // Only records keyed by (reachId, no scenario) change here. Scenario-specific result
            // records keep their state, and no result sets are removed.
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.TerrainGeometry, Domain.State._1E1AkarsuDurumSeviyesi.Clean, reachId, null, "Arazi referansı güncel.");
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.CrossSections, Domain.State._1E1AkarsuDurumSeviyesi.Clean, reachId, null, "Kesit geometrisi güncel.");
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.ReachLengths, Domain.State._1E1AkarsuDurumSeviyesi.Clean, reachId, null, "Reach length değerleri güncel.");
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.HydraulicResults, Domain.State._1E1AkarsuDurumSeviyesi.NotCalculated, reachId, null, "Geometri güncellendi; hidrolik sonuç yeniden hesaplanmalı.");
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.FloodOutputs, Domain.State._1E1AkarsuDurumSeviyesi.NotCalculated, reachId, null, "Geometri güncellendi; taşkın çıktısı yeniden üretilmeli.");
        }

        public static void SonuclariTemizle(Domain.Project._1E1AkarsuProjesi p, Guid reachId)
        {
            if (p == null) return;
            // Removes the reach's result sets for all scenarios. The two state records that follow
            // are then written under the null scenario key.
            if (p.SonucSetleri != null) p.SonucSetleri.RemoveAll(x => x.ReachId == reachId);
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.HydraulicResults, Domain.State._1E1AkarsuDurumSeviyesi.NotCalculated, reachId, null, "Aktif Reach sonuçları kullanıcı tarafından temizlendi.");
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.FloodOutputs, Domain.State._1E1AkarsuDurumSeviyesi.NotCalculated, reachId, null, "Aktif Reach taşkın çıktıları yeniden üretilmeli.");
        }

        public static void ManningDegisti(Domain.Project._1E1AkarsuProjesi p, Guid reachId, string neden)
        {
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.Roughness, Domain.State._1E1AkarsuDurumSeviyesi.Dirty, reachId, null, neden);
            SonuclariGecersizKil(p, reachId, null, neden);
        }

        public static void SenaryoDegisti(Domain.Project._1E1AkarsuProjesi p, Guid reachId, Guid senaryoId, string neden)
        {
            // Because senaryoId has a value, the invalidation is limited to this reach and
            // scenario pair, and other scenarios' results survive.
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.FlowScenario, Domain.State._1E1AkarsuDurumSeviyesi.Dirty, reachId, senaryoId, neden);
            SonuclariGecersizKil(p, reachId, senaryoId, neden);
        }

        public static void BoundaryDegisti(Domain.Project._1E1AkarsuProjesi p, Guid reachId, Guid? senaryoId, string neden)
        {
            // A null senaryoId widens the invalidation to every scenario of this reach.
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.Boundaries, Domain.State._1E1AkarsuDurumSeviyesi.Dirty, reachId, senaryoId, neden);
            SonuclariGecersizKil(p, reachId, senaryoId, neden);
        }

        public static void AnalizTamamlandi(Domain.Project._1E1AkarsuProjesi p, Guid reachId, Guid senaryoId)
        {
            // FloodOutputs drops back to NotCalculated, so after each new analysis only a later
            // FloodTamamlandi for the same pair brings it back to Clean.
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.HydraulicResults, Domain.State._1E1AkarsuDurumSeviyesi.Clean, reachId, senaryoId, "Hidrolik analiz güncel.");
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.FloodOutputs, Domain.State._1E1AkarsuDurumSeviyesi.NotCalculated, reachId, senaryoId, "Taşkın çıktısı henüz üretilmedi.");
        }

        public static void FloodTamamlandi(Domain.Project._1E1AkarsuProjesi p, Guid reachId, Guid senaryoId)
        {
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.FloodOutputs, Domain.State._1E1AkarsuDurumSeviyesi.Clean, reachId, senaryoId, "Taşkın çıktısı güncel.");
        }

        /// <summary>
        /// A null reachId or senaryoId acts as a wildcard in the removal filter. The state records
        /// are written under the exact key passed in, nulls included, and existing result records
        /// matching the same filter are marked invalid as well.
        /// </summary>
        private static void SonuclariGecersizKil(Domain.Project._1E1AkarsuProjesi p, Guid? reachId, Guid? senaryoId, string neden)
        {
            // Example: reach R with a null scenario writes (HydraulicResults, R, null) as Invalid.
            // The loop then also invalidates existing (HydraulicResults, R, S1) and
            // (HydraulicResults, R, S2) records, which the exact-key Set would miss.
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.HydraulicResults, Domain.State._1E1AkarsuDurumSeviyesi.Invalid, reachId, senaryoId, neden);
            Set(p, Domain.State._1E1AkarsuBagimlilikBileseni.FloodOutputs, Domain.State._1E1AkarsuDurumSeviyesi.Invalid, reachId, senaryoId, neden);
            if (p != null && p.BagimlilikDurumu != null)
            {
                foreach (var kayit in p.BagimlilikDurumu.Kayitlar.Where(x => (x.Bilesen == Domain.State._1E1AkarsuBagimlilikBileseni.HydraulicResults || x.Bilesen == Domain.State._1E1AkarsuBagimlilikBileseni.FloodOutputs) && (!reachId.HasValue || x.ReachId == reachId) && (!senaryoId.HasValue || x.SenaryoId == senaryoId)))
                {
                    kayit.Durum = Domain.State._1E1AkarsuDurumSeviyesi.Invalid;
                    kayit.Neden = neden ?? string.Empty;
                    kayit.DegisimUtc = DateTime.UtcNow;
                }
            }
            // Removal filters by reach and scenario only, so it deletes whole result sets, not
            // single components.
            if (p != null && p.SonucSetleri != null)
                p.SonucSetleri.RemoveAll(x => (!reachId.HasValue || x.ReachId == reachId.Value) && (!senaryoId.HasValue || x.SenaryoId == senaryoId.Value));
        }

        private static void Set(Domain.Project._1E1AkarsuProjesi p, Domain.State._1E1AkarsuBagimlilikBileseni b, Domain.State._1E1AkarsuDurumSeviyesi s, Guid? reachId, Guid? senaryoId, string neden)
        {
            if (p == null) return;
            if (p.BagimlilikDurumu == null) p.BagimlilikDurumu = new Domain.State._1E1AkarsuBagimlilikDurumSeti();
            // Nullable ids compare with lifted equality, so a null key matches only a record with
            // a null id. The first match is the one updated.
            var c = p.BagimlilikDurumu.Kayitlar.FirstOrDefault(k => k.Bilesen == b && k.ReachId == reachId && k.SenaryoId == senaryoId);
            if (c == null)
            {
                c = new Domain.State._1E1AkarsuDurumKaydi { Bilesen = b, ReachId = reachId, SenaryoId = senaryoId };
                p.BagimlilikDurumu.Kayitlar.Add(c);
            }
            c.Durum = s;
            // A null reason is stored as an empty string, so Neden is never null after a write.
            c.Neden = neden ?? string.Empty;
            c.DegisimUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Result of _1E1AkarsuSnapshotBuilder.Olustur: the reach id and name plus detached copies of
    /// the scenario, the plan and the cross-section inputs used for a hydraulic run.
    /// </summary>
    public sealed class _1E1AkarsuHidrolikSnapshot
    {
        public Guid ReachId { get; set; }
        public string ReachAdi { get; set; } = string.Empty;
        public Domain.Hydraulics._1E1AkarsuDebiSenaryosu Senaryo { get; set; }
        public Domain.Hydraulics._1E1AkarsuAnalizPlani Plan { get; set; }
        public List<Domain.Hydraulics._1E1AkarsuKesitHidrolikGirdisi> Kesitler { get; set; } = new List<Domain.Hydraulics._1E1AkarsuKesitHidrolikGirdisi>();
    }
}
