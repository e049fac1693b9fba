/*
 * Plain data holders for an AutoCAD excavation model: input feature lines and settings go in, and
 * per-group bottom zones, slope transitions, internal seams, mesh triangles and daylight
 * boundaries come out, gathered with warnings into one result. Objects link mostly by list
 * nesting, and zones, transitions, seams and triangles also by plain integer zone ids. All logic
 * lives in three computed properties that derive counts and completeness from list contents. Lists
 * start empty, but their public setters still allow null.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.KaziModelleyici.Core
{
    /// <summary>
    /// One input line with its drawing identity, role, 3D vertices and per-source slope and
    /// priority, kept apart from the drawing object so later steps need no open transaction.
    /// </summary>
    public sealed class ExcavationSourceFeatureLine
    {
        public ObjectId ObjectId { get; set; }
        public string Handle { get; set; }
        public string SourceKind { get; set; } = string.Empty;
        public string SourceHandle { get; set; } = string.Empty;
        public string Name { get; set; }
        public ExcavationInputRole Role { get; set; }
        public bool Closed { get; set; }
        public double EstimatedInfluenceDistance { get; set; }
        public List<Point3d> Vertices { get; set; } = new List<Point3d>();
        /// <summary>
        /// Nullable, so a source with no excavation type stays distinguishable from any real Guid.
        /// </summary>
        public Guid? ExcavationTypeId { get; set; }
        /// <summary>
        /// Ratio of horizontal run to vertical rise; the default of 1.0 gives a 1:1 slope, that is
        /// 45 degrees.
        /// </summary>
        public double SlopeHorizontalPerVertical { get; set; } = 1.0;
        public int SourcePriority { get; set; }
        public bool IsExplicitWorkingBoundary { get; set; }
    }

    /// <summary>
    /// Run-wide options; every default here applies unless the caller overrides it.
    /// </summary>
    public sealed class ExcavationSettings
    {
        public ObjectId TargetSurfaceId { get; set; }
        public string TargetSurfaceHandle { get; set; }
        public double WorkingSpace { get; set; } = 0.5;
        public double CutHorizontalPerVertical { get; set; } = 1.0;
        public double FillHorizontalPerVertical { get; set; } = 1.0;
        public double MaxDaylightDistance { get; set; } = 100.0;
        public bool UseExplicitWorkingBoundaries { get; set; }
        /// <summary>
        /// The default preferred width of 0.0005 lies between the minimum of 0.00005 and the
        /// maximum of 0.01 below, so the three defaults are mutually consistent.
        /// </summary>
        public double PreferredStepPlanWidth { get; set; } = 0.0005;
        public double MinimumStepPlanWidth { get; set; } = 0.00005;
        public double MaximumStepPlanWidth { get; set; } = 0.01;
        /// <summary>
        /// Separate tolerances for plan crossing tests, vertex merging and elevation comparison,
        /// each in drawing units.
        /// </summary>
        public double PlanIntersectionTolerance { get; set; } = 0.000001;
        public double VertexMergeTolerance { get; set; } = 0.000001;
        public double ElevationTolerance { get; set; } = 0.0001;
        /// <summary>
        /// Spacing between daylight samples along a boundary, 1.0 drawing unit by default.
        /// </summary>
        public double DaylightSampleInterval { get; set; } = 1.0;
    }

    public sealed class ExcavationInteractionGroup
    {
        public int Index { get; set; }
        public List<ExcavationSourceFeatureLine> Sources { get; set; } = new List<ExcavationSourceFeatureLine>();
    }

    public sealed class ExcavationPlanZone
    {
        public int Id { get; set; }
        public List<Point2d> Boundary { get; set; } = new List<Point2d>();
        public List<int> SourceIndices { get; set; } = new List<int>();
        /// <summary>
        /// Starts at -1, which is no valid list index, so a zone with no dominant source set cannot
        /// be mistaken for one pointing at index 0.
        /// </summary>
        public int DominantSourceIndex { get; set; } = -1;
        public int DominantSourcePriority { get; set; }
        public double DominantSlopeHorizontalPerVertical { get; set; } = 1.0;
        public string DominantSourceKind { get; set; } = string.Empty;
        public string DominantSourceHandle { get; set; } = string.Empty;
        public double EstimatedInfluenceDistance { get; set; }
        public double ElevationModelResidual { get; set; }
        public string ElevationModelKind { get; set; }
        /// <summary>
        /// Maps a plan point to the bottom elevation of this zone; it is null until assigned, so
        /// callers must set it before reading elevations.
        /// </summary>
        public Func<Point2d, double> BottomElevationResolver { get; set; }
    }

    public sealed class ExcavationTransition
    {
        public ExcavationTransitionKind Kind { get; set; }
        /// <summary>
        /// Zone references are plain ints of the same kind as ExcavationPlanZone.Id, so nothing
        /// here keeps them in step if zones are renumbered.
        /// </summary>
        public int FromZoneId { get; set; }
        public int ToZoneId { get; set; }
        public double StepPlanWidth { get; set; }
        public double BottomPlanDistance { get; set; }
        public double AvailableSlopeDistance { get; set; }
        public double RequiredSlopeDistance { get; set; }
        public double ElevationDifference { get; set; }
        public string ResolutionMode { get; set; }
        public List<Point3d> UpperEdge { get; set; } = new List<Point3d>();
        public List<Point3d> LowerEdge { get; set; } = new List<Point3d>();
        public List<Point3d> GuideLine { get; set; } = new List<Point3d>();
    }

    public sealed class ExcavationInternalSeam
    {
        public ExcavationTransitionKind Kind { get; set; }
        public int FromZoneId { get; set; }
        public int ToZoneId { get; set; }
        public List<Point3d> HighEdge { get; set; } = new List<Point3d>();
        public List<Point3d> LowEdge { get; set; } = new List<Point3d>();
        public string SourceResolutionMode { get; set; }
        public string ResolutionMode { get; set; }

        /// <summary>
        /// Only paired points form ribs, so the shorter edge decides; a null edge counts as zero.
        /// For example 5 high points and 4 low points give 4 ribs.
        /// </summary>
        public int RibCount
        {
            get { return Math.Min(HighEdge == null ? 0 : HighEdge.Count, LowEdge == null ? 0 : LowEdge.Count); }
        }

        /// <summary>
        /// Each gap between neighbouring ribs is a quad split into two triangles: 4 ribs give 3
        /// gaps and 6 triangles, while 0 or 1 rib gives 0 through Math.Max.
        /// </summary>
        public int TriangleCount
        {
            get { return Math.Max(0, RibCount - 1) * 2; }
        }
    }

    /// <summary>
    /// Triangles carry their patch and zone pair and a fallback flag so output can be grouped or
    /// filtered by origin.
    /// </summary>
    public sealed class ExcavationInternalMeshTriangle
    {
        public int PatchId { get; set; }
        public ExcavationTransitionKind Kind { get; set; }
        public int FromZoneId { get; set; }
        public int ToZoneId { get; set; }
        public Point3d A { get; set; }
        public Point3d B { get; set; }
        public Point3d C { get; set; }
        public double PlanArea { get; set; }
        public string SourceResolutionMode { get; set; }
        public bool IsFallbackPatch { get; set; }
    }

    public sealed class ExcavationDaylightRay
    {
        public Point3d Start { get; set; }
        public Point3d End { get; set; }
        public bool IsCut { get; set; }
        public double Distance { get; set; }
        public double HorizontalPerVertical { get; set; }
    }

    public sealed class ExcavationDaylightBoundary
    {
        public int WorkingRingIndex { get; set; }
        public List<Point3d> RawPoints { get; set; } = new List<Point3d>();
        public List<Point3d> CleanPoints { get; set; } = new List<Point3d>();
        public List<ExcavationDaylightRay> Rays { get; set; } = new List<ExcavationDaylightRay>();
        public int CutSamples { get; set; }
        public int FillSamples { get; set; }
        public int FailedSamples { get; set; }
        public int SelfIntersectionClipCount { get; set; }
        public double MaxReach { get; set; }

        /// <summary>
        /// True only when no sample failed and at least three clean points remain, the fewest that
        /// enclose an area. For example 0 failures with 2 clean points still gives false.
        /// </summary>
        public bool IsComplete
        {
            get { return FailedSamples == 0 && CleanPoints != null && CleanPoints.Count >= 3; }
        }
    }

    public sealed class ExcavationGroupModel
    {
        public int GroupIndex { get; set; }
        public List<ExcavationPlanZone> BottomZones { get; set; } =
            new List<ExcavationPlanZone>();
        public List<ExcavationTransition> Transitions { get; set; } =
            new List<ExcavationTransition>();
        public List<ExcavationInternalSeam> InternalSeams { get; set; } =
            new List<ExcavationInternalSeam>();
        public List<ExcavationInternalMeshTriangle> InternalMeshTriangles { get; set; } =
            new List<ExcavationInternalMeshTriangle>();
        public List<ExcavationDaylightBoundary> DaylightBoundaries { get; set; } =
            new List<ExcavationDaylightBoundary>();
        /// <summary>
        /// Each inner list is one boundary ring, so a group may hold several daylight rings at
        /// once.
        /// </summary>
        public List<List<Point3d>> CompositeDaylightBoundaries { get; set; } =
            new List<List<Point3d>>();
        public List<ExcavationDaylightRay> CompositeDaylightRays { get; set; } =
            new List<ExcavationDaylightRay>();
        public List<List<Point3d>> CleanWorkingBoundaries { get; set; } =
            new List<List<Point3d>>();
        /// <summary>
        /// Single ring kept beside the ring list above; the two are independent properties and
        /// nothing here syncs them.
        /// </summary>
        public List<Point3d> CleanWorkingBoundary { get; set; } =
            new List<Point3d>();
        public List<string> Diagnostics { get; set; } = new List<string>();
    }

    public sealed class ExcavationModelResult
    {
        public List<ExcavationInteractionGroup> InteractionGroups { get; set; } =
            new List<ExcavationInteractionGroup>();
        public List<ExcavationGroupModel> Groups { get; set; } =
            new List<ExcavationGroupModel>();
        /// <summary>
        /// Run-wide messages, separate from the per-group Diagnostics lists.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
