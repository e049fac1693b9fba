/*
 * Samples river cross sections from a Civil 3D TIN surface along a chosen alignment and stores
 * them in the shared working state `durum`. `AnalizEt` runs the full pass inside one transaction:
 * it estimates flow direction, asks the planner for stations, samples and detects each section,
 * applies reach lengths to the whole list, then syncs records and the project.
 * `TekKesitYenidenKes` re-cuts a single station and needs a preview list to exist already. It
 * swaps the new section into that list, re-syncs, and marks the model as not current.
 */
using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Domain.Network;
using _valmeTia.Moduller._1E1Akarsu.Geometry;
using _valmeTia.Moduller._1E1Akarsu.Models;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    internal static class _1E1AkarsuGeometriService
    {
        public static List<_1E1AkarsuKesiti> AnalizEt(Database db, _1E1AkarsuCalismaDurumu durum)
        {
            // The preconditions are checked before any transaction opens. A missing surface or
            // alignment id fails fast with a message for the user.
            if (db == null) throw new ArgumentNullException("db");
            if (durum == null) throw new ArgumentNullException("durum");
            if (durum.YuzeyId.IsNull) throw new InvalidOperationException("Önce arazi yüzeyini seçin.");
            if (durum.EksenId.IsNull) throw new InvalidOperationException("Önce akarsu eksenini seçin.");

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The ids can point at objects that have since been erased or replaced by another
                // type. The `as` casts turn that into null, which the next checks report.
                TinSurface surface = tr.GetObject(durum.YuzeyId, OpenMode.ForRead) as TinSurface;
                Alignment alignment = tr.GetObject(durum.EksenId, OpenMode.ForRead) as Alignment;

                if (surface == null) throw new InvalidOperationException("Seçili yüzey artık geçerli değil.");
                if (alignment == null) throw new InvalidOperationException("Seçili eksen artık geçerli değil.");

                // Direction is estimated before sampling, so the start and end elevations and the
                // direction flag in `durum` are already updated when the records are synced.
                AkisYonunuTahminEt(surface, alignment, durum);

                List<double> stationlar = _1E1AkarsuAdaptifKesitPlanlayici.Planla(alignment, durum.Ayarlar);

                List<_1E1AkarsuKesiti> kesitler = new List<_1E1AkarsuKesiti>(stationlar.Count);

                foreach (double km in stationlar)
                {
                    _1E1AkarsuKesiti kesit = KesitOrnekle(surface, alignment, km, durum.Ayarlar);
                    // Thalweg and bank detection runs on each section as soon as it is sampled.
                    // Reach lengths wait until the list is complete.
                    _1E1AkarsuTalvegKiyiTespitMotoru.TespitEt(kesit);
                    kesitler.Add(kesit);
                }

                // Reach lengths are applied to the whole ordered list in one call, after every
                // section has been detected.
                _1E1AkarsuReachUzunlukHesaplayici.Uygula(kesitler);

                _1E1AkarsuKesitKayitService.SenkronizeEt(durum, kesitler);

                _1E1AkarsuProjeEslemeService.CalismaDurumundanProjeye(durum);

                // The commit is reached only if every step succeeds. Any exception disposes the
                // transaction without committing, and no list is returned.
                tr.Commit();
                return kesitler;
            }
        }

        public static _1E1AkarsuKesiti TekKesitYenidenKes(
            Database db,
            _1E1AkarsuCalismaDurumu durum,
            Guid kesitId,
            double km,
            bool manuelleriKoru)
        {
            if(db == null) throw new ArgumentNullException(nameof(db));
            if(durum == null) throw new ArgumentNullException(nameof(durum));
            if(durum.YuzeyId.IsNull) throw new InvalidOperationException("Önce arazi yüzeyini seçin.");
            if(durum.EksenId.IsNull) throw new InvalidOperationException("Önce akarsu eksenini seçin.");
            if(durum.OnizlemeKesitleri == null || durum.OnizlemeKesitleri.Count == 0)
                throw new InvalidOperationException("Tek kesit yeniden kesmeden önce kesit önizlemesi oluşturulmalıdır.");

            _1E1AkarsuProjeEslemeService.GarantiyeAl(durum);
            _1E1AkarsuReach reach = _1E1AkarsuProjeEslemeService.AktifReach(durum);

            // `&&` binds tighter than `||`. A record matching `kesitId` is taken from any reach. A
            // station match within 0.0001 counts only in the active reach.
            _1E1AkarsuKesitKaydi kayit = durum.Proje.Kesitler.FirstOrDefault(x =>
                x.Id == kesitId || x.ReachId == reach.Id && Math.Abs(x.CivilStation - km) <= 0.0001);

            // When manual picks are not kept, the left bank, thalweg and right bank manual flags
            // on the stored record are cleared. With `manuelleriKoru` true they stay as they are.
            if(!manuelleriKoru && kayit != null)
            {
                kayit.SolKiyiManuel = false;
                kayit.TalvegManuel = false;
                kayit.SagKiyiManuel = false;
            }

            _1E1AkarsuKesiti yeniKesit;
            using(Transaction tr = db.TransactionManager.StartTransaction())
            {
                TinSurface surface = tr.GetObject(durum.YuzeyId, OpenMode.ForRead) as TinSurface;
                Alignment alignment = tr.GetObject(durum.EksenId, OpenMode.ForRead) as Alignment;
                if(surface == null) throw new InvalidOperationException("Seçili yüzey artık geçerli değil.");
                if(alignment == null) throw new InvalidOperationException("Seçili eksen artık geçerli değil.");
                // The station must lie inside the alignment range, allowing a 1e-7 tolerance at
                // both ends.
                if(km < alignment.StartingStation - 0.0000001 || km > alignment.EndingStation + 0.0000001)
                    throw new InvalidOperationException("Kesit station değeri aktif Alignment aralığı dışında.");

                yeniKesit = KesitOrnekle(surface, alignment, km, durum.Ayarlar);
                _1E1AkarsuTalvegKiyiTespitMotoru.TespitEt(yeniKesit);
                tr.Commit();
            }

            // The preview entry is matched by id or by station within 0.0001. If neither matches,
            // the freshly sampled section is discarded and an exception is thrown.
            int index = durum.OnizlemeKesitleri.FindIndex(x => x.KesitId == kesitId || Math.Abs(x.Km - km) <= 0.0001);
            if(index < 0)
                throw new InvalidOperationException("Yeniden kesilecek kesit aktif runtime listesinde bulunamadı.");

            durum.OnizlemeKesitleri[index] = yeniKesit;
            _1E1AkarsuKesitKayitService.SenkronizeEt(durum, durum.OnizlemeKesitleri);
            _1E1AkarsuProjeEslemeService.CalismaDurumundanProjeye(durum);
            // The section list changed, so the model is flagged as no longer current.
            durum.ModelGuncel = false;
            return durum.OnizlemeKesitleri[index];
        }

        /// <summary>
        /// Walks offsets from minus the left width to plus the right width in steps of the sample
        /// spacing, with all three values at least 0.1. The last step is clamped to the right edge.
        /// Example: left 2, right 5, step 3 gives offsets -2, 1, 4, then 7, which is clamped to 5
        /// and ends the walk.
        /// </summary>
        private static _1E1AkarsuKesiti KesitOrnekle(TinSurface surface, Alignment alignment, double km, _1E1AkarsuAyarlar ayarlar)
        {
            _1E1AkarsuKesiti kesit = new _1E1AkarsuKesiti
            {
                Km = km
            };

            double solGenislik = Math.Max(0.1, ayarlar.SolGenislik);
            double sagGenislik = Math.Max(0.1, ayarlar.SagGenislik);
            double aralik = Math.Max(0.1, ayarlar.YuzeyOrnekAraligi);

            double offset = -solGenislik;

            // The bound allows one step past the right width, so the right edge itself is always
            // tried even when the spacing does not divide the width evenly.
            while (offset < sagGenislik + aralik - 0.0000001)
            {
                double localOffset = Math.Min(sagGenislik, offset);

                if (offset < 0.0)
                {
                    localOffset = Math.Max(-solGenislik, offset);
                }

                double x = 0.0;
                double y = 0.0;

                try
                {
                    // If the alignment cannot place this station and offset, the point is skipped
                    // entirely and the walk moves on.
                    alignment.PointLocation(km, localOffset, ref x, ref y);
                }
                catch
                {
                    offset += aralik;
                    continue;
                }

                // A point starts with NaN elevation and `Yuzeyde` false. It stays that way when
                // the surface lookup fails, and it is still added to the section.
                _1E1AkarsuKesitNoktasi nokta = new _1E1AkarsuKesitNoktasi
                {
                    Offset = localOffset,
                    X = x,
                    Y = y,
                    Kot = double.NaN,
                    Yuzeyde = false
                };

                try
                {
                    nokta.Kot = surface.FindElevationAtXY(x, y);
                    nokta.Yuzeyde = true;
                }
                catch
                {
                }

                kesit.Noktalar.Add(nokta);

                // Once the right-edge point has been added, the walk stops.
                if (Math.Abs(localOffset - sagGenislik) < 0.00000001)
                {
                    break;
                }

                offset += aralik;
            }

            return kesit;
        }

        /// <summary>
        /// Reads the surface elevation on the centreline near each end of the alignment, inset by
        /// 0.2% of its length. The inset is at least 0.25 and at most 10% of the length (or 0.25 if
        /// larger). Example: a 1000-long alignment gives min(max(0.25, 2), max(0.25, 100)) = 2.
        /// </summary>
        private static void AkisYonunuTahminEt(TinSurface surface, Alignment alignment, _1E1AkarsuCalismaDurumu durum)
        {
            double aralik = alignment.EndingStation - alignment.StartingStation;

            double kontrolMesafesi = Math.Min(
                Math.Max(0.25, aralik * 0.002),
                Math.Max(0.25, aralik * 0.1));

            // The probe stations are clamped so they never leave the alignment range. This also
            // holds for very short alignments.
            double baslangicStation = Math.Min(alignment.EndingStation, alignment.StartingStation + kontrolMesafesi);
            double bitisStation = Math.Max(alignment.StartingStation, alignment.EndingStation - kontrolMesafesi);

            double x1 = 0.0;
            double y1 = 0.0;
            double x2 = 0.0;
            double y2 = 0.0;

            // These calls are not guarded. A failure here propagates out of `AnalizEt`.
            alignment.PointLocation(baslangicStation, 0.0, ref x1, ref y1);
            alignment.PointLocation(bitisStation, 0.0, ref x2, ref y2);

            double kot1 = double.NaN;
            double kot2 = double.NaN;

            try
            {
                kot1 = surface.FindElevationAtXY(x1, y1);
            }
            catch
            {
            }

            try
            {
                kot2 = surface.FindElevationAtXY(x2, y2);
            }
            catch
            {
            }

            durum.EksenBaslangicKotu = kot1;
            durum.EksenBitisKotu = kot2;

            // A direction set by the user is never overwritten. Otherwise the flow is marked
            // reversed when the start is lower than the end. Equal elevations leave it in axis
            // direction.
            if (!durum.AkisKullaniciTarafindanBelirlendi && !double.IsNaN(kot1) && !double.IsNaN(kot2))
            {
                durum.AkisEkseneGoreTers = kot1 < kot2;
            }

            // If either end is off the surface, the description shows the current flag labelled
            // manual and omits elevations. The stored end elevations stay NaN.
            if (double.IsNaN(kot1) || double.IsNaN(kot2))
            {
                durum.AkisYonAciklamasi = durum.AkisEkseneGoreTers
                    ? "Eksen yönüne ters (manuel)"
                    : "Eksen yönünde (manuel)";
                return;
            }

            string yon = durum.AkisEkseneGoreTers
                ? "Eksen yönüne ters"
                : "Eksen yönünde";

            durum.AkisYonAciklamasi = string.Format(
                "{0}  |  Başlangıç: {1:0.###}  Bitiş: {2:0.###}",
                yon,
                kot1,
                kot2);
        }
    }
}
