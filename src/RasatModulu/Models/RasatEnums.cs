/*
 * Declares seven plain enums with no explicit values, so each first member, such as Unknown or
 * SourceState, is that enum's default.
 */
namespace _valmeTia.RasatModulu.Models
{
    public enum RasatCoordinatePointKind
    {
        LegacyOrControl,
        Control,
        Approximate
    }

    public enum RasatDistanceScaleState
    {
        Unknown,
        Unscaled,
        AlreadyScaled
    }

    /// <summary>
    /// Six members numbered 0 to 5 in declaration order.
    /// </summary>
    public enum RasatStatus
    {
        Uygun,
        Kontrol,
        Supheli,
        EksikVeri,
        Manuel,
        IgnoreVar
    }

    public enum RasatTrigNivelmanElevationKind
    {
        Unknown,
        BaslangicSabit,
        Calculated,
        Adjusted
    }

    /// <summary>
    /// Its two members also form part of the override key in IRasatRepository.
    /// </summary>
    public enum RasatValueKind
    {
        YA,
        YM
    }

    public enum RasatViewMode
    {
        YatayMatris,
        DikeyDetay
    }

    public enum RasatYmScalePolicy
    {
        SourceState,
        ForceCalculated,
        ForceUnity,
        ForceManual
    }
}
