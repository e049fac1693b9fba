/*
 * Runs one scenario's hydraulic analysis on a thread-pool task. HesaplaAsync passes the snapshot's
 * sections, reach, scenario and plan to _1E1AkarsuHidrolikAnalizMotoru.Hesapla and turns its
 * per-section callbacks into _1E1AkarsuAnalizIlerlemesi reports. When the run succeeds, it adds
 * the result quality messages and their warning and error counts. The caller's IProgress may be
 * null, and the CancellationToken is handed both to Task.Run and to the engine.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using _valmeTia.Moduller._1E1Akarsu.Domain.Quality;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;
using _valmeTia.Moduller._1E1Akarsu.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Quality;

namespace _valmeTia.Moduller._1E1Akarsu.Application
{
    public sealed class _1E1AkarsuAnalizIlerlemesi
    {
        public int Yuzde { get; set; }
        public string SenaryoAdi { get; set; } = string.Empty;
        public int TamamlananKesit { get; set; }
        public int ToplamKesit { get; set; }
        public string Asama { get; set; } = string.Empty;
    }

    /// <summary>
    /// The form's run: the same engine as the 1E1_AKARSU_HESAPLA command (_1E1AkarsuHidrolikAnalizMotoru) and the
    /// same quality check, off the UI thread, with progress and cancellation.
    /// </summary>
    internal static class _1E1AkarsuAnalizKoordinatoru
    {
        public static Task<_1E1AkarsuSonucSeti> HesaplaAsync(_1E1AkarsuHidrolikSnapshot snapshot, _1E1AkarsuKaliteAyarlari kalite, IProgress<_1E1AkarsuAnalizIlerlemesi> ilerleme, CancellationToken iptal)
        {
            // The null check runs on the caller's thread before Task.Run, so a null snapshot
            // throws at once instead of faulting the returned task.
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            // Read once and reused in every report. A null scenario gives an empty name, and the
            // engine then returns an unsuccessful set.
            string ad = snapshot.Senaryo == null ? string.Empty : snapshot.Senaryo.Ad;
            return Task.Run(() =>
            {
                // The percentage uses integer division: 3 of 8 sections gives 100*3/8 = 37. An
                // empty section list (toplam 0) reports 100 instead of dividing by zero.
                var sonuc = _1E1AkarsuHidrolikAnalizMotoru.Hesapla(snapshot.Kesitler, snapshot.ReachId, snapshot.Senaryo, snapshot.Plan,
                    (bitti, toplam) => ilerleme?.Report(new _1E1AkarsuAnalizIlerlemesi { Yuzde = toplam == 0 ? 100 : 100 * bitti / toplam, SenaryoAdi = ad, TamamlananKesit = bitti, ToplamKesit = toplam, Asama = "Standard Step" }),
                    iptal);
                // A failed set keeps an empty message list and zero counts.
                if (sonuc.Basarili)
                {
                    sonuc.KaliteMesajlari = _1E1AkarsuSonucKaliteMotoru.Degerlendir(snapshot.Kesitler, sonuc, kalite);
                    sonuc.UyariSayisi = sonuc.KaliteMesajlari.FindAll(x => x.Seviye == _1E1AkarsuKaliteSeviyesi.Uyari).Count;
                    sonuc.HataSayisi = sonuc.KaliteMesajlari.FindAll(x => x.Seviye == _1E1AkarsuKaliteSeviyesi.Hata).Count;
                }
                // Reached whenever the engine returns, so even an unsuccessful set reports all
                // sections done. A cancellation, which the engine rethrows, ends the task without
                // this report.
                ilerleme?.Report(new _1E1AkarsuAnalizIlerlemesi { Yuzde = 100, SenaryoAdi = ad, TamamlananKesit = snapshot.Kesitler.Count, ToplamKesit = snapshot.Kesitler.Count, Asama = "Tamamlandı" });
                return sonuc;
            }, iptal);
        }
    }
}
