/*
 * Declares the enums of several domain namespaces in one file. Each type lives in the namespace
 * block that encloses it, and none sets explicit values, so every first member is its enum's
 * default.
 */
namespace _valmeTia.Moduller._1E1Akarsu.Domain.Geometry
{
    public enum _1E1AkarsuKesitOzelBolgeTipi
    {
        IneffectiveFlowArea,
        BlockedObstruction,
        Levee
    }

    public enum _1E1AkarsuRiverStationModu
    {
        AlignmentStation,
        ReverseDistance,
        Custom
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Hydraulics
{
    public enum _1E1AkarsuAkisRejimi
    {
        Subcritical,
        Supercritical,
        Mixed
    }

    public enum _1E1AkarsuReachUcu
    {
        Upstream,
        Downstream
    }

    public enum _1E1AkarsuSinirKosuluTipi
    {
        NormalDepth,
        CriticalDepth,
        KnownWaterSurface,
        RatingCurve
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Quality
{
    public enum _1E1AkarsuFloodKalitesi
    {
        Good,
        Warning,
        Invalid
    }

    /// <summary>
    /// Shares member names and ordinals, Bilgi 0 through Hata 2, with _1E1AkarsuDogrulamaSeviyesi.
    /// The two are distinct types, so converting between them needs a cast through int.
    /// </summary>
    public enum _1E1AkarsuKaliteSeviyesi
    {
        Bilgi,
        Uyari,
        Hata
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.State
{
    /// <summary>
    /// Eight members numbered 0 to 7 in declaration order; reordering them changes the int value of
    /// each moved member.
    /// </summary>
    public enum _1E1AkarsuBagimlilikBileseni
    {
        TerrainGeometry,
        CrossSections,
        ReachLengths,
        Roughness,
        FlowScenario,
        Boundaries,
        HydraulicResults,
        FloodOutputs
    }

    public enum _1E1AkarsuDurumSeviyesi
    {
        Clean,
        Dirty,
        Invalid,
        NotCalculated
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Structures
{
    public enum _1E1AkarsuMenfezSekli
    {
        Dairesel,
        Dikdortgen,
        Kemer
    }

    public enum _1E1AkarsuYapiTipi
    {
        Bridge,
        Culvert,
        Weir,
        InlineStructure
    }
}

namespace _valmeTia.Moduller._1E1Akarsu.Domain.Validation
{
    public enum _1E1AkarsuDogrulamaSeviyesi
    {
        Bilgi,
        Uyari,
        Hata
    }
}
