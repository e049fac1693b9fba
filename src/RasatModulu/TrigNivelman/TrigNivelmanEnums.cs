/*
 * Declares three plain enums; each first member, such as Unknown for VerticalObservationType, is
 * its default.
 */
namespace _valmeTia.RasatModulu.TrigNivelman
{
    public enum TrigNivelmanDistributionMethod
    {
        MesafeyeOrantili,
        Esit
    }

    public enum TrigNivelmanRowType
    {
        BaslangicNoktasi,
        Oturum,
        BagOzeti,
        BitisKontrolu
    }

    public enum VerticalObservationType
    {
        Unknown,
        ZenithAngle,
        DirectHeightDifference
    }
}
