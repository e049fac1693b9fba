/*
 * Declares six public enums. AgAciBirimi and AgOlcuTuru number their members from 1, so their
 * default value, 0, matches no member; the other four start at 0.
 */
namespace _valmeTia.RasatModulu.AgDengeleme.Core
{
    public enum AgAciBirimi
    {
        Grad = 1,
        Derece = 2,
        Radyan = 3
    }

    public enum AgDengelemeModu
    {
        Akilli,
        SerbestTumIzMinimum,
        SerbestKismiIzMinimum,
        Zorlamali
    }

    public enum AgHesapSenaryosu
    {
        MevcutOlculerle,
        AcilariDuzelterek,
        KenarlariDuzelterek,
        HibritOnDuzeltmeli
    }

    /// <summary>
    /// Matches the Akarsu severity enums' names and ordinals, 0 to 2, but is a separate type.
    /// </summary>
    public enum AgMesajSeviyesi
    {
        Bilgi,
        Uyari,
        Hata
    }

    public enum AgNoktaDurumu
    {
        Serbest,
        XYSabit,
        XSabit,
        YSabit,
        Agirlikli
    }

    public enum AgOlcuTuru
    {
        Dogrultu = 1,
        YatayAci = 2,
        YatayMesafe = 3,
        KoordinatX = 4,
        KoordinatY = 5
    }
}
