/*
 * Declares the enums that label culvert sources, modes, roles, references and severities. All but
 * CulvertComponentRole number their members from 0 in declaration order, so each one's first
 * member is its default, for example None for CulvertValueSource and CulvertVerticalReference.
 */
namespace _valmeTia.MenfezModulu.Core
{
    public enum CulvertApronFootprintSource
    {
        AutoFromWings,
        CustomPlanPolyline
    }

    public enum CulvertApronSlopeMode
    {
        ContinueBarrelGrade,
        Manual,
        Horizontal
    }

    public enum CulvertAxisSource
    {
        TwoPoints,
        Polyline,
        Alignment
    }

    /// <summary>
    /// Members carry fixed values grouped by tens: 1–5, 10–13, 20–23, 30 and 40–47. Each inlet
    /// member is exactly 10 below its outlet counterpart, for example InletLeftWing 11 and
    /// OutletLeftWing 21. Renumbering changes any value that was cast to or from int, and casting
    /// an unassigned number such as 7 yields an unnamed role.
    /// </summary>
    public enum CulvertComponentRole
    {
        Unknown = 0,
        Barrel = 1,
        LeanConcrete = 2,
        MainFoundation = 3,
        Heel = 4,
        SteelBarrel = 5,
        InletHeadwall = 10,
        InletLeftWing = 11,
        InletRightWing = 12,
        InletApron = 13,
        OutletHeadwall = 20,
        OutletLeftWing = 21,
        OutletRightWing = 22,
        OutletApron = 23,
        Accessory = 30,
        Excavation = 40,
        ExcavationLeanBottom = 41,
        ExcavationWorkingBoundary = 42,
        ExcavationDaylight = 43,
        ExcavationSurface = 44,
        HeelExcavationBottom = 45,
        HeelExcavationTarget = 46,
        HeelExcavationSurface = 47
    }

    public enum CulvertElevationReferenceMode
    {
        LegacyStart,
        AxisReference
    }

    public enum CulvertFootprintCoordinateMode
    {
        World,
        CulvertLocal,
        MouthLocal
    }

    public enum CulvertGeometrySource
    {
        BarrelDerived,
        CustomFootprint
    }

    /// <summary>
    /// Defaults to FullBarrelWidth, the member at 0.
    /// </summary>
    public enum CulvertHeelWidthMode
    {
        FullBarrelWidth,
        CustomWidth,
        CustomPlanFootprint
    }

    public enum CulvertLoopRole
    {
        Unknown,
        Outer,
        Void
    }

    public enum CulvertMouthSide
    {
        Inlet,
        Outlet
    }

    /// <summary>
    /// Four members; the default, 0, is StartElevationAndSlope.
    /// </summary>
    public enum CulvertProfileSource
    {
        StartElevationAndSlope,
        StartEndElevation,
        Polyline3d,
        CivilProfile
    }

    public enum CulvertSectionKind
    {
        CustomConcrete,
        ConcreteJacketCircular,
        SteelCircularPipes
    }

    public enum CulvertSectionSource
    {
        CustomPolyline,
        Parametric,
        Standard
    }

    public enum CulvertSectionTransitionMode
    {
        AbruptAtJoint,
        LoftIfCompatible
    }

    /// <summary>
    /// Ordinals run Info 0, Warning 1, Error 2, so comparing them ranks severity: the larger of
    /// Warning and Error is Error.
    /// </summary>
    public enum CulvertValidationSeverity
    {
        Info,
        Warning,
        Error
    }

    public enum CulvertValueSource
    {
        None,
        Calculated,
        Geometry,
        Civil3D,
        Standard,
        Manual
    }

    public enum CulvertVerticalReference
    {
        None,
        Invert,
        BarrelOuterBottom,
        BarrelOuterTop,
        LeanConcreteTop,
        FoundationTop
    }

    public enum CulvertVerticalTargetSource
    {
        Derived,
        CivilProfile,
        FixedElevation,
        StartElevationAndSlope
    }

    /// <summary>
    /// Defaults to Parametric, the member at 0.
    /// </summary>
    public enum CulvertWingGeometrySource
    {
        Parametric,
        CustomPlanFootprint,
        CivilAuto
    }
}
