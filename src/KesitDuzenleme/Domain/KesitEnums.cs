/*
 * Declares enums across three namespaces in one file. Each type belongs to the namespace block it
 * sits in, so a using directive must name that block.
 */
namespace _valmeTia.KesitDuzenleme.Domain
{
    public enum KesitIslemDurumu
    {
        Basarili,
        Atlandi,
        Hata
    }

    public enum KesitKaynakRolu
    {
        Islem,
        Referans,
        Hedef
    }

    public enum KesitTaraf
    {
        /// <summary>
        /// Values are -1 and 1, so casting to int yields a sign: (int)Sol * 2.5 gives -2.5. The
        /// default, 0, matches neither member.
        /// </summary>
        Sol = -1,
        Sag = 1
    }
}

namespace _valmeTia.KesitDuzenleme.Geometry
{
    public enum KesitDurumu
    {
        Bilinmiyor,
        Yarma,
        Dolgu,
        Esit
    }

    public enum KesitZarfTipi
    {
        AltZarf,
        UstZarf
    }
}

namespace _valmeTia.KesitDuzenleme.Rules
{
    public enum KesitEgimTipi
    {
        Yuzde,
        YatayDusey,
        Dever,
        Dikey
    }

    public enum KesitHedefTipi
    {
        Ofset,
        Mesafe,
        Referans,
        YuzeySirasi,
        IlkUygunYuzey,
        YuzeyListesi,
        KotFarki
    }

    public enum KesitKosulBinaryTipi
    {
        And,
        Or
    }
}
