/*
 * Plain data classes for an excavation project: the project holds settings, manhole types and
 * definitions, common regions, materials and trench sections. EarthworkResult and
 * MaterialVolumeResult carry the computed volumes. Every collection and nested settings object
 * starts out initialised, so a fresh instance has no null parts. Only ExcavationSettings has
 * logic: Normalize puts back the same defaults when parts are null or values are out of range.
 */
using System;
using System.Collections.Generic;
using _valmeTia.SubStructureModulu.Manholes.Domain;

namespace _valmeTia.SubStructureModulu.Domain
{
    /// <summary>The excavation project of a drawing (XML-serialised in the NOD by SubStructureProjectRepository).</summary>
    public sealed class ExcavationProject
    {
        /// <summary>
        /// Every construction draws a new id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Set in UTC at construction time.
        /// </summary>
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
        public string TerrainSurfaceHandle { get; set; } = "";
        public ExcavationSettings Settings { get; set; } = new ExcavationSettings();
        public List<ManholeTypeDefinition> ManholeTypes { get; set; } = new List<ManholeTypeDefinition>();
        public List<ManholeExcavationDefinition> ManholeDefinitions { get; set; } = new List<ManholeExcavationDefinition>();
        public List<CommonExcavationRegion> CommonRegions { get; set; } = new List<CommonExcavationRegion>();
        public List<MaterialDefinition> Materials { get; set; } = new List<MaterialDefinition>();
        public List<TrenchSectionDefinition> TrenchSections { get; set; } = new List<TrenchSectionDefinition>();
    }

    public sealed class ExcavationSettings
    {
        public ExcavationTolerance Tolerance { get; set; } = new ExcavationTolerance();
        public double SamplingInterval { get; set; } = 1.0;
        /// <summary>
        /// Horizontal run per unit of depth: at 1.0 a 2 m deep cut reaches 2 m out, and the fill
        /// default of 1.5 reaches 3 m out for the same height.
        /// </summary>
        public SlopeDefinition CutSlope { get; set; } = new SlopeDefinition { HorizontalPerVertical = 1.0 };
        public SlopeDefinition FillSlope { get; set; } = new SlopeDefinition { HorizontalPerVertical = 1.5 };
        public double MaximumDaylightDistance { get; set; } = 100.0;
        public BenchDefinition Bench { get; set; } = new BenchDefinition();
        /// <summary>
        /// These two step epsilons are not checked by Normalize.
        /// </summary>
        public double ManholeStepPlanEpsilon { get; set; } = 0.01;
        public double ManholeStepElevationEpsilon { get; set; } = 0.01;
        public string SurfaceNamePrefix { get; set; } = "1E1_KAZI";
        public double WorkingClearance { get; set; } = 0.5;
        public bool UseIntegratedExcavationSurface { get; set; } = true;
        public bool MergeContinuousPipeRuns { get; set; } = true;
        public bool UsePipeSolidsWhenAvailable { get; set; } = true;
        public bool UseManholeSolidsWhenAvailable { get; set; } = true;
        public bool CalculateMaterials { get; set; } = true;
        public bool CalculateBackfill { get; set; } = true;

        /// <summary>Fills missing parts and replaces values that cannot be used with the defaults.</summary>
        public void Normalize()
        {
            // Null parts get the same defaults as the property initialisers, so a normalised
            // object matches a fresh one in these fields.
            if (Tolerance == null) Tolerance = new ExcavationTolerance();
            if (CutSlope == null) CutSlope = new SlopeDefinition { HorizontalPerVertical = 1.0 };
            if (FillSlope == null) FillSlope = new SlopeDefinition { HorizontalPerVertical = 1.5 };
            if (Bench == null) Bench = new BenchDefinition();
            // Zero and negative sampling intervals and daylight distances both fall back to their
            // defaults; Bench values are never checked.
            if (SamplingInterval <= 0) SamplingInterval = 1.0;
            if (MaximumDaylightDistance <= 0) MaximumDaylightDistance = 100.0;
            // A negative clearance is clamped to 0; a zero clearance is kept.
            if (WorkingClearance < 0) WorkingClearance = 0;
            if (Tolerance.XY <= 0) Tolerance.XY = 0.001;
            if (Tolerance.Polygon <= 0) Tolerance.Polygon = 0.001;
            if (Tolerance.Elevation <= 0) Tolerance.Elevation = 0.001;
            // Negative slopes become 0, a vertical wall; 0 itself is allowed.
            if (CutSlope.HorizontalPerVertical < 0) CutSlope.HorizontalPerVertical = 0;
            if (FillSlope.HorizontalPerVertical < 0) FillSlope.HorizontalPerVertical = 0;
            if (string.IsNullOrWhiteSpace(SurfaceNamePrefix)) SurfaceNamePrefix = "1E1_KAZI";
        }
    }

    public sealed class ExcavationTolerance
    {
        /// <summary>
        /// All three tolerances default to 0.001, and Normalize replaces any value of zero or less
        /// with that same figure.
        /// </summary>
        public double XY { get; set; } = 0.001;
        public double Polygon { get; set; } = 0.001;
        public double Elevation { get; set; } = 0.001;
    }

    public sealed class SlopeDefinition
    {
        public double HorizontalPerVertical { get; set; }
    }

    public sealed class BenchDefinition
    {
        /// <summary>
        /// Benching is off by default; the depth, interval and width below are kept either way.
        /// </summary>
        public bool Enabled { get; set; }
        public double StartDepth { get; set; } = 3.0;
        public double VerticalInterval { get; set; } = 3.0;
        public double Width { get; set; } = 1.0;
    }

    public sealed class CommonExcavationRegion
    {
        public CommonExcavationMode Mode { get; set; }
        public List<string> PipeHandles { get; set; } = new List<string>();
        public List<string> HatHandles { get; set; } = new List<string>();
        /// <summary>
        /// Both points are nullable, so a region can exist without them.
        /// </summary>
        public InfraPoint3? StartPoint { get; set; }
        public InfraPoint3? EndPoint { get; set; }
        public List<InfraPoint3> Boundary { get; set; } = new List<InfraPoint3>();
        public double ProximityTolerance { get; set; } = 1.0;
    }

    public sealed class ManholeExcavationDefinition
    {
        public string ManholeBlockName { get; set; } = "";
        public List<InfraPoint3> BottomBoundaryLocal { get; set; } = new List<InfraPoint3>();
        public bool HasUserBottomBoundary { get; set; }
        public string FootprintSource { get; set; } = "";
        /// <summary>
        /// -1 can never match the 0-based Index that SectionBlockReader gives a polyline.
        /// </summary>
        public int SourcePolylineIndex { get; set; } = -1;
        public double SourceBoundaryArea { get; set; }
        public double BottomBelowInnerBottom { get; set; }
        public double WorkingClearance { get; set; }
    }

    public sealed class MaterialDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
    }

    public sealed class TrenchSectionDefinition
    {
        public string Name { get; set; } = "";
        public string PipeType { get; set; } = "";
        public string SourceBlockName { get; set; } = "";
        public TrenchSectionReferenceMode ReferenceMode { get; set; }
        public List<TrenchSectionElement> Elements { get; set; } = new List<TrenchSectionElement>();
        public List<SectionMaterialLayer> MaterialLayers { get; set; } = new List<SectionMaterialLayer>();
    }

    public sealed class TrenchSectionElement
    {
        public string Name { get; set; } = "";
        public TrenchSectionElementRole Role { get; set; }
        public bool Closed { get; set; }
        public List<InfraPoint3> LocalPoints { get; set; } = new List<InfraPoint3>();
        /// <summary>
        /// Nullable here, while SectionMaterialLayer.MaterialId is not nullable and defaults to
        /// Guid.Empty.
        /// </summary>
        public Guid? MaterialId { get; set; }
    }

    public sealed class SectionMaterialLayer
    {
        public string Name { get; set; } = "";
        public Guid MaterialId { get; set; }
        public List<InfraPoint3> LocalPolygon { get; set; } = new List<InfraPoint3>();
        public double AreaM2 { get; set; }
    }

    public sealed class EarthworkResult
    {
        public Guid ProjectId { get; set; }
        public double CutVolumeM3 { get; set; }
        public double FillVolumeM3 { get; set; }
        /// <summary>
        /// BackfillVolumeCalculator derives general backfill as cut minus pipe and manhole volumes,
        /// with 0 as the floor: cut 120, pipe 8 and manhole 5 give 107.
        /// </summary>
        public double BackfillVolumeM3 { get; set; }
        public double PipeOccupiedVolumeM3 { get; set; }
        public double ManholeOccupiedVolumeM3 { get; set; }
        public List<MaterialVolumeResult> Materials { get; set; } = new List<MaterialVolumeResult>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class MaterialVolumeResult
    {
        public Guid MaterialId { get; set; }
        public string MaterialName { get; set; } = "";
        public double VolumeM3 { get; set; }
    }
}
