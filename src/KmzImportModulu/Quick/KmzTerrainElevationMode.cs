/*
 * Lists the selectable terrain elevation sources for quick KMZ import.
 */
namespace _valmeTia.KmzImportModulu.Quick
{
    internal enum KmzTerrainElevationMode
    {
        CivilSurface,
        KmlAbsolute,
        SrtmHgt,
        OnlineSrtm30m
    }
}
