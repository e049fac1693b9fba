/*
 * Declares internal enums for hydrology hierarchy levels, grading criteria, fillet road side and
 * pair role, alignment element and spiral transition kinds, and leveling error distribution
 * methods.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using _valmeTia;
using System.Management;

namespace _valmeTia
{
	internal enum HydrologyHierarchyLevel
	{
		Main,
		Normal,
		Sub
	}

    internal enum GradingCriterion
    {
        /// <summary>
        /// Numbering starts at 1, so default(GradingCriterion), which is 0, matches no named
        /// member.
        /// </summary>
        Surface = 1,
        Distance = 2,
        Elevation = 3,
        BetweenFeatureLines = 4
    }

    internal enum FilletRoadSide
    {
        Unknown,
        Left,
        Right
    }

    internal enum FilletRoadPairRole
    {
        Unknown,
        Road1,
        Road2
    }

    internal enum KtbCivilElementKind
    {
        Line,
        Arc,
        Spiral
    }

    internal enum KtbSpiralTransitionKind
    {
        TangentToCurve,
        CurveToTangent,
        CurveToCurve
    }

    internal enum NivelmanAdjustmentDistributionMethod
    {
        DistanceProportional,
        EqualPerLeg
    }
}
