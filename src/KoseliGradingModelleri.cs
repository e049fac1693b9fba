/*
 * Holds the plain data of a sharp-corner grading step. The step's settings (criterion, source and
 * target objects, slopes, sampling and output switches) go into the grading engine, and the ids,
 * counts and warnings it made come back out; an association keeps the two together. GradeSegment,
 * DayPoint and CornerPair hold the working geometry the engine helpers pass between them: the plan
 * segments with their grading-side normals, daylight hits, and corner source-to-daylight pairs.
 * The overlap ray, family and intersection-candidate classes group rays by segment and cross
 * grade, with a plane point, a normal and a footprint.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>The settings of one sharp-corner grading step (criterion, source/target objects, slopes and outputs).</summary>
    internal class KoseliGradingOptions
    {
        public string StepId { get; set; }
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public int StepOrder { get; set; }
        /// <summary>
        /// Criterion defaults to Surface. When it is Distance and SingleSlope is within 1e-12 of
        /// zero, the engine grades flat.
        /// </summary>
        public GradingCriterion Criterion { get; set; } = GradingCriterion.Surface;
        public ObjectId SourceFeatureLineId { get; set; }
        public ObjectId TargetSurfaceId { get; set; }
        public ObjectId TargetFeatureLineId { get; set; }
        public bool UseSourceRange { get; set; }
        public double SourceRangeStart2D { get; set; }
        public double SourceRangeEnd2D { get; set; }
        public double SourceRangeTotal2D { get; set; }
        public Point3d? OpenSidePoint { get; set; }
        public int VerticalDirectionSign { get; set; } = 1;
        public double SingleHorizontal { get; set; }
        public double SingleVertical { get; set; }
        public double SingleSlope { get; set; }
        public double HorizontalDistance { get; set; }
        public double TargetElevation { get; set; }
        /// <summary>
        /// The defaults pair 1:1 cut and 2:1 fill (horizontal:vertical) with CutSlope 1 and
        /// FillSlope 0.5 as V/H. In the slope ray, cut rises at CutSlope and fill falls at
        /// −FillSlope.
        /// </summary>
        public double CutHorizontal { get; set; } = 1;
        public double CutVertical { get; set; } = 1;
        public double FillHorizontal { get; set; } = 2;
        public double FillVertical { get; set; } = 1;
        public double CutSlope { get; set; } = 1;
        public double FillSlope { get; set; } = 0.5;
        /// <summary>
        /// The ray's search limit in plan units. It is divided by the direction's plan length, so a
        /// corner direction longer than 1 gets fewer steps.
        /// </summary>
        public double MaxSearchDistance { get; set; } = 100;
        /// <summary>
        /// Sampling uses MaxSourceStep when it is positive, otherwise HatchSpacing, and 2 only when
        /// both are 0 or less; hatches use HatchSpacing or 2.
        /// </summary>
        public double HatchSpacing { get; set; } = 1;
        public double MaxSourceStep { get; set; }
        public double DaylightTolerance { get; set; }
        public int MaxSubdivisionDepth { get; set; }
        public bool CreateCornerFeatureLines { get; set; } = true;
        public bool CreateGradingSurface { get; set; } = true;
        public bool CreateTotalGradingSurface { get; set; }
        public bool CreateSlopeHatching { get; set; } = true;
        public string GradingSurfaceName { get; set; }
        /// <summary>
        /// Filled after a feature line is made, so a rerun of the step reuses its name.
        /// </summary>
        public string GeneratedFeatureLineName { get; set; }
        public string CutGradingLayerName { get; set; }
        public string FillGradingLayerName { get; set; }
        public string BetweenLayerName { get; set; }
    }

    /// <summary>What a grading step made; the collections start empty.</summary>
    internal class KoseliGradingResult
    {
        /// <summary>
        /// The null ids and empty lists let callers and engine helpers check IsNull and add to
        /// collections without a null test.
        /// </summary>
        public ObjectId DaylightFeatureLineId { get; set; } = ObjectId.Null;
        public ObjectId GradingSurfaceId { get; set; } = ObjectId.Null;
        public string GradingSurfaceName { get; set; }
        public string Message { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public List<ObjectId> CornerFeatureLineIds { get; set; } = new List<ObjectId>();
        public List<ObjectId> HatchLineIds { get; set; } = new List<ObjectId>();
        public List<ObjectId> SurfaceTieLineIds { get; set; } = new List<ObjectId>();
        public List<ObjectId> SurfaceEdgeLineIds { get; set; } = new List<ObjectId>();
        public List<ObjectId> IntersectionLineIds { get; set; } = new List<ObjectId>();
        public int DaylightPointCount { get; set; }
        public int CornerFeatureLineCount { get; set; }
        public int HatchLineCount { get; set; }
        public Dictionary<string, Point3d> EndpointClipMap { get; set; } = new Dictionary<string, Point3d>();
        public Dictionary<int, Point3d> CornerClipPoints { get; set; } = new Dictionary<int, Point3d>();
    }

    /// <summary>A stored grading step: its settings and what it made.</summary>
    internal class KoseliGradingAssociation
    {
        public KoseliGradingOptions Options { get; set; } = new KoseliGradingOptions();
        public KoseliGradingResult Result { get; set; } = new KoseliGradingResult();
    }

    /// <summary>A plan segment of the source line with its unit normal towards the grading side.</summary>
    internal class GradeSegment
    {
        /// <summary>
        /// BuildSegments skips segments shorter than 1e-8, so Length2D can safely be divided by.
        /// </summary>
        public Point3d Start { get; set; }
        public Point3d End { get; set; }
        /// <summary>
        /// The segment's unit direction turned by +90° times the side, so side +1 gives the
        /// left-hand normal.
        /// </summary>
        public double Nx { get; set; }
        public double Ny { get; set; }
        public double Length2D { get; set; }
    }

    internal struct DayPoint
    {
        public Point3d Point { get; set; }
    }

    internal enum SlopeMode { Cut, Fill }

    /// <summary>
    /// Corner pairs whose source and daylight are within 0.0001 in plan get no corner tie line.
    /// </summary>
    internal class CornerPair
    {
        public Point3d Source { get; set; }
        public Point3d Daylight { get; set; }
        public bool Meaningful { get; set; }
        public SlopeMode Mode { get; set; }
    }

    internal class GradingOverlapRay
    {
        public ObjectId Id { get; set; }
        public Point3d Start { get; set; }
        public Point3d End { get; set; }
        public int SegmentIndex { get; set; }
        public double Station { get; set; }
        public double CrossGrade { get; set; }
    }

    internal class GradingOverlapFamily
    {
        public int SegmentIndex { get; set; }
        public double CrossGrade { get; set; }
        public Vector3d Normal { get; set; }
        public Point3d PlanePoint { get; set; }
        public List<GradingOverlapRay> Rays { get; set; } = new List<GradingOverlapRay>();
        public List<Point3d> Footprint { get; set; } = new List<Point3d>();
    }

    internal class GradingIntersectionCandidate
    {
        public Point3d A { get; set; }
        public Point3d B { get; set; }
        public GradingOverlapFamily FamilyA { get; set; }
        public GradingOverlapFamily FamilyB { get; set; }
    }
}
