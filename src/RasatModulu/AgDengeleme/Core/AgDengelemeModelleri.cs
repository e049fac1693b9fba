/*
 * Data model for the network adjustment. Project input types (points, observations, settings)
 * carry their defaults, alongside result, validation and pre-correction containers and a map from
 * unknowns to column indexes. The logic here is limited to constructors that start lists and
 * arrays empty, the Kopyala copy, and the message helpers of AgDogrulamaSonucu. Because the
 * constructors start collections empty rather than null, consumers can iterate them unless a
 * caller later sets them to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    /// <summary>
    /// A network to adjust: points, observations and settings. Stored inside the last-result
    /// snapshot, so it keeps public get/set properties and a parameterless constructor.
    /// </summary>
    public sealed class AgDengelemeProjesi
    {
        public string Ad { get; set; }
        public AgDengelemeModu Mod { get; set; }
        public AgHesapSenaryosu HesapSenaryosu { get; set; }
        public AgAciBirimi AciBirimi { get; set; }
        public List<AgNoktasi> Noktalar { get; set; }
        public List<AgOlcusu> Olculer { get; set; }
        public AgDengelemeAyarlari Ayarlar { get; set; }
        public List<string> DatumNoktaAdlari { get; set; }

        /// <summary>
        /// The defaults are Akilli mode, the MevcutOlculerle scenario and Grad as the angle unit.
        /// </summary>
        public AgDengelemeProjesi()
        {
            Ad = "";
            Mod = AgDengelemeModu.Akilli;
            HesapSenaryosu = AgHesapSenaryosu.MevcutOlculerle;
            AciBirimi = AgAciBirimi.Grad;
            Noktalar = new List<AgNoktasi>();
            Olculer = new List<AgOlcusu>();
            Ayarlar = new AgDengelemeAyarlari();
            DatumNoktaAdlari = new List<string>();
        }

        /// <summary>Deep copy: points, observations, settings and datum names are new objects.</summary>
        public AgDengelemeProjesi Kopyala()
        {
            // Null lists become empty lists in the copy, null elements stay null, and null
            // settings stay null. Every member of the cloned types is a value, enum or string, so
            // editing the copy's elements does not touch the original's.
            return new AgDengelemeProjesi
            {
                Ad = Ad,
                Mod = Mod,
                HesapSenaryosu = HesapSenaryosu,
                AciBirimi = AciBirimi,
                Noktalar = (Noktalar ?? new List<AgNoktasi>()).Select(x => x == null ? null : (AgNoktasi)x.MemberwiseCopy()).ToList(),
                Olculer = (Olculer ?? new List<AgOlcusu>()).Select(x => x == null ? null : (AgOlcusu)x.MemberwiseCopy()).ToList(),
                Ayarlar = Ayarlar == null ? null : (AgDengelemeAyarlari)Ayarlar.MemberwiseCopy(),
                DatumNoktaAdlari = new List<string>(DatumNoktaAdlari ?? new List<string>())
            };
        }
    }

    /// <summary>
    /// There is no constructor for the numbers: coordinates and sigmas start at 0 and Durum at its
    /// enum's default value. Aktif starts true.
    /// </summary>
    public sealed class AgNoktasi
    {
        public string Ad { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public AgNoktaDurumu Durum { get; set; }
        public double SigmaXMetre { get; set; }
        public double SigmaYMetre { get; set; }
        public bool Aktif { get; set; }
        public bool DatumNoktasi { get; set; }
        public string Kaynak { get; set; }

        public AgNoktasi()
        {
            Ad = "";
            Aktif = true;
            Kaynak = "";
        }

        /// <summary>
        /// MemberwiseClone is protected, so this internal wrapper lets Kopyala clone from outside
        /// the class.
        /// </summary>
        internal object MemberwiseCopy() { return MemberwiseClone(); }
    }

    /// <summary>
    /// Every string starts as "" rather than null, and Aktif starts true; Deger, StandartSapma and
    /// the source ids start at 0.
    /// </summary>
    public sealed class AgOlcusu
    {
        public string Id { get; set; }
        public AgOlcuTuru Tur { get; set; }
        public string Durulan { get; set; }
        public string Bakilan { get; set; }
        public string GeriBakilan { get; set; }
        public string IleriBakilan { get; set; }
        public double Deger { get; set; }
        public double StandartSapma { get; set; }
        public bool Aktif { get; set; }
        public int KaynakSetId { get; set; }
        public int KaynakPointId { get; set; }
        public string Kaynak { get; set; }
        public string Not { get; set; }

        public AgOlcusu()
        {
            Id = "";
            Durulan = "";
            Bakilan = "";
            GeriBakilan = "";
            IleriBakilan = "";
            Aktif = true;
            Kaynak = "";
            Not = "";
        }

        internal object MemberwiseCopy() { return MemberwiseClone(); }
    }

    public sealed class AgDengelemeAyarlari
    {
        public int MaksimumIterasyon { get; set; }
        public double KoordinatYakinsamaMetre { get; set; }
        public double AciYakinsamaRadyan { get; set; }
        public double GlobalTestAlfa { get; set; }
        public double MinimumRedundanz { get; set; }
        public double UyusumsuzOlcuEsigi { get; set; }
        public double UcgenAcisalIncelemeSigma { get; set; }
        public double UcgenAcisalToleransSigma { get; set; }
        public double UcgenMesafeIncelemeSigma { get; set; }
        public double UcgenMesafeToleransSigma { get; set; }
        public bool AkilliModdaSerbestOnKontrolYap { get; set; }
        public bool PasifOlculeriSonuctaGoster { get; set; }

        public AgDengelemeAyarlari()
        {
            // The defaults are 20 iterations, 0.0001 for coordinate convergence, 1e-7 for angle
            // convergence, alpha 0.05, minimum redundancy 0.3 and threshold 3.0. Each triangle
            // check has a pair of values, 2.0 and 3.0.
            MaksimumIterasyon = 20;
            KoordinatYakinsamaMetre = 0.0001;
            AciYakinsamaRadyan = 1e-7;
            GlobalTestAlfa = 0.05;
            MinimumRedundanz = 0.3;
            UyusumsuzOlcuEsigi = 3.0;
            UcgenAcisalIncelemeSigma = 2.0;
            UcgenAcisalToleransSigma = 3.0;
            UcgenMesafeIncelemeSigma = 2.0;
            UcgenMesafeToleransSigma = 3.0;
            AkilliModdaSerbestOnKontrolYap = true;
            PasifOlculeriSonuctaGoster = true;
        }

        internal object MemberwiseCopy() { return MemberwiseClone(); }
    }

    /// <summary>The live adjustment result; AgDengelemeSonucuSnapshot mirrors it field by field.</summary>
    public sealed class AgDengelemeSonucu
    {
        /// <summary>
        /// The constructor leaves SerbestOnKontrolSonucu null. GlobalTest, MatematikselModel and
        /// every list start as non-null empty objects.
        /// </summary>
        public bool Basarili { get; set; }
        public string HataMesaji { get; set; }
        public AgDengelemeModu UygulananMod { get; set; }
        public AgHesapSenaryosu HesapSenaryosu { get; set; }
        public int IterasyonSayisi { get; set; }
        public int BilinmeyenSayisi { get; set; }
        public int AktifOlcuSayisi { get; set; }
        public int SerbestlikDerecesi { get; set; }
        public int DatumDefekti { get; set; }
        public double VaryansFaktoru { get; set; }
        public double BirimAgirlikliStandartSapma { get; set; }
        public double MaksimumKoordinatDuzeltmesi { get; set; }
        public AgGlobalTestSonucu GlobalTest { get; set; }
        public List<AgNoktaSonucu> Noktalar { get; set; }
        public List<AgOlcuSonucu> Olculer { get; set; }
        public List<AgDogrulamaMesaji> Mesajlar { get; set; }
        /// <summary>
        /// This nests another result of the same type and stays null unless it is set.
        /// </summary>
        public AgDengelemeSonucu SerbestOnKontrolSonucu { get; set; }
        public List<AgUcgenKapanmaSonucu> UcgenKapanmalari { get; set; }
        public List<AgUcgenKapanmaSonucu> SenaryoSonrasiUcgenKapanmalari { get; set; }
        public List<AgOnDuzeltmeKaydi> OnDuzeltmeler { get; set; }
        public int AcisiDuzeltilenUcgenSayisi { get; set; }
        public int KenariDuzeltilenUcgenSayisi { get; set; }
        public int CiftUyusmazlikNedeniyleAtlananUcgenSayisi { get; set; }
        public AgMatematikselModelSonucu MatematikselModel { get; set; }

        public AgDengelemeSonucu()
        {
            HataMesaji = "";
            GlobalTest = new AgGlobalTestSonucu();
            Noktalar = new List<AgNoktaSonucu>();
            Olculer = new List<AgOlcuSonucu>();
            Mesajlar = new List<AgDogrulamaMesaji>();
            UcgenKapanmalari = new List<AgUcgenKapanmaSonucu>();
            SenaryoSonrasiUcgenKapanmalari = new List<AgUcgenKapanmaSonucu>();
            OnDuzeltmeler = new List<AgOnDuzeltmeKaydi>();
            MatematikselModel = new AgMatematikselModelSonucu();
        }
    }

    public sealed class AgMatematikselModelSonucu
    {
        /// <summary>
        /// Every matrix and vector starts as a zero-length array rather than null, so Length and
        /// GetLength return 0 before a solution fills them.
        /// </summary>
        public string CozumYontemi { get; set; }
        public int DatumDefekti { get; set; }
        public List<string> BilinmeyenAdlari { get; set; }
        public List<string> OlcuSatirAdlari { get; set; }
        public List<AgIterasyonModelKaydi> Iterasyonlar { get; set; }
        public double[,] TasarimMatrisiA { get; set; }
        public double[] KapanmaVektoruW { get; set; }
        public double[] AgirlikKosegeniP { get; set; }
        public double[] HesaplananOlculer { get; set; }
        public double[] ArtikVektoruV { get; set; }
        public double[,] NormalMatrisN { get; set; }
        public double[] NormalSagTarafN { get; set; }
        public double[,] IcKisitMatrisiG { get; set; }
        public double[,] KktMatrisi { get; set; }
        public double[,] BilinmeyenKofaktorMatrisiQxx { get; set; }

        public AgMatematikselModelSonucu()
        {
            CozumYontemi = "";
            BilinmeyenAdlari = new List<string>();
            OlcuSatirAdlari = new List<string>();
            Iterasyonlar = new List<AgIterasyonModelKaydi>();
            TasarimMatrisiA = new double[0, 0];
            KapanmaVektoruW = new double[0];
            AgirlikKosegeniP = new double[0];
            HesaplananOlculer = new double[0];
            ArtikVektoruV = new double[0];
            NormalMatrisN = new double[0, 0];
            NormalSagTarafN = new double[0];
            IcKisitMatrisiG = new double[0, 0];
            KktMatrisi = new double[0, 0];
            BilinmeyenKofaktorMatrisiQxx = new double[0, 0];
        }
    }

    /// <summary>
    /// There is no constructor, so every array here is null until it is assigned.
    /// </summary>
    public sealed class AgIterasyonModelKaydi
    {
        public int IterasyonNo { get; set; }
        public double MaksimumKoordinatDuzeltmesi { get; set; }
        public double MaksimumYoneltmeDuzeltmesiRadyan { get; set; }
        public double[] DuzeltmeVektoru { get; set; }
        public double[] KapanmaVektoru { get; set; }
        public double[,] NormalMatris { get; set; }
        public double[] NormalSagTaraf { get; set; }
    }

    /// <summary>
    /// There is no constructor, so Ad is null until set. The coordinate table treats SigmaX, SigmaY
    /// and both ellipse semi-axes as metres and multiplies them by 1000.
    /// </summary>
    public sealed class AgNoktaSonucu
    {
        public string Ad { get; set; }
        public double IlkX { get; set; }
        public double IlkY { get; set; }
        public double DengeliX { get; set; }
        public double DengeliY { get; set; }
        public double DuzeltmeX { get; set; }
        public double DuzeltmeY { get; set; }
        public double SigmaX { get; set; }
        public double SigmaY { get; set; }
        public double KovaryansXY { get; set; }
        public double ElipsBuyukYariEksen { get; set; }
        public double ElipsKucukYariEksen { get; set; }
        public double ElipsYonRadyan { get; set; }
        public AgNoktaDurumu Durum { get; set; }
    }

    public sealed class AgOlcuSonucu
    {
        public string Id { get; set; }
        public AgOlcuTuru Tur { get; set; }
        public string Durulan { get; set; }
        public string Bakilan { get; set; }
        public string GeriBakilan { get; set; }
        public string IleriBakilan { get; set; }
        public double OlculenDeger { get; set; }
        public double HesaplananDeger { get; set; }
        public double DengeliDeger { get; set; }
        public double Artik { get; set; }
        public double ArtikGosterimDegeri { get; set; }
        public double StandartlastirilmisArtik { get; set; }
        public double Redundanz { get; set; }
        public double MinimumBelirlenebilirHata { get; set; }
        public bool Aktif { get; set; }
        public bool Supheli { get; set; }
        public bool DusukRedundanz { get; set; }
        public string Kaynak { get; set; }
        public string Not { get; set; }
    }

    /// <summary>
    /// Only Aciklama is set by the constructor; the numbers start at 0 and both flags start false.
    /// </summary>
    public sealed class AgGlobalTestSonucu
    {
        public double Alfa { get; set; }
        public int SerbestlikDerecesi { get; set; }
        public double TestDegeri { get; set; }
        public double AltSinir { get; set; }
        public double UstSinir { get; set; }
        public bool Uygulanabildi { get; set; }
        public bool Gecti { get; set; }
        public string Aciklama { get; set; }

        public AgGlobalTestSonucu()
        {
            Aciklama = "";
        }
    }

    public sealed class AgDogrulamaMesaji
    {
        public AgMesajSeviyesi Seviye { get; set; }
        public string Kod { get; set; }
        public string Mesaj { get; set; }
        public string IlgiliNokta { get; set; }
        public string IlgiliOlcuId { get; set; }
    }

    public sealed class AgDogrulamaSonucu
    {
        public List<AgDogrulamaMesaji> Mesajlar { get; set; }
        public List<AgUcgenKapanmaSonucu> UcgenKapanmalari { get; set; }

        /// <summary>
        /// Both flags scan Mesajlar on every read. A null element, or Mesajlar set to null, makes
        /// them throw.
        /// </summary>
        public bool HataVar { get { return Mesajlar.Any(x => x.Seviye == AgMesajSeviyesi.Hata); } }
        public bool UyariVar { get { return Mesajlar.Any(x => x.Seviye == AgMesajSeviyesi.Uyari); } }

        public AgDogrulamaSonucu()
        {
            Mesajlar = new List<AgDogrulamaMesaji>();
            UcgenKapanmalari = new List<AgUcgenKapanmaSonucu>();
        }

        /// <summary>
        /// Ekle always adds a new, non-null message; the point and observation id default to null.
        /// </summary>
        public void Ekle(AgMesajSeviyesi seviye, string kod, string mesaj, string ilgiliNokta = null, string ilgiliOlcuId = null)
        {
            Mesajlar.Add(new AgDogrulamaMesaji { Seviye = seviye, Kod = kod, Mesaj = mesaj, IlgiliNokta = ilgiliNokta, IlgiliOlcuId = ilgiliOlcuId });
        }
    }

    public sealed class AgOnDuzeltmeSonucu
    {
        public AgHesapSenaryosu Senaryo { get; set; }
        public AgDengelemeProjesi SenaryoProjesi { get; set; }
        public List<AgOnDuzeltmeKaydi> Duzeltmeler { get; set; }
        public List<AgUcgenKapanmaSonucu> SonrakiUcgenKapanmalari { get; set; }
        public int AcisiDuzeltilenUcgenSayisi { get; set; }
        public int KenariDuzeltilenUcgenSayisi { get; set; }
        public int CiftUyusmazlikNedeniyleAtlananUcgenSayisi { get; set; }
        public int DuzeltilenAciOlcusuSayisi { get; set; }
        public int DuzeltilenMesafeOlcusuSayisi { get; set; }

        /// <summary>
        /// SenaryoProjesi is left null; only the two lists start empty, and the counts start at 0.
        /// </summary>
        public AgOnDuzeltmeSonucu()
        {
            Duzeltmeler = new List<AgOnDuzeltmeKaydi>();
            SonrakiUcgenKapanmalari = new List<AgUcgenKapanmaSonucu>();
        }
    }

    /// <summary>
    /// There is no constructor, so every string here is null until set.
    /// </summary>
    public sealed class AgOnDuzeltmeKaydi
    {
        public string OlcuId { get; set; }
        public string Ucgenler { get; set; }
        public AgOlcuTuru OlcuTuru { get; set; }
        public string Durulan { get; set; }
        public string Bakilan { get; set; }
        public string GeriBakilan { get; set; }
        public string IleriBakilan { get; set; }
        public double HamDeger { get; set; }
        public double SenaryoDegeri { get; set; }
        public double Duzeltme { get; set; }
        public double StandartSapma { get; set; }
        public double DuzeltmeSigma { get; set; }
        public string Birim { get; set; }
        public string Gerekce { get; set; }
    }

    /// <summary>Column index of each unknown: X and Y per point, one orientation per station.</summary>
    internal sealed class AgBilinmeyenHaritasi
    {
        /// <summary>
        /// Names are compared case-insensitively in all three maps, so "A1" and "a1" share an
        /// index.
        /// </summary>
        public Dictionary<string, int> XIndex { get; private set; }
        public Dictionary<string, int> YIndex { get; private set; }
        public Dictionary<string, int> YoneltmeIndex { get; private set; }
        /// <summary>
        /// Boyut is set by the caller and is not computed from the dictionaries.
        /// </summary>
        public int Boyut { get; set; }

        public AgBilinmeyenHaritasi()
        {
            XIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            YIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            YoneltmeIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
