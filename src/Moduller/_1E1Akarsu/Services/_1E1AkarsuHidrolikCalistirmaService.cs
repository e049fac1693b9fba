/*
 * Runs one hydraulic analysis for a scenario on the active working state. It builds a snapshot,
 * calls the analysis engine with no progress reporter and no cancellation, and grades quality only
 * if the run succeeded. It then replaces any earlier result for the same scenario and reach, and
 * notifies the dependency manager.
 */
using _valmeTia.Moduller._1E1Akarsu.Application;
using _valmeTia.Moduller._1E1Akarsu.Domain.Quality;
using _valmeTia.Moduller._1E1Akarsu.Domain.Results;
using _valmeTia.Moduller._1E1Akarsu.Hydraulics;
using _valmeTia.Moduller._1E1Akarsu.Models;
using _valmeTia.Moduller._1E1Akarsu.Quality;
using System;
using System.Threading;

namespace _valmeTia.Moduller._1E1Akarsu.Services
{
    internal static class _1E1AkarsuHidrolikCalistirmaService
    {
        public static _1E1AkarsuSonucSeti Hesapla(_1E1AkarsuCalismaDurumu d, Guid senaryoId)
        {
            if(d == null) throw new ArgumentNullException(nameof(d));

            _1E1AkarsuHidrolikSnapshot snapshot = _1E1AkarsuSnapshotBuilder.Olustur(d, senaryoId);

            _1E1AkarsuSonucSeti sonuc = _1E1AkarsuHidrolikAnalizMotoru.Hesapla(
                snapshot.Kesitler,
                snapshot.ReachId,
                snapshot.Senaryo,
                snapshot.Plan,
                null,
                CancellationToken.None);

            if(sonuc.Basarili)
            {
                sonuc.KaliteMesajlari = _1E1AkarsuSonucKaliteMotoru.Degerlendir(snapshot.Kesitler, sonuc, d.Proje.KaliteAyarlari);
                // Warning and error counts come from the quality messages. On a failed run they
                // are left untouched.
                sonuc.UyariSayisi = sonuc.KaliteMesajlari.FindAll(x => x.Seviye == _1E1AkarsuKaliteSeviyesi.Uyari).Count;
                sonuc.HataSayisi = sonuc.KaliteMesajlari.FindAll(x => x.Seviye == _1E1AkarsuKaliteSeviyesi.Hata).Count;
            }

            // A failed result is stored too, replacing the previous one for this scenario and
            // reach.
            d.Proje.SonucSetleri.RemoveAll(x => x.SenaryoId == senaryoId && x.ReachId == snapshot.ReachId);
            d.Proje.SonucSetleri.Add(sonuc);
            _1E1AkarsuBagimlilikYoneticisi.AnalizTamamlandi(d.Proje, snapshot.ReachId, senaryoId);

            return sonuc;
        }
    }
}
