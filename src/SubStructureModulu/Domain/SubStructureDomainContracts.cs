/*
 * Declares seven plain enums for the substructure domain. None sets explicit values, so each first
 * member, such as Unknown or None, is the default.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.SubStructureModulu.Domain
{
    public enum InfrastructureNodeType
    {
        Start,
        Manhole,
        Bend,
        End,
        Junction,
        Equipment
    }

    public enum NodeElevationMode
    {
        Existing,
        Interpolated,
        FixedInvert,
        Derived
    }

    /// <summary>
    /// Nineteen members numbered 0 to 18. CommonTrenchBridge here is 13, while the same name in
    /// FormationPrimitiveRole is 8, so comparing the two as ints does not match names.
    /// </summary>
    public enum GeneratedObjectRole
    {
        Unknown,
        TrenchBottom,
        ManholeBottom,
        Bench,
        Daylight,
        Link,
        ExcavationSurface,
        VolumeSurface,
        EarthworkTable,
        MaterialTable,
        Preview,
        FormationBoundary,
        ManholeStep,
        CommonTrenchBridge,
        PipeExcavationBottom,
        PipeExcavationWorking,
        ManholeExcavationBottom,
        ManholeExcavationWorking,
        CorridorExcavationBoundary
    }

    /// <summary>
    /// Type of ICommonExcavationStrategy.Mode; None is the default.
    /// </summary>
    public enum CommonExcavationMode
    {
        None,
        AutomaticProximity,
        StartEnd,
        BoundaryPolyline
    }

    public enum TrenchSectionReferenceMode
    {
        PipeInvert,
        PipeAxis
    }

    public enum TrenchSectionElementRole
    {
        ExcavationBottom,
        ExcavationEnvelope,
        Material,
        ConstructionVoid,
        ReferenceOnly
    }

    /// <summary>
    /// Twelve members numbered 0 to 11; FormationBoundary is 9 here but 11 in GeneratedObjectRole.
    /// </summary>
    public enum FormationPrimitiveRole
    {
        Unknown,
        PipeLeftBottom,
        PipeRightBottom,
        PipeCrossLink,
        BendJoin,
        ManholeTopRing,
        ManholeBottomRing,
        ManholeStepLink,
        CommonTrenchBridge,
        FormationBoundary,
        DaylightBoundary,
        DaylightLink
    }
}
