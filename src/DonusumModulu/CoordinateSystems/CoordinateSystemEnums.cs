/*
 * Declares two plain enums with five and three members; DatumKind defaults to ED50.
 */
namespace _valmeTia.DonusumModulu.CoordinateSystems
{
    public enum DatumKind
    {
        ED50,
        TUREF,
        ITRF96,
        WGS84,
        UserDefined
    }

    public enum ProjectionKind
    {
        Geographic,
        TM3,
        UTM6
    }
}
