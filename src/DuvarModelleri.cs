using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace _valmeTia
{
    /// <summary>The wall route: an alignment or a polyline with the Km range used.</summary>
    internal sealed class DuvarGuzergahTanimi
    {
        public ObjectId Id;
        public string Ad = "";
        public DuvarGuzergahTipi Tip = DuvarGuzergahTipi.Yok;
        public double BaslangicKm;
        public double BitisKm;
        public bool Gecerli => Tip != DuvarGuzergahTipi.Yok && !Id.IsNull && BitisKm > BaslangicKm;
    }

    /// <summary>A side target the foundation reaches to (alignment, polyline or 3D polyline).</summary>
    internal sealed class DuvarYatayHedefTanimi
    {
        public ObjectId Id;
        public string Ad = "";
        public DuvarYatayHedefTipi Tip = DuvarYatayHedefTipi.Yok;
        public override string ToString() => Tip == DuvarYatayHedefTipi.Yok ? "-" : Tip + ": " + Ad;
    }

    /// <summary>A wall type section saved as a block.</summary>
    internal sealed class DuvarTipKesitBilgisi
    {
        public string BlockName = "";
        public override string ToString() => BlockName;
    }

    /// <summary>The design rules: top reference, minimum heights and covers, step and slope limits, panel (ano) widths.</summary>
    internal sealed class DuvarKriterleri
    {
        public DuvarUstKotReferansi UstKotReferansi = DuvarUstKotReferansi.YuksekOlan;
        public double MinPerdeYuzeyUstu = 0.5;
        public double MinPerdeKademe;
        public double MaxPerdeKademe = 9999;
        public double MinPerdeEgitimYuzde;
        public double MaxPerdeEgitimYuzde = 10;
        public double MinTemelOrtu = 1.0;
        public double MinTemelKademe;
        public double MaxTemelKademe = 9999;
        public double MinAnoGenisligi = 5;
        public double TercihAnoGenisligi = 10;
        public double MaxAnoGenisligi = 15;
        public double OrneklemeAraligi = 1;
        public bool KoseMiterAktif = true;

        /// <summary>Negative values become 0; the panel widths are put in order (min ≤ preferred ≤ max); the sampling interval stays positive.</summary>
        public void Normalize()
        {
            MinPerdeYuzeyUstu = Math.Max(0, MinPerdeYuzeyUstu);
            MinPerdeKademe = Math.Max(0, MinPerdeKademe);
            MaxPerdeKademe = MaxPerdeKademe <= 0 ? 9999 : Math.Max(MaxPerdeKademe, MinPerdeKademe);
            MinPerdeEgitimYuzde = Math.Max(0, MinPerdeEgitimYuzde);
            MaxPerdeEgitimYuzde = Math.Max(MaxPerdeEgitimYuzde, MinPerdeEgitimYuzde);
            MinTemelOrtu = Math.Max(0, MinTemelOrtu);
            MinTemelKademe = Math.Max(0, MinTemelKademe);
            MaxTemelKademe = MaxTemelKademe <= 0 ? 9999 : Math.Max(MaxTemelKademe, MinTemelKademe);
            MinAnoGenisligi = Math.Max(0.1, MinAnoGenisligi);
            MaxAnoGenisligi = Math.Max(MaxAnoGenisligi, MinAnoGenisligi);
            TercihAnoGenisligi = Math.Min(MaxAnoGenisligi, Math.Max(MinAnoGenisligi, TercihAnoGenisligi));
            if (OrneklemeAraligi <= 0) OrneklemeAraligi = 1;
        }
    }

    /// <summary>A wall type used for wall heights from MinH to MaxH; a lower Oncelik wins.</summary>
    internal sealed class DuvarTipKriteri
    {
        public bool Aktif = true;
        public string TipAdi = "";
        public double MinH;
        public double MaxH;
        public int Oncelik;
        public bool Uygun(double h) => Aktif && h >= MinH - 1e-9 && h <= MaxH + 1e-9;
    }

    /// <summary>One surface sample along the route.</summary>
    internal class DuvarHamOrnek
    {
        public double Km;
        public double X;
        public double Y;
        public double AraziKotu;
        public double ReferansKotu;
        public double SolTemelHedefGenisligi;
        public double SagTemelHedefGenisligi;
    }

    /// <summary>A sample with the design's required and final wall-top and foundation-top elevations.</summary>
    internal sealed class DuvarTasarimOrnegi : DuvarHamOrnek
    {
        public double GerekliPerdeUstKotu;
        public double GerekliTemelUstKotu;
        public double PerdeUstKotu;
        public double TemelUstKotu;
        public double DuvarYuksekligi;
        public string TipAdi = "";
    }

    /// <summary>A wall panel between two Km with its top and foundation elevations and the type chosen for its height range.</summary>
    internal sealed class DuvarAno
    {
        public int No;
        public double BaslangicKm;
        public double BitisKm;
        public double PerdeUstKotu;
        public double TemelUstKotu;
        public double HMin;
        public double HMax;
        public string TipAdi = "";
        public bool Manuel;
    }

    /// <summary>A level stretch of the wall top or the foundation top.</summary>
    internal sealed class DuvarKotParcasi
    {
        public double BaslangicKm;
        public double BitisKm;
        public double Kot;
    }

    internal sealed class DuvarTasarimSonucu
    {
        public DuvarKriterleri Kriterler = new DuvarKriterleri();
        public List<DuvarTasarimOrnegi> Ornekler = new List<DuvarTasarimOrnegi>();
        public List<DuvarAno> Anolar = new List<DuvarAno>();
        public List<DuvarKotParcasi> PerdeUstParcalari = new List<DuvarKotParcasi>();
        public List<DuvarKotParcasi> TemelUstParcalari = new List<DuvarKotParcasi>();
        public List<string> Uyarilar = new List<string>();
        public string DuvarAdi = "DUVAR-01";
        public DuvarGuzergahTanimi Guzergah;
        public DuvarYatayHedefTanimi SolTemelHedef;
        public DuvarYatayHedefTanimi SagTemelHedef;
        public ObjectId AraziSurfaceId;
        public ObjectId ReferansSurfaceId;
    }

    /// <summary>The excavation settings: working margin, cut slope (H:V), sampling, search distance and what to produce.</summary>
    internal sealed class DuvarKaziKriterleri
    {
        public bool GradingOlustur = true;
        public bool KaziYuzeyiOlustur = true;
        public bool KubajHesapla = true;
        public double CalismaPayi = 0.5;
        public double SevYatay = 1;
        public double SevDusey = 1;
        public double OrneklemeAraligi = 1;
        public double MaksimumGradingMesafesi = 50;
        public string KaziYuzeyAdi = "";

        public void Normalize()
        {
            CalismaPayi = Math.Max(0, CalismaPayi);
            if (SevYatay < 0) SevYatay = 0;
            if (SevDusey <= 0) SevDusey = 1;
            if (OrneklemeAraligi <= 0) OrneklemeAraligi = 1;
            if (MaksimumGradingMesafesi <= 0) MaksimumGradingMesafesi = 50;
            if (string.IsNullOrWhiteSpace(KaziYuzeyAdi)) KaziYuzeyAdi = "DUVAR_KAZI";
            if (KaziYuzeyiOlustur || KubajHesapla) GradingOlustur = true;
        }
    }

    /// <summary>The excavation and fill areas at one Km and the volumes from the previous Km (average end areas).</summary>
    internal sealed class DuvarKubajSatiri
    {
        public double Km;
        public double KaziAlani;
        public double DolguAlani;
        public double KaziHacmi;
        public double DolguHacmi;
    }

    internal sealed class DuvarKaziSonucu
    {
        public ObjectId KaziSurfaceId = ObjectId.Null;
        public double ToplamKazi;
        public double ToplamDolgu;
        public double ToplamNet;
        public List<string> Uyarilar = new List<string>();
        public List<DuvarKubajSatiri> Kubaj = new List<DuvarKubajSatiri>();
    }
}
