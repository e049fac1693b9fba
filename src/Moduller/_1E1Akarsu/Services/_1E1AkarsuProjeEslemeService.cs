using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Domain.Network;
using _valmeTia.Moduller._1E1Akarsu.Domain.Project;
using _valmeTia.Moduller._1E1Akarsu.Models;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    /// <summary>
    /// Keeps the working state and the stored project in step: the project always has a river, an active reach,
    /// a roughness set, a boundary set and an analysis plan; the drawing objects are kept by handle in the project
    /// and by ObjectId in the working state.
    /// </summary>
    internal static class _1E1AkarsuProjeEslemeService
    {
        public static void GarantiyeAl(_1E1AkarsuCalismaDurumu d)
        {
            if (d == null) throw new ArgumentNullException("d");
            if (d.Proje == null) d.Proje = new _1E1AkarsuProjesi();
            var p = d.Proje;
            if (p.Ag == null) p.Ag = new _1E1AkarsuAg();
            if (p.Ag.Nehirler.Count == 0) p.Ag.Nehirler.Add(new _1E1AkarsuNehir { Ad = "Akarsu" });
            if (p.Ag.Reachler.Count == 0)
            {
                var r = new _1E1AkarsuReach { Ad = "Reach-01", NehirId = p.Ag.Nehirler[0].Id };
                p.Ag.Reachler.Add(r);
                p.Ag.Nehirler[0].ReachIdleri.Add(r.Id);
            }
            if (!p.Ag.Reachler.Any(x => x.Id == p.AktifReachId)) p.AktifReachId = p.Ag.Reachler[0].Id;
            if (p.PuruzlulukSetleri.Count == 0) p.PuruzlulukSetleri.Add(new _1E1AkarsuPuruzlulukSeti());
            if (p.SinirKosuluSetleri.Count == 0) p.SinirKosuluSetleri.Add(new _1E1AkarsuSinirKosuluSeti { Ad = "Varsayılan sınır koşulları" });
            if (p.AnalizPlanlari.Count == 0) p.AnalizPlanlari.Add(new _1E1AkarsuAnalizPlani());
            var plan = p.AnalizPlanlari[0];
            if (!p.PuruzlulukSetleri.Any(x => x.Id == plan.PuruzlulukSetiId)) plan.PuruzlulukSetiId = p.PuruzlulukSetleri[0].Id;
            if (!p.SinirKosuluSetleri.Any(x => x.Id == plan.SinirKosuluSetiId)) plan.SinirKosuluSetiId = p.SinirKosuluSetleri[0].Id;
            if (!p.DebiSenaryolari.Any(x => x.Id == plan.SenaryoId) && p.DebiSenaryolari.Count > 0) plan.SenaryoId = p.DebiSenaryolari[0].Id;
            // The active reach's end that the regime needs gets the form's default (normal depth, S = 0.001) when it has none.
            var uc = plan.AkisRejimi == _1E1AkarsuAkisRejimi.Supercritical ? _1E1AkarsuReachUcu.Upstream : _1E1AkarsuReachUcu.Downstream;
            var set = p.SinirKosuluSetleri.First(x => x.Id == plan.SinirKosuluSetiId);
            if (!set.Kosullar.Any(x => x.ReachId == p.AktifReachId && x.Uc == uc))
                set.Kosullar.Add(new _1E1AkarsuSinirKosulu { ReachId = p.AktifReachId, Uc = uc, Tip = _1E1AkarsuSinirKosuluTipi.NormalDepth, EnerjiEgimi = 0.001 });
            if (p.KaliteAyarlari == null) p.KaliteAyarlari = new Domain.Quality._1E1AkarsuKaliteAyarlari();
            if (p.BagimlilikDurumu == null) p.BagimlilikDurumu = new Domain.State._1E1AkarsuBagimlilikDurumSeti();
        }

        public static _1E1AkarsuReach AktifReach(_1E1AkarsuCalismaDurumu d)
        {
            GarantiyeAl(d);
            return d.Proje.Ag.Reachler.First(x => x.Id == d.Proje.AktifReachId);
        }

        /// <summary>Writes the session's choices (name, surface, axis) into the project.</summary>
        public static void CalismaDurumundanProjeye(_1E1AkarsuCalismaDurumu d)
        {
            var reach = AktifReach(d);
            if (!string.IsNullOrWhiteSpace(d.ProjeAdi)) d.Proje.Ad = d.ProjeAdi;
            string yuzey = d.YuzeyId.IsNull ? string.Empty : d.YuzeyId.Handle.ToString();
            d.Proje.YuzeyHandle = yuzey;
            reach.SurfaceHandle = yuzey;
            reach.AlignmentHandle = d.EksenId.IsNull ? string.Empty : d.EksenId.Handle.ToString();
            reach.AlignmentAdi = d.EksenAdi ?? string.Empty;
        }

        /// <summary>Reads the project's handles back into ObjectIds of this drawing (a missing object leaves Null).</summary>
        public static void ProjedenCalismaDurumuna(Database db, _1E1AkarsuCalismaDurumu d)
        {
            var reach = AktifReach(d);
            d.ProjeAdi = d.Proje.Ad;
            string yuzeyHandle = string.IsNullOrWhiteSpace(reach.SurfaceHandle) ? d.Proje.YuzeyHandle : reach.SurfaceHandle;
            d.YuzeyId = IdOf(db, yuzeyHandle);
            d.EksenId = IdOf(db, reach.AlignmentHandle);
            d.EksenAdi = d.EksenId.IsNull ? string.Empty : reach.AlignmentAdi;
            d.YuzeyAdi = NameOf(db, d.YuzeyId);
        }

        /// <summary>Makes another reach active: the current preview is kept in the cache, the other reach's comes back.</summary>
        public static void AktifReachDegistir(Database db, _1E1AkarsuCalismaDurumu d, Guid reachId)
        {
            GarantiyeAl(d);
            if (!d.Proje.Ag.Reachler.Any(x => x.Id == reachId)) throw new InvalidOperationException("Reach bulunamadı.");
            if (reachId == d.Proje.AktifReachId) return;
            d.ReachKesitCache[d.Proje.AktifReachId] = d.OnizlemeKesitleri ?? new List<_1E1AkarsuKesiti>();
            d.Proje.AktifReachId = reachId;
            List<_1E1AkarsuKesiti> onceki;
            d.OnizlemeKesitleri = d.ReachKesitCache.TryGetValue(reachId, out onceki) ? onceki : new List<_1E1AkarsuKesiti>();
            d.ModelGuncel = false;
            if (db != null) ProjedenCalismaDurumuna(db, d);
        }

        /// <summary>Adds the return-period scenarios Q20, Q50 and Q100 for the active reach where they are missing.</summary>
        public static void VarsayilanSenaryolariGarantiyeAl(_1E1AkarsuCalismaDurumu d)
        {
            var reach = AktifReach(d);
            foreach (int yil in new[] { 20, 50, 100 })
            {
                string ad = "Q" + yil;
                var s = d.Proje.DebiSenaryolari.FirstOrDefault(x => string.Equals(x.Ad, ad, StringComparison.OrdinalIgnoreCase));
                if (s == null) d.Proje.DebiSenaryolari.Add(_1E1AkarsuDebiSenaryosu.Tekerrur(ad, yil, reach.Id));
                else if (!s.Debiler.Any(x => x.ReachId == reach.Id)) s.Debiler.Add(new _1E1AkarsuDebiAtamasi { ReachId = reach.Id });
            }
            GarantiyeAl(d);
        }

        private static ObjectId IdOf(Database db, string handle)
        {
            long h;
            if (db == null || string.IsNullOrWhiteSpace(handle) || !long.TryParse(handle, System.Globalization.NumberStyles.HexNumber, null, out h)) return ObjectId.Null;
            ObjectId id;
            return db.TryGetObjectId(new Handle(h), out id) && !id.IsErased ? id : ObjectId.Null;
        }

        private static string NameOf(Database db, ObjectId id)
        {
            if (id.IsNull) return string.Empty;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                return (tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Entity)?.Name ?? string.Empty;
        }
    }

    /// <summary>
    /// The boundary condition of a reach for a run: at the downstream end for subcritical flow, the upstream end for
    /// supercritical; the scenario's own condition comes before the plan's boundary set.
    /// </summary>
    internal static class _1E1AkarsuSinirKosuluResolver
    {
        public static _1E1AkarsuSinirKosulu Coz(_1E1AkarsuProjesi p, _1E1AkarsuAnalizPlani plan, _1E1AkarsuDebiSenaryosu s, Guid reachId)
        {
            if (p == null || plan == null) return null;
            var uc = plan.AkisRejimi == _1E1AkarsuAkisRejimi.Supercritical ? _1E1AkarsuReachUcu.Upstream : _1E1AkarsuReachUcu.Downstream;
            var bc = s?.SinirKosullari.FirstOrDefault(x => x.ReachId == reachId && x.Uc == uc);
            if (bc != null) return bc;
            var set = p.SinirKosuluSetleri.FirstOrDefault(x => x.Id == plan.SinirKosuluSetiId);
            return set?.Kosullar.FirstOrDefault(x => x.ReachId == reachId && x.Uc == uc);
        }
    }
}
