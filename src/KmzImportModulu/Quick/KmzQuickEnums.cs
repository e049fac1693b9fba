/*
 * Declares two internal enums, visible only inside this assembly.
 */
namespace _valmeTia.KmzImportModulu.Quick
{
    internal enum KmzQuickImportMode
    {
        Hybrid,
        NativeTextOnly,
        MapImportOnly
    }

    internal enum KmzQuickTextKind
    {
        GroundOverlay,
        LabelOnlyPoint
    }
}
