/*
 * Checks a river working state before 1D hydraulic analysis and returns its findings as messages
 * at three levels: Hata, Uyari and Bilgi. Dogrula calls GarantiyeAl first, then reads the project
 * and the active reach. It then runs its checks in a fixed order: surface and alignment, preview
 * sections, Manning sets, active flow scenarios with their boundary conditions, station
 * duplicates, and finally notes on the plan, network, structures and schema. Each finding is
 * appended through one of the three private helpers, and no check stops the others except a null
 * state. MODEL_OK is added last, and only when no Hata-level message was collected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.Moduller._1E1Akarsu.Domain.Validation;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    internal static class _1E1AkarsuModelDogrulamaService
    {
        public static List<_1E1AkarsuDogrulamaMesaji> Dogrula(_valmeTia.Moduller._1E1Akarsu.Models._1E1AkarsuCalismaDurumu d)
        {
            var sonuc = new List<_1E1AkarsuDogrulamaMesaji>();
            // A null state yields a list holding only PROJE_YOK; none of the other checks run.
            if (d == null) { Hata(sonuc, "PROJE_YOK", "Akarsu çalışma durumu bulunamadı."); return sonuc; }
            // Runs before d.Proje and AktifReach are read, so both see whatever state this call
            // leaves behind.
            _1E1AkarsuProjeEslemeService.GarantiyeAl(d);
            var p = d.Proje;
            var aktifReach = _1E1AkarsuProjeEslemeService.AktifReach(d);
            if (d.YuzeyId.IsNull) Hata(sonuc, "YÜZEY_YOK", "Arazi TIN Surface seçilmedi.");
            if (aktifReach == null) Hata(sonuc, "REACH_YOK", "Aktif Reach bulunamadı.");
            else if (string.IsNullOrWhiteSpace(aktifReach.AlignmentHandle)) Hata(sonuc, "EKSEN_YOK", aktifReach.Ad + " için Alignment seçilmedi.", aktifReach.Id);

            // Only sections marked Gecerli count, and a null list counts as zero. For example, one
            // valid and four invalid sections give 1, which raises KESİT_AZ.
            int noktaSayisi = d.OnizlemeKesitleri == null ? 0 : d.OnizlemeKesitleri.Count(x => x.Gecerli);
            // When there is no active reach, the message carries a null reach id instead of
            // failing.
            if (noktaSayisi < 2) Hata(sonuc, "KESİT_AZ", "1D hidrolik analiz için en az iki geçerli kesit gerekir.", aktifReach == null ? (Guid?)null : aktifReach.Id);

            if (d.OnizlemeKesitleri != null) foreach (var k in d.OnizlemeKesitleri.Where(x => x.Gecerli))
                {
                    // The comparisons are strict, so a thalweg offset equal to a bank offset (left
                    // 10, thalweg 10) is reported.
                    if (!(k.EtkinSolKiyiOffset < k.EtkinTalvegOffset && k.EtkinTalvegOffset < k.EtkinSagKiyiOffset)) Hata(sonuc, "BANK_SIRASI", "Sol kıyı < talveg < sağ kıyı sırası sağlanmıyor.", aktifReach == null ? (Guid?)null : aktifReach.Id, k.Km);
                    // At least three points flagged Yuzeyde are needed; a null point list is
                    // treated the same as too few.
                    if (k.Noktalar == null || k.Noktalar.Count(x => x.Yuzeyde) < 3) Hata(sonuc, "KESİT_NOKTA", "Kesitte yeterli yüzey noktası yok.", aktifReach == null ? (Guid?)null : aktifReach.Id, k.Km);
                    // Zero lengths pass; only a negative LOB, channel or ROB length is reported.
                    if (k.SonrakiKesiteUzunluklar != null && (k.SonrakiKesiteUzunluklar.SolOverbank < 0 || k.SonrakiKesiteUzunluklar.Kanal < 0 || k.SonrakiKesiteUzunluklar.SagOverbank < 0)) Hata(sonuc, "REACH_UZUNLUK", "LOB / Channel / ROB uzunluklarında negatif değer var.", aktifReach == null ? (Guid?)null : aktifReach.Id, k.Km);
                }

            foreach (var pz in p.PuruzlulukSetleri)
            {
                // A zero n triggers both this error and the range warning below, since 0 is also
                // under 0.005.
                if (pz.SolN <= 0 || pz.KanalN <= 0 || pz.SagN <= 0) Hata(sonuc, "MANNING_0", pz.Ad + " Manning değerlerinden biri sıfır veya negatif.");
                if (pz.SolN < 0.005 || pz.SolN > 0.3 || pz.KanalN < 0.005 || pz.KanalN > 0.3 || pz.SagN < 0.005 || pz.SagN > 0.3) Uyari(sonuc, "MANNING_ARALIK", pz.Ad + " içinde alışılmadık Manning n değeri var; kullanıcı girdisini kontrol edin.");
            }

            // Only the first analysis plan is used for the boundary and flow-regime checks.
            var plan = p.AnalizPlanlari.FirstOrDefault();
            foreach (var debi in p.DebiSenaryolari.Where(x => x.Aktif))
            {
                // Without an active reach, every flow-scenario check is skipped.
                if (aktifReach == null) continue;
                double q = debi.ReachDebisi(aktifReach.Id);
                if (q <= 0) Uyari(sonuc, "DEBİ_YOK", debi.Ad + " için " + aktifReach.Ad + " debisi girilmemiş.", aktifReach.Id);
                if (debi.ReachIciDebiDegisiyor(aktifReach.Id)) Uyari(sonuc, "DEBİ_İÇİ_DEĞİŞKEN", debi.Ad + " içinde aynı Reach üzerinde birden fazla başlangıç-km debi ataması var. Veri modeli bunu saklar; V02.3 steady solver lateral/değişken-Q çözümünü henüz etkinleştirmez.", aktifReach.Id);
                // Without a plan, the boundary-condition checks are skipped, but the flow warnings
                // above have already been added.
                if (plan == null) continue;
                var sinir = _1E1AkarsuSinirKosuluResolver.Coz(p, plan, debi, aktifReach.Id);
                if (sinir == null) { Hata(sonuc, "SINIR_YOK", debi.Ad + " için gerekli sınır koşulu bulunamadı.", aktifReach.Id); continue; }
                if (sinir.Tip == _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics._1E1AkarsuSinirKosuluTipi.NormalDepth && sinir.EnerjiEgimi <= 0) Hata(sonuc, "NORMAL_EĞİM", debi.Ad + " Normal Depth sınırı için enerji eğimi sıfırdan büyük olmalıdır.", aktifReach.Id);
                if (sinir.Tip == _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics._1E1AkarsuSinirKosuluTipi.RatingCurve)
                {
                    if (sinir.RatingCurve == null || sinir.RatingCurve.Count < 2) Hata(sonuc, "QH_AZ", debi.Ad + " Q-H eğrisi için en az iki nokta gerekir.", aktifReach.Id);
                    else
                    {
                        // Sorting by Debi means the only way to break strict increase is an equal
                        // Q within 1e-12. Each offending adjacent pair adds its own message, so Q
                        // values 5, 5, 5 give two QH_Q_SIRA errors.
                        var siralı = sinir.RatingCurve.OrderBy(x => x.Debi).ToList();
                        for (int i = 1; i < siralı.Count; i++)
                        {
                            if (siralı[i].Debi <= siralı[i - 1].Debi + 1e-12) Hata(sonuc, "QH_Q_SIRA", debi.Ad + " Q-H eğrisinde Q değerleri kesin artan olmalıdır.", aktifReach.Id);
                            // A falling stage only warns, and drops smaller than 1e-9 are ignored.
                            if (siralı[i].SuKotu < siralı[i - 1].SuKotu - 1e-9) Uyari(sonuc, "QH_H_SIRA", debi.Ad + " Q-H eğrisinde artan debide su kotu azalıyor.", aktifReach.Id);
                        }
                    }
                }
            }

            if (aktifReach != null)
            {
                // Sorting by CivilStation lets neighbour comparisons find duplicates. RiverStation
                // is also compared only between these neighbours, so equal river stations on
                // sections that are not adjacent go unreported.
                var reachKesitleri = p.Kesitler.Where(x => x.ReachId == aktifReach.Id && x.Aktif).OrderBy(x => x.CivilStation).ToList();
                for (int i = 1; i < reachKesitleri.Count; i++)
                {
                    if (Math.Abs(reachKesitleri[i].CivilStation - reachKesitleri[i - 1].CivilStation) < 0.00001) Hata(sonuc, "KESİT_STATION_DUP", "Aynı Reach üzerinde yinelenen Civil Station kesit kaydı var.", aktifReach.Id, reachKesitleri[i].CivilStation);
                    if (Math.Abs(reachKesitleri[i].RiverStation - reachKesitleri[i - 1].RiverStation) < 1e-8) Uyari(sonuc, "RIVER_STATION_DUP", "Aynı River Station değerine sahip iki aktif kesit var.", aktifReach.Id, reachKesitleri[i].CivilStation);
                }
            }

            // Only the Mixed regime of the first plan produces this warning.
            if (plan != null && plan.AkisRejimi == _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics._1E1AkarsuAkisRejimi.Mixed)
                Uyari(sonuc, "MIXED_KİLİTLİ", "Mixed-flow geçiş çözümü mimaride ayrıldı ancak doğrulanmış sayısal solver henüz etkin değil.");
            if (p.Ag.Reachler.Count > 1) Bilgi(sonuc, "MULTI_REACH", p.Ag.Reachler.Count + " Reach tanımlı. V02.3 her Reach'i bağımsız 1D steady olarak çözebilir.");
            if (p.Ag.Junctionlar.Count > 0)
            {
                // Each active scenario is checked against every junction result, and one warning
                // is added per unbalanced junction.
                foreach (var debi in p.DebiSenaryolari.Where(x => x.Aktif))
                    foreach (var j in _1E1AkarsuJunctionDebiService.KontrolEt(p, debi)) if (!j.Dengeli)
                            Uyari(sonuc, "JUNCTION_Q_FARK", debi.Ad + " / " + j.JunctionAdi + " debi sürekliliği farkı = " + j.Fark.ToString("0.###") + " m³/s.");
                // Added whenever any junction exists, even if all flows balance.
                Uyari(sonuc, "JUNCTION_KUPLAJ", "Junction debi sürekliliği V02.3'te kontrol edilir; tam enerji/momentum kuplajı doğrulanmış solver'a henüz dahil değildir.");
            }
            if (p.Yapilar.Any(x => x.Aktif)) Uyari(sonuc, "YAPI_KUPLAJ", "Aktif hidrolik yapı tanımları var. Bridge/Culvert/Weir sayısal etkileri ana 1D solver'a henüz dahil edilmez.");
            if (p.SchemaVersion != 3) Uyari(sonuc, "SCHEMA", "Proje veri şeması V3 değil; kayıt sırasında migration uygulanacaktır.");
            // Warnings and Bilgi messages do not block MODEL_OK; only a Hata-level message does.
            if (!sonuc.Any(x => x.Seviye == _1E1AkarsuDogrulamaSeviyesi.Hata)) Bilgi(sonuc, "MODEL_OK", "Temel geometri/hidrolik veri kontrollerinde engelleyici hata bulunmadı.");
            return sonuc;
        }
        /// <summary>
        /// The three helpers differ only in the Seviye they set; reach id and km stay null unless
        /// the caller passes them.
        /// </summary>
        private static void Bilgi(List<_1E1AkarsuDogrulamaMesaji> a, string kod, string mesaj, Guid? r = null, double? km = null) { a.Add(new _1E1AkarsuDogrulamaMesaji { Seviye = _1E1AkarsuDogrulamaSeviyesi.Bilgi, Kod = kod, Mesaj = mesaj, ReachId = r, Km = km }); }
        private static void Uyari(List<_1E1AkarsuDogrulamaMesaji> a, string kod, string mesaj, Guid? r = null, double? km = null) { a.Add(new _1E1AkarsuDogrulamaMesaji { Seviye = _1E1AkarsuDogrulamaSeviyesi.Uyari, Kod = kod, Mesaj = mesaj, ReachId = r, Km = km }); }
        private static void Hata(List<_1E1AkarsuDogrulamaMesaji> a, string kod, string mesaj, Guid? r = null, double? km = null) { a.Add(new _1E1AkarsuDogrulamaMesaji { Seviye = _1E1AkarsuDogrulamaSeviyesi.Hata, Kod = kod, Mesaj = mesaj, ReachId = r, Km = km }); }
    }
}
