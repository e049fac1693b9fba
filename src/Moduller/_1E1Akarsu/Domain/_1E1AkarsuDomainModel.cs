/*
 * Declares the data types of the Akarsu module, spread over several namespaces. These are section
 * records and overrides, solver inputs and flow scenarios, the river network, dependency state,
 * structures, quality settings and messages, result sets and flood geometry, all gathered under
 * the _1E1AkarsuProjesi root. Objects point at each other through Guid ids (ReachId, SenaryoId,
 * NehirId, junction ids) rather than object references, and nothing here checks that those ids
 * match an existing object. Most lists start empty rather than null, and most Id properties start
 * as fresh Guids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// The Akarsu project model: what is stored in the DWG (Project and what it holds) and what the engines pass
// around (hydraulic inputs, results). Plain data; the services and engines hold the logic.
namespace _valmeTia.Moduller._1E1Akarsu.Domain.Geometry
{
    /// <summary>
    /// One length per subsection (left overbank, channel, right overbank), held as
    /// SonrakiKesiteUzunluklar on each hydraulic input.
    /// </summary>
    public sealed class _1E1AkarsuReachUzunluklari
    {
        public double SolOverbank { get; set; }
        public double Kanal { get; set; }
        public double SagOverbank { get; set; }
    }

    /// <summary>
    /// A special zone across a section between two offsets. The geometry calculator cuts ground
    /// pieces at its limits and asks Etkisiz whether each piece carries flow.
    /// </summary>
    public sealed class _1E1AkarsuKesitOzelBolge
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public _1E1AkarsuKesitOzelBolgeTipi Tip { get; set; }
        /// <summary>
        /// The start may be larger than the end, because Etkisiz takes the minimum and maximum of
        /// the two, and both limits are inclusive.
        /// </summary>
        public double BaslangicOffset { get; set; }
        public double BitisOffset { get; set; }
        /// <summary>
        /// When null, an active zone carries no flow at any level. When set, it carries no flow
        /// until the water level rises above it (equal still blocks). A BlockedObstruction ignores
        /// this value.
        /// </summary>
        public double? EsikKotu { get; set; }
        public string Aciklama { get; set; } = string.Empty;
        /// <summary>
        /// Inactive zones never block flow, although the geometry calculator still cuts pieces at
        /// their limits.
        /// </summary>
        public bool Aktif { get; set; } = true;
    }

    public sealed class _1E1AkarsuRiverStationAyari
    {
        /// <summary>
        /// Defaults to ReverseDistance with three decimal places.
        /// </summary>
        public _1E1AkarsuRiverStationModu Mod { get; set; } = _1E1AkarsuRiverStationModu.ReverseDistance;
        public double MansapTabanDegeri { get; set; }
        public int OndalikHane { get; set; } = 3;
    }

    /// <summary>A stored section record: the user's choices for one station of a reach.</summary>
    public sealed class _1E1AkarsuKesitKaydi
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ReachId { get; set; }
        /// <summary>
        /// Each stored value has its own Manuel flag beside it; this type only holds them.
        /// </summary>
        public double CivilStation { get; set; }
        public double RiverStation { get; set; }
        public bool RiverStationManuel { get; set; }
        public bool Aktif { get; set; } = true;
        public string Aciklama { get; set; } = string.Empty;
        /// <summary>
        /// Stamped in UTC when the object is built; this type never refreshes it.
        /// </summary>
        public DateTime SonGuncellemeUtc { get; set; } = DateTime.UtcNow;
        public bool SolKiyiManuel { get; set; }
        public double SolKiyiOffset { get; set; }
        public bool TalvegManuel { get; set; }
        public double TalvegOffset { get; set; }
        public bool SagKiyiManuel { get; set; }
        public double SagKiyiOffset { get; set; }
        /// <summary>
        /// Manning defaults are 0.035 for both overbanks and 0.030 for the channel. The hydraulic
        /// input and _1E1AkarsuPuruzlulukSeti use the same defaults.
        /// </summary>
        public double SolN { get; set; } = 0.035;
        public bool SolNManuel { get; set; }
        public double KanalN { get; set; } = 0.030;
        public bool KanalNManuel { get; set; }
        public double SagN { get; set; } = 0.035;
        public bool SagNManuel { get; set; }
        /// <summary>
        /// Contraction 0.1 and expansion 0.3, the same defaults as the plan and the hydraulic
        /// input; they end up as cc and ce in the energy-loss formula.
        /// </summary>
        public double ContractionCoefficient { get; set; } = 0.1;
        public bool ContractionManuel { get; set; }
        public double ExpansionCoefficient { get; set; } = 0.3;
        public bool ExpansionManuel { get; set; }
        public double Lob { get; set; }
        public bool LobManuel { get; set; }
        public double KanalUzunluk { get; set; }
        public bool KanalUzunlukManuel { get; set; }
        public double Rob { get; set; }
        public bool RobManuel { get; set; }
        public List<_1E1AkarsuKesitOzelBolge> OzelBolgeler { get; set; } = new List<_1E1AkarsuKesitOzelBolge>();
    }

    public sealed class _1E1AkarsuKesitOverride
    {
        /// <summary>
        /// No initializer, unlike the other records, so Id is Guid.Empty until assigned.
        /// </summary>
        public Guid Id { get; set; }
        public Guid ReachId { get; set; }
        public double Km { get; set; }
        public bool SolKiyiManuel { get; set; }
        public bool TalvegManuel { get; set; }
        public bool SagKiyiManuel { get; set; }
        public double SolKiyiOffset { get; set; }
        public double TalvegOffset { get; set; }
        public double SagKiyiOffset { get; set; }
        public List<_1E1AkarsuKesitOzelBolge> OzelBolgeler { get; set; } = new List<_1E1AkarsuKesitOzelBolge>();
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics
{
    using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;

    public sealed class _1E1AkarsuHidrolikNokta
    {
        /// <summary>
        /// Horizontal position across the section; Kot is the ground elevation there.
        /// </summary>
        public double Offset { get; set; }
        public double Kot { get; set; }
    }

    /// <summary>One cross-section as the solver sees it (offsets across, left to right).</summary>
    public sealed class _1E1AkarsuKesitHidrolikGirdisi
    {
        public Guid Id { get; set; }
        public Guid ReachId { get; set; }
        public double Km { get; set; }
        /// <summary>
        /// The geometry calculator assigns a piece by its midpoint: left of SolKiyiOffset is the
        /// left overbank, right of SagKiyiOffset is the right overbank, anything else is the
        /// channel. The channel therefore receives pieces only when SolKiyiOffset ≤ SagKiyiOffset.
        /// </summary>
        public double SolKiyiOffset { get; set; }
        public double TalvegOffset { get; set; }
        public double SagKiyiOffset { get; set; }
        public double TalvegKotu { get; set; }
        /// <summary>
        /// A subsection whose n is 0 or less still adds area, perimeter and width, but no
        /// conveyance.
        /// </summary>
        public double SolN { get; set; } = 0.035;
        public double KanalN { get; set; } = 0.030;
        public double SagN { get; set; } = 0.035;
        public double ContractionCoefficient { get; set; } = 0.1;
        public double ExpansionCoefficient { get; set; } = 0.3;
        public _1E1AkarsuReachUzunluklari SonrakiKesiteUzunluklar { get; set; } = new _1E1AkarsuReachUzunluklari();
        /// <summary>
        /// Any order is accepted because the calculators sort by offset. MinKot rejects fewer than
        /// two points.
        /// </summary>
        public List<_1E1AkarsuHidrolikNokta> Noktalar { get; set; } = new List<_1E1AkarsuHidrolikNokta>();
        public List<_1E1AkarsuKesitOzelBolge> OzelBolgeler { get; set; } = new List<_1E1AkarsuKesitOzelBolge>();
    }

    public sealed class _1E1AkarsuDebiAtamasi
    {
        public Guid ReachId { get; set; }
        /// <summary>
        /// ReachDebisi uses only the assignment with the lowest start km, so further assignments do
        /// not change the discharge the engine runs with.
        /// </summary>
        public double BaslangicKm { get; set; }
        public double Debi { get; set; }
    }

    public sealed class _1E1AkarsuRatingCurveNoktasi
    {
        public double Debi { get; set; }
        public double SuKotu { get; set; }
    }

    public sealed class _1E1AkarsuSinirKosulu
    {
        public Guid ReachId { get; set; }
        /// <summary>
        /// Defaults to the downstream end with normal depth. The engine prefers a condition at the
        /// end matching the plan's regime, otherwise the first one for the reach.
        /// </summary>
        public _1E1AkarsuReachUcu Uc { get; set; } = _1E1AkarsuReachUcu.Downstream;
        public _1E1AkarsuSinirKosuluTipi Tip { get; set; } = _1E1AkarsuSinirKosuluTipi.NormalDepth;
        public double Deger { get; set; }
        /// <summary>
        /// Default 0.001. The normal-depth solver rejects a slope of 0 or less.
        /// </summary>
        public double EnerjiEgimi { get; set; } = 0.001;
        public List<_1E1AkarsuRatingCurveNoktasi> RatingCurve { get; set; } = new List<_1E1AkarsuRatingCurveNoktasi>();
    }

    public sealed class _1E1AkarsuSinirKosuluSeti
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Ad { get; set; } = string.Empty;
        public List<_1E1AkarsuSinirKosulu> Kosullar { get; set; } = new List<_1E1AkarsuSinirKosulu>();
    }

    /// <summary>A flow scenario: discharges per reach (from a start km on), with its own boundary conditions.</summary>
    public sealed class _1E1AkarsuDebiSenaryosu
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Ad { get; set; } = string.Empty;
        public int TekerrurYili { get; set; }
        public bool Aktif { get; set; } = true;
        public string Kaynak { get; set; } = string.Empty;
        public string Revizyon { get; set; } = string.Empty;
        public string Notlar { get; set; } = string.Empty;
        public DateTime SonGuncellemeUtc { get; set; } = DateTime.UtcNow;
        public List<_1E1AkarsuDebiAtamasi> Debiler { get; set; } = new List<_1E1AkarsuDebiAtamasi>();
        public List<_1E1AkarsuSinirKosulu> SinirKosullari { get; set; } = new List<_1E1AkarsuSinirKosulu>();

        /// <summary>The reach's discharge: the assignment with the lowest start km (0 when none).</summary>
        public double ReachDebisi(Guid reachId)
        {
            // With assignments at km 2.5 (Q 150) and km 0 (Q 120), the result is 120. On a tie the
            // stable OrderBy keeps the earlier list entry, and a reach with no assignment gives 0.
            var a = Debiler.Where(x => x.ReachId == reachId).OrderBy(x => x.BaslangicKm).FirstOrDefault();
            return a == null ? 0 : a.Debi;
        }

        /// <summary>
        /// Duplicate values count once: discharges 120, 120 give false, while 120, 150 give true.
        /// </summary>
        public bool ReachIciDebiDegisiyor(Guid reachId)
            => Debiler.Where(x => x.ReachId == reachId).Select(x => x.Debi).Distinct().Count() > 1;

        /// <summary>A return-period scenario (Q20, Q50 ...) with one discharge for the reach.</summary>
        public static _1E1AkarsuDebiSenaryosu Tekerrur(string ad, int tekerrurYili, Guid reachId)
        {
            var s = new _1E1AkarsuDebiSenaryosu { Ad = ad, TekerrurYili = tekerrurYili, Kaynak = "Kullanıcı" };
            // The discharge starts at 0 and must be set before a run, since the critical and
            // normal depth solvers reject q ≤ 0.
            s.Debiler.Add(new _1E1AkarsuDebiAtamasi { ReachId = reachId, BaslangicKm = 0, Debi = 0 });
            return s;
        }
    }

    public sealed class _1E1AkarsuAnalizPlani
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Ad { get; set; } = "Plan 01";
        /// <summary>
        /// The scenario, roughness set and boundary-condition set are referenced by id only.
        /// </summary>
        public Guid SenaryoId { get; set; }
        public Guid PuruzlulukSetiId { get; set; }
        public Guid SinirKosuluSetiId { get; set; }
        /// <summary>
        /// Subcritical by default. Supercritical makes the engine look for an upstream boundary
        /// condition instead of a downstream one.
        /// </summary>
        public _1E1AkarsuAkisRejimi AkisRejimi { get; set; } = _1E1AkarsuAkisRejimi.Subcritical;
        public double ContractionCoefficient { get; set; } = 0.1;
        public double ExpansionCoefficient { get; set; } = 0.3;
    }

    public sealed class _1E1AkarsuPuruzlulukSeti
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Ad { get; set; } = "Varsayılan Manning";
        public double SolN { get; set; } = 0.035;
        public double KanalN { get; set; } = 0.030;
        public double SagN { get; set; } = 0.035;
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Network
{
    using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;

    public sealed class _1E1AkarsuReach
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Ad { get; set; } = "Reach-01";
        public Guid NehirId { get; set; }
        /// <summary>
        /// The alignment and surface are held as drawing handle strings, with the alignment's name
        /// stored beside the handle.
        /// </summary>
        public string AlignmentHandle { get; set; } = string.Empty;
        public string AlignmentAdi { get; set; } = string.Empty;
        public string SurfaceHandle { get; set; } = string.Empty;
        /// <summary>
        /// Either end's junction may be null.
        /// </summary>
        public Guid? UpstreamJunctionId { get; set; }
        public Guid? DownstreamJunctionId { get; set; }
        public Guid VarsayilanPuruzlulukSetiId { get; set; }
        public _1E1AkarsuRiverStationAyari RiverStationAyari { get; set; } = new _1E1AkarsuRiverStationAyari();
    }

    public sealed class _1E1AkarsuNehir
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Ad { get; set; } = string.Empty;
        public List<Guid> ReachIdleri { get; set; } = new List<Guid>();
    }

    public sealed class _1E1AkarsuJunction
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Ad { get; set; } = string.Empty;
        /// <summary>
        /// The reaches flowing into and out of this junction, listed by id.
        /// </summary>
        public List<Guid> GelenReachIdleri { get; set; } = new List<Guid>();
        public List<Guid> GidenReachIdleri { get; set; } = new List<Guid>();
    }

    public sealed class _1E1AkarsuAg
    {
        public List<_1E1AkarsuNehir> Nehirler { get; set; } = new List<_1E1AkarsuNehir>();
        public List<_1E1AkarsuReach> Reachler { get; set; } = new List<_1E1AkarsuReach>();
        public List<_1E1AkarsuJunction> Junctionlar { get; set; } = new List<_1E1AkarsuJunction>();
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.State
{
    public sealed class _1E1AkarsuDurumKaydi
    {
        public _1E1AkarsuBagimlilikBileseni Bilesen { get; set; }
        /// <summary>
        /// Both may be null, so a record can apply to the whole project or to every scenario of a
        /// reach.
        /// </summary>
        public Guid? ReachId { get; set; }
        public Guid? SenaryoId { get; set; }
        /// <summary>
        /// Starts as NotCalculated with an empty reason; DegisimUtc is stamped at construction.
        /// </summary>
        public _1E1AkarsuDurumSeviyesi Durum { get; set; } = _1E1AkarsuDurumSeviyesi.NotCalculated;
        public string Neden { get; set; } = string.Empty;
        public DateTime DegisimUtc { get; set; } = DateTime.UtcNow;
    }

    public sealed class _1E1AkarsuBagimlilikDurumSeti
    {
        public List<_1E1AkarsuDurumKaydi> Kayitlar { get; set; } = new List<_1E1AkarsuDurumKaydi>();
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Structures
{
    public sealed class _1E1AkarsuHidrolikYapi
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ReachId { get; set; }
        public string Ad { get; set; } = string.Empty;
        public _1E1AkarsuYapiTipi Tip { get; set; }
        public double Km { get; set; }
        public bool Aktif { get; set; } = true;
        public string Notlar { get; set; } = string.Empty;
        public bool SayisalCozumDogrulandi { get; set; }
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Quality
{
    public sealed class _1E1AkarsuKaliteAyarlari
    {
        /// <summary>
        /// These defaults apply to new projects. The coordinator passes the project's instance to
        /// the result quality engine after each successful run.
        /// </summary>
        public double MaksimumHiz { get; set; } = 5.0;
        public double KritikFroudeToleransi { get; set; } = 0.05;
        public double MaksimumKesitWseDegisimi { get; set; } = 1.0;
        public int MaksimumIterasyon { get; set; } = 80;
        public bool HidrolikAraKesitOner { get; set; } = true;
    }

    public sealed class _1E1AkarsuAraKesitOnerisi
    {
        public Guid ReachId { get; set; }
        public Guid SenaryoId { get; set; }
        public double BaslangicKm { get; set; }
        public double BitisKm { get; set; }
        public double OnerilenKm { get; set; }
        public string Neden { get; set; } = string.Empty;
    }

    public sealed class _1E1AkarsuKaliteMesaji
    {
        public _1E1AkarsuKaliteSeviyesi Seviye { get; set; }
        public string Kod { get; set; } = string.Empty;
        public string Mesaj { get; set; } = string.Empty;
        /// <summary>
        /// Null for messages that do not belong to one station.
        /// </summary>
        public double? Km { get; set; }
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Results
{
    using _valmeTia.Moduller._1E1Akarsu.Domain.Quality;

    public sealed class _1E1AkarsuKesitSonucu
    {
        public Guid KesitId { get; set; }
        public Guid ReachId { get; set; }
        public double Km { get; set; }
        public double Debi { get; set; }
        public double SuKotu { get; set; }
        public double Derinlik { get; set; }
        public double Alan { get; set; }
        public double UstGenislik { get; set; }
        public double IslakCevre { get; set; }
        public double HidrolikYaricap { get; set; }
        public double OrtalamaHiz { get; set; }
        public double Froude { get; set; }
        public double KritikSuKotu { get; set; }
        public double HizYuku { get; set; }
        public double EnerjiKotu { get; set; }
        public int IterasyonSayisi { get; set; }
        public bool SolverYakinsadi { get; set; }
        public List<string> Uyarilar { get; set; } = new List<string>();
    }

    public sealed class _1E1AkarsuSonucSeti
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ReachId { get; set; }
        public Guid SenaryoId { get; set; }
        public string SenaryoAdi { get; set; } = string.Empty;
        /// <summary>
        /// When false, the engine has cleared KesitSonuclari and Mesaj holds the exception text.
        /// </summary>
        public bool Basarili { get; set; }
        public string Mesaj { get; set; } = string.Empty;
        public DateTime HesapUtc { get; set; } = DateTime.UtcNow;
        public List<_1E1AkarsuKesitSonucu> KesitSonuclari { get; set; } = new List<_1E1AkarsuKesitSonucu>();
        public List<_1E1AkarsuKaliteMesaji> KaliteMesajlari { get; set; } = new List<_1E1AkarsuKaliteMesaji>();
        /// <summary>
        /// Filled by the coordinator from KaliteMesajlari after a successful run; they stay 0
        /// otherwise.
        /// </summary>
        public int UyariSayisi { get; set; }
        public int HataSayisi { get; set; }
    }

    public sealed class _1E1AkarsuPlanNoktasi
    {
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>
        /// Z is the water elevation, and the flood map service uses it directly as a TIN vertex.
        /// </summary>
        public double Z { get; set; }
    }

    public sealed class _1E1AkarsuTaskinKesitGeometrisi
    {
        public Guid KesitId { get; set; }
        public double Km { get; set; }
        public double SuKotu { get; set; }
        /// <summary>
        /// No initializer, so both stay null until set. The flood map service reads X and Y from
        /// each one to build the boundary.
        /// </summary>
        public _1E1AkarsuPlanNoktasi SolSinir { get; set; }
        public _1E1AkarsuPlanNoktasi SagSinir { get; set; }
        public List<_1E1AkarsuPlanNoktasi> SuYuzeyiNoktalari { get; set; } = new List<_1E1AkarsuPlanNoktasi>();
        public List<string> Uyarilar { get; set; } = new List<string>();
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Project
{
    using _valmeTia.Moduller._1E1Akarsu.Domain.Geometry;
    using _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics;
    using _valmeTia.Moduller._1E1Akarsu.Domain.Network;
    using _valmeTia.Moduller._1E1Akarsu.Domain.Quality;
    using _valmeTia.Moduller._1E1Akarsu.Domain.Results;
    using _valmeTia.Moduller._1E1Akarsu.Domain.State;
    using _valmeTia.Moduller._1E1Akarsu.Domain.Structures;

    /// <summary>The Akarsu project kept in the DWG (schema version 3).</summary>
    public sealed class _1E1AkarsuProjesi
    {
        public int SchemaVersion { get; set; } = 3;
        public string Ad { get; set; } = "Akarsu Projesi";
        public string YuzeyHandle { get; set; } = string.Empty;
        /// <summary>
        /// Guid.Empty until a reach is chosen.
        /// </summary>
        public Guid AktifReachId { get; set; }
        public _1E1AkarsuAg Ag { get; set; } = new _1E1AkarsuAg();
        /// <summary>
        /// One flat list for every reach; each record's ReachId tells which reach it belongs to.
        /// </summary>
        public List<_1E1AkarsuKesitKaydi> Kesitler { get; set; } = new List<_1E1AkarsuKesitKaydi>();
        public List<_1E1AkarsuKesitOverride> KesitOverrideListesi { get; set; } = new List<_1E1AkarsuKesitOverride>();
        public List<_1E1AkarsuPuruzlulukSeti> PuruzlulukSetleri { get; set; } = new List<_1E1AkarsuPuruzlulukSeti>();
        public List<_1E1AkarsuDebiSenaryosu> DebiSenaryolari { get; set; } = new List<_1E1AkarsuDebiSenaryosu>();
        public List<_1E1AkarsuSinirKosuluSeti> SinirKosuluSetleri { get; set; } = new List<_1E1AkarsuSinirKosuluSeti>();
        public List<_1E1AkarsuAnalizPlani> AnalizPlanlari { get; set; } = new List<_1E1AkarsuAnalizPlani>();
        /// <summary>
        /// Result sets of all reaches and scenarios, told apart by ReachId and SenaryoId.
        /// </summary>
        public List<_1E1AkarsuSonucSeti> SonucSetleri { get; set; } = new List<_1E1AkarsuSonucSeti>();
        public List<_1E1AkarsuHidrolikYapi> Yapilar { get; set; } = new List<_1E1AkarsuHidrolikYapi>();
        public _1E1AkarsuKaliteAyarlari KaliteAyarlari { get; set; } = new _1E1AkarsuKaliteAyarlari();
        public _1E1AkarsuBagimlilikDurumSeti BagimlilikDurumu { get; set; } = new _1E1AkarsuBagimlilikDurumSeti();
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Checkpoints { }
namespace _valmeTia.Moduller._1E1Akarsu.Domain.Boundaries { }
namespace _valmeTia.Moduller._1E1Akarsu.Domain.Entity { }
namespace _valmeTia.Moduller._1E1Akarsu.Plot { }
namespace _valmeTia.Moduller._1E1Akarsu.Reports { }

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Hydrology
{
    /// <summary>Input and output of a hydrology provider (I_1E1AkarsuHidrolojiSaglayici); no provider exists yet.</summary>
    public sealed class _1E1AkarsuHidrolojiGirdisi { }
    /// <summary>
    /// Empty type.
    /// </summary>
    public sealed class _1E1AkarsuHidrolojiDebisi { }
}
