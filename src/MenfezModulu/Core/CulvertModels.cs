using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.MenfezModulu.Core
{
    // The culvert model persisted as XML in the drawing (CulvertRepository): public types, parameterless
    // constructors, get/set properties. Every item gets its own Id so that repository keys never collide.

    public class CulvertAssemblyModel
    {
        public CulvertAssemblyModel()
        {
            Id = Guid.NewGuid();
            Name = "Menfez";
            ModifiedUtc = DateTime.UtcNow;
            Placement = new CulvertPlacementDefinition();
            SectionAssignments = new List<CulvertSectionAssignment>();
            Heels = new List<CulvertHeelDefinition>();
            Inlet = new CulvertMouthDefinition { Side = CulvertMouthSide.Inlet };
            Outlet = new CulvertMouthDefinition { Side = CulvertMouthSide.Outlet };
            LeanConcrete = new CulvertLeanConcreteDefinition();
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Revision { get; set; }
        public int SchemaVersion { get; set; }
        public DateTime ModifiedUtc { get; set; }
        public string LastStatus { get; set; }
        public CulvertPlacementDefinition Placement { get; set; }
        public Guid SectionTypeId { get; set; }
        public CulvertSectionDefinition SectionSnapshot { get; set; }
        public List<CulvertSectionAssignment> SectionAssignments { get; set; }
        public List<CulvertHeelDefinition> Heels { get; set; }
        public CulvertMouthDefinition Inlet { get; set; }
        public CulvertMouthDefinition Outlet { get; set; }
        public CulvertLeanConcreteDefinition LeanConcrete { get; set; }
        public CulvertExcavationDefinition Excavation { get; set; }
        public CulvertVerticalTargetSet VerticalTargets { get; set; }

        /// <summary>Left and right of the axis reference, each counted only when positive.</summary>
        public double TotalLength => Math.Max(0, Placement.LeftLength.Value) + Math.Max(0, Placement.RightLength.Value);
    }

    /// <summary>A length or angle that is calculated, unless the user gave a manual value.</summary>
    public class CulvertValue
    {
        public CulvertValueSource Source { get; set; }
        public double ManualValue { get; set; }
        public bool HasCalculatedValue { get; set; }
        public double CalculatedValue { get; set; }
        public double Value => Source == CulvertValueSource.Manual ? ManualValue : CalculatedValue;

        public void SetManual(double value)
        {
            ManualValue = value;
            Source = CulvertValueSource.Manual;
        }
    }

    public class CulvertPlacementDefinition
    {
        public CulvertAxisSource AxisSource { get; set; }
        public string AxisHandle { get; set; }
        public double AxisStartX { get; set; }
        public double AxisStartY { get; set; }
        public double AxisEndX { get; set; }
        public double AxisEndY { get; set; }
        public double AxisStartOffset { get; set; }
        public double AlignmentStartStation { get; set; }
        public CulvertElevationReferenceMode ElevationReferenceMode { get; set; }
        public double ReferenceElevation { get; set; }
        public double StartElevation { get; set; }
        public double SlopePercent { get; set; }
        public CulvertValue LeftLength { get; set; } = new CulvertValue();
        public CulvertValue RightLength { get; set; } = new CulvertValue();
    }

    public class CulvertSectionDefinition
    {
        public CulvertSectionDefinition()
        {
            Id = Guid.NewGuid();
            VoidLoops = new List<CulvertSectionLoop>();
            CircularElements = new List<CulvertCircularElementDefinition>();
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public CulvertSectionKind SectionKind { get; set; }
        public CulvertSectionSource Source { get; set; }
        public string StandardId { get; set; }
        public double AxisL { get; set; }
        public double InvertL { get; set; }
        public double InvertZ { get; set; }
        public CulvertSectionLoop OuterLoop { get; set; }
        public List<CulvertSectionLoop> VoidLoops { get; set; }
        public CulvertCircularSectionParameters CircularParameters { get; set; }
        public List<CulvertCircularElementDefinition> CircularElements { get; set; }
        public string GeometryFingerprint { get; set; }

        /// <summary>Openings of the section: circular cells, or the void loops of a drawn section.</summary>
        public int CellCount => CircularElements.Count > 0 ? CircularElements.Count : VoidLoops.Count;
    }

    public class CulvertSectionLoop
    {
        public CulvertLoopRole Role { get; set; }
        public double SignedArea { get; set; }
        public List<CulvertSectionVertex> Vertices { get; set; } = new List<CulvertSectionVertex>();
    }

    public class CulvertSectionVertex
    {
        public double L { get; set; }
        public double Z { get; set; }
        public double Bulge { get; set; }
    }

    public class CulvertCircularSectionParameters
    {
        public int Count { get; set; }
        public double InnerDiameter { get; set; }
        public double ClearSpacing { get; set; }
        public double JacketSideThickness { get; set; }
        public double JacketTopThickness { get; set; }
        public double JacketBottomThickness { get; set; }
        public double SteelWallThickness { get; set; }
    }

    public class CulvertCircularElementDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public double CenterL { get; set; }
        public double CenterZ { get; set; }
        public double InnerDiameter { get; set; }
        public double WallThickness { get; set; }
        public double OuterDiameter => InnerDiameter + 2 * WallThickness;
    }

    public class CulvertSectionAssignment
    {
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        public Guid SectionTypeId { get; set; }
        public CulvertSectionDefinition SectionSnapshot { get; set; }
        public CulvertSectionTransitionMode TransitionMode { get; set; }
    }

    public class CulvertAnoDefinition
    {
        public int Index { get; set; }
        public double StartStation { get; set; }
        public double EndStation { get; set; }
    }

    public class CulvertMouthDefinition
    {
        public CulvertMouthSide Side { get; set; }
        public bool ApronEnabled { get; set; }
        public Guid ApronId { get; set; } = Guid.NewGuid();
        public double ApronThickness { get; set; }
        public double ApronForwardExtension { get; set; }
        public double ApronManualSlopePercent { get; set; }
        public CulvertApronSlopeMode ApronSlopeMode { get; set; }
        public CulvertApronFootprintSource ApronFootprintSource { get; set; }
        public CulvertFootprintDefinition ApronCustomFootprint { get; set; }
        public CulvertWingDefinition LeftWing { get; set; } = new CulvertWingDefinition();
        public CulvertWingDefinition RightWing { get; set; } = new CulvertWingDefinition();
    }

    public class CulvertWingDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Enabled { get; set; }
        public CulvertWingGeometrySource GeometrySource { get; set; }
        public CulvertValue AngleDeg { get; set; } = new CulvertValue();
        public CulvertValue Length { get; set; } = new CulvertValue();
        public List<CulvertWingProfilePoint> ThicknessProfile { get; set; } = new List<CulvertWingProfilePoint>();
        public List<CulvertWingProfilePoint> HeightProfile { get; set; } = new List<CulvertWingProfilePoint>();
    }

    public class CulvertWingProfilePoint
    {
        public double Station { get; set; }
        public double Value { get; set; }
    }

    public class CulvertFootprintDefinition
    {
        public CulvertFootprintCoordinateMode CoordinateMode { get; set; }
        public List<CulvertPlanVertex> Vertices { get; set; } = new List<CulvertPlanVertex>();
    }

    public class CulvertPlanVertex
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Bulge { get; set; }
    }

    public class CulvertLeanConcreteDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Enabled { get; set; }
        public CulvertGeometrySource GeometrySource { get; set; }
        public double Thickness { get; set; }
        public double LeftOverhang { get; set; }
        public double RightOverhang { get; set; }
    }

    public class CulvertHeelDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public double StartStation { get; set; }
        public double EndStation { get; set; }
        public double Depth { get; set; }
        public double LeftOverhang { get; set; }
        public double RightOverhang { get; set; }
        public CulvertHeelWidthMode WidthMode { get; set; }
        public CulvertVerticalTargetBinding BottomTarget { get; set; } = new CulvertVerticalTargetBinding();
    }

    public class CulvertVerticalTargetBinding
    {
        public CulvertVerticalTargetSource Source { get; set; }
        public string ProfileHandle { get; set; }
        public CulvertVerticalReference DerivedFrom { get; set; }
        public double Offset { get; set; }
        public double FixedElevation { get; set; }
        public double StartElevation { get; set; }
        public double SlopePercent { get; set; }
    }

    public class CulvertVerticalTargetSet
    {
        public CulvertVerticalTargetBinding Invert { get; set; } = new CulvertVerticalTargetBinding();
        public CulvertVerticalTargetBinding BarrelTop { get; set; } = new CulvertVerticalTargetBinding();
        public CulvertVerticalTargetBinding LeanConcreteTop { get; set; } = new CulvertVerticalTargetBinding();
        public CulvertVerticalTargetBinding FoundationTop { get; set; } = new CulvertVerticalTargetBinding();
    }

    public class CulvertExcavationDefinition
    {
        public bool Enabled { get; set; }
        public string SurfaceHandle { get; set; }
        public double WorkingSpace { get; set; }
        public double SlopeHorizontalPerVertical { get; set; }
        public double CutSlopeHorizontalPerVertical { get; set; }
        public double FillSlopeHorizontalPerVertical { get; set; }
        public double HeelSlopeHorizontalPerVertical { get; set; }
        public double MaxDaylightDistance { get; set; }
        public bool CreateGradingSurface { get; set; }
        public bool CreateSlopeHatching { get; set; }
        public bool HeelExcavationEnabled { get; set; }
        public string LeanBottomFeatureLineHandle { get; set; }
        public string WorkingFeatureLineHandle { get; set; }
        public string DaylightFeatureLineHandle { get; set; }
        public string GradingSurfaceHandle { get; set; }
        public string GradingSurfaceName { get; set; }
    }

    public class CulvertValidationIssue
    {
        public CulvertValidationSeverity Severity { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
    }

    public class CulvertValidationResult
    {
        public List<CulvertValidationIssue> Issues { get; } = new List<CulvertValidationIssue>();
        public bool HasErrors => Issues.Any(i => i.Severity == CulvertValidationSeverity.Error);
    }

    public class CulvertGeometryTolerance
    {
        public double Area { get; set; } = 1e-8;
    }
}
