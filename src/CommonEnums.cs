/*
 * Declares seven standalone enums. All but StripMode number their members from 0 in declaration
 * order, so each one's first member is its default value.
 */
namespace _valmeTia
{
    internal enum SanalAraziTuru
    {
        Duzluk,
        Ova,
        Tepelik,
        Cukur,
        Vadi,
        Dere,
        Plato,
        Daglik,
        Karma
    }

    public enum SlopeEditField
    {
        None,
        GirisEğim,
        CikisEğim
    }

    internal enum StripMode
    {
        /// <summary>
        /// Numbering starts at 1, so default(StripMode) is 0, which matches no named member.
        /// </summary>
        WholeA = 1,
        WhereABelowR = 2,
        WhereAAboveR = 3,
        WhereRExists = 4
    }

    internal enum TinIsolationV2EngineKind
    {
        None,
        DeepCloneSnapshot,
        MinimalLandXml,
        AutoCad3DFaceFallback
    }

    internal enum TinKesitPointSource
    {
        TriangleEdgeIntersection,
        AlignmentCenter
    }

    internal enum TunelTipKesitKind
    {
        Unknown,
        TBM,
        NATM
    }

    internal enum VideoLisansTipi
    {
        Bilinmiyor,
        Standart,
        Premium,
        Full
    }
}
