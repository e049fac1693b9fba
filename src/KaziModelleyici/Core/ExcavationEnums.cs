/*
 * Declares two enums; ExcavationInputRole defaults to Unknown and ExcavationTransitionKind to
 * Slope.
 */
namespace _valmeTia.KaziModelleyici.Core
{
    public enum ExcavationInputRole
    {
        Unknown,
        Bottom,
        HeelBottom,
        WorkingBoundary
    }

    public enum ExcavationTransitionKind
    {
        Slope,
        Step
    }
}
