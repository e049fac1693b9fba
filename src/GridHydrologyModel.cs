/*
 * Plain data holders for a grid-based surface hydrology analysis and its surroundings. Only
 * CellCenter and TopographicSurfaceChoice.ToString hold any logic. GridHydrologyOptions carries
 * the extent, cell size and thresholds of an analysis. GridHydrologyModel carries the per-cell
 * arrays, the lists of basins, reaches, depressions and infrastructure suggestions, and the
 * counters. HydrologyAnalysisRecord groups one stored analysis with its drawn items, each
 * described by a HydrologyDrawingItem. HydrologyIntersectionResult describes one intersection.
 * TopographicSurfaceChoice and TopographicAutomaticDefaults feed surface selection and the
 * suggested settings.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>Grid and thresholds of a full-surface hydrology analysis (areas in m², lengths in m).</summary>
    internal sealed class GridHydrologyOptions
    {
        /// <summary>
        /// MinX to MaxY bound the area to analyse in drawing coordinates. CellSize is the side of
        /// one grid cell; the model uses the same size in X and Y.
        /// </summary>
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double CellSize { get; set; }
        public bool FillDepressions { get; set; }
        public double MaximumFillDepth { get; set; }
        public bool DetectPonding { get; set; }
        public double MinimumPondingDepth { get; set; }
        public double MinimumPondingArea { get; set; }
        public bool UseFullPondingExtent { get; set; }
        public double PondingDisplayDepth { get; set; }
        public double StreamThresholdArea { get; set; }
        public double BasinThresholdArea { get; set; }
        public double MainBasinThresholdArea { get; set; }
        public double MinimumStreamLength { get; set; }
        public int BoundarySmoothingPasses { get; set; }
        public bool SnapBasinBoundariesToRidges { get; set; }
        public bool SmoothStreamGeometry { get; set; }
    }

    /// <summary>The analysed grid: cells row by row from (MinX, MinY); basin and reach ids per cell (0 = none).</summary>
    internal sealed class GridHydrologyModel
    {
        /// <summary>
        /// Cell indices run row by row, so cell = row * Columns + column. Valid, Elevation,
        /// BasinByCell and ReachByCell are read with the same index that CellCenter decodes.
        /// </summary>
        public int Rows { get; set; }
        public int Columns { get; set; }
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double CellSize { get; set; }
        public bool[] Valid { get; set; }
        public double[] Elevation { get; set; }
        public int[] BasinByCell { get; set; }
        public int[] ReachByCell { get; set; }
        /// <summary>
        /// The result lists are get-only and start empty. Code fills them in place; they can be
        /// cleared or added to but never replaced.
        /// </summary>
        public List<GridHydrologyBasin> Basins { get; } = new List<GridHydrologyBasin>();
        public List<GridHydrologyReach> VisibleReaches { get; } = new List<GridHydrologyReach>();
        public List<GridHydrologyDepression> Depressions { get; } = new List<GridHydrologyDepression>();
        public List<HydrologyInfrastructureSuggestion> InfrastructureSuggestions { get; } = new List<HydrologyInfrastructureSuggestion>();
        public int ValidCellCount { get; set; }
        public int CoveredCellCount { get; set; }
        public int RawBasinCount { get; set; }
        public int MergedBasinCount { get; set; }
        public int SyntheticBasinCount { get; set; }
        public int RepairedCellCount { get; set; }
        public int UnassignedCellCountAfterRepair { get; set; }

        /// <summary>
        /// Modulo gives the column and integer division gives the row, and 0.5 moves the point to
        /// the cell centre. Example: Columns 10, CellSize 2, MinX 100, MinY 200, cell 23 gives
        /// column 3 and row 2, so the centre is (107, 205). Columns must not be zero, or the
        /// integer division throws DivideByZeroException.
        /// </summary>
        public Point2d CellCenter(int cell) => new Point2d(MinX + (cell % Columns + 0.5) * CellSize, MinY + (cell / Columns + 0.5) * CellSize);
    }

    /// <summary>
    /// Per-basin results. BoundaryLoops and DisplayBoundaryLoops are lists of point rings, so one
    /// basin can hold several loops. Both are settable and start empty, while BoundaryObjectIds is
    /// get-only and filled in place.
    /// </summary>
    internal sealed class GridHydrologyBasin
    {
        public int Id { get; set; }
        public HydrologyHierarchyLevel Level { get; set; }
        public int ReachId { get; set; }
        public int NextReachId { get; set; }
        public double LocalArea { get; set; }
        public double DrainageArea { get; set; }
        public int StrahlerOrder { get; set; }
        public Point3d Outlet { get; set; }
        public double Perimeter { get; set; }
        public double StreamLength { get; set; }
        public double MinimumElevation { get; set; }
        public double MaximumElevation { get; set; }
        public List<List<Point2d>> BoundaryLoops { get; set; } = new List<List<Point2d>>();
        public List<List<Point2d>> DisplayBoundaryLoops { get; set; } = new List<List<Point2d>>();
        public List<ObjectId> BoundaryObjectIds { get; } = new List<ObjectId>();
    }

    /// <summary>
    /// PathCells is get-only and is added to in place. DisplayPath is settable, so a whole new
    /// point list can replace it.
    /// </summary>
    internal sealed class GridHydrologyReach
    {
        public int Id { get; set; }
        public HydrologyHierarchyLevel Level { get; set; }
        public int NextReachId { get; set; }
        public List<int> PathCells { get; } = new List<int>();
        public List<Point2d> DisplayPath { get; set; } = new List<Point2d>();
        public double DrainageArea { get; set; }
        public double Length { get; set; }
        public int StrahlerOrder { get; set; }
        public ObjectId DrawingObjectId { get; set; }
    }

    /// <summary>
    /// DisplayArea, DisplayVolume and DisplayWaterElevation are fields separate from Area, Volume
    /// and the depths. Setting one group leaves the other untouched, and all start at zero.
    /// </summary>
    internal sealed class GridHydrologyDepression
    {
        public int Id { get; set; }
        public int BasinId { get; set; }
        public double Area { get; set; }
        public double Volume { get; set; }
        public double AverageDepth { get; set; }
        public double MaximumDepth { get; set; }
        public double MinimumElevation { get; set; }
        public double SpillElevation { get; set; }
        public Point3d SpillPoint { get; set; }
        public Point3d LowPoint { get; set; }
        public List<int> OverflowPathCells { get; } = new List<int>();
        public List<List<Point2d>> DisplayBoundaryLoops { get; set; } = new List<List<Point2d>>();
        public double DisplayArea { get; set; }
        public double DisplayVolume { get; set; }
        public double DisplayWaterElevation { get; set; }
        public List<ObjectId> DrawingObjectIds { get; } = new List<ObjectId>();
    }

    internal sealed class HydrologyInfrastructureSuggestion
    {
        public int Id { get; set; }
        public string Kind { get; set; }
        public string Source { get; set; }
        public string Target { get; set; }
        public int BasinId { get; set; }
        public int ReachId { get; set; }
        public List<int> PathCells { get; } = new List<int>();
        public double Length { get; set; }
        public double StartElevation { get; set; }
        public double EndElevation { get; set; }
        public double DrainageArea { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Defaults to true, so each new suggestion starts selected until code clears the flag.
        /// </summary>
        public bool Selected { get; set; } = true;
        public List<ObjectId> DrawingObjectIds { get; } = new List<ObjectId>();
    }

    /// <summary>One stored analysis of the hydrology manager: its settings, model (when computed in this session) and drawn objects.</summary>
    internal sealed class HydrologyAnalysisRecord
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string SurfaceName { get; set; }
        public double CellSize { get; set; }
        public double StreamThresholdArea { get; set; }
        public double BasinThresholdArea { get; set; }
        public double MainBasinThresholdArea { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// Model has no initializer, so it stays null until assigned. Code reading a record must
        /// check it before use.
        /// </summary>
        public GridHydrologyModel Model { get; set; }
        public List<HydrologyDrawingItem> Items { get; } = new List<HydrologyDrawingItem>();
        /// <summary>
        /// LiveObjectIds is a separate list from the ObjectId of each entry in Items. Both are
        /// get-only, so they are kept in place rather than replaced.
        /// </summary>
        public List<ObjectId> LiveObjectIds { get; } = new List<ObjectId>();
    }

    /// <summary>One drawn object of an analysis, as its 1E1_HYDROLOGY XData describes it.</summary>
    internal sealed class HydrologyDrawingItem
    {
        public ObjectId ObjectId { get; set; }
        public string Type { get; set; }
        public int FeatureId { get; set; }
        public int BasinId { get; set; }
        public int ReachId { get; set; }
        public HydrologyHierarchyLevel Level { get; set; }
        public int StrahlerOrder { get; set; }
        public double DrainageArea { get; set; }
        public double LocalArea { get; set; }
        public double Length { get; set; }
        public double Depth { get; set; }
        public double Volume { get; set; }
        public double SpillElevation { get; set; }
    }

    internal sealed class HydrologyIntersectionResult
    {
        public ObjectId SourceId { get; set; }
        public ObjectId StreamId { get; set; }
        public ObjectId MarkerId { get; set; }
        public Point3d Point { get; set; }
        public int ReachId { get; set; }
        public int BasinId { get; set; }
        public HydrologyHierarchyLevel Level { get; set; }
        public int StrahlerOrder { get; set; }
        public double DrainageArea { get; set; }
        public double SourceDistance { get; set; }
    }

    internal sealed class TopographicSurfaceChoice
    {
        public ObjectId Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Returning Name lets a WinForms list or combo box holding these choices show the surface
        /// name directly.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>Settings suggested for a surface from its size.</summary>
    internal sealed class TopographicAutomaticDefaults
    {
        public string ScaleName { get; set; }
        public double ApproximateAreaSquareMetres { get; set; }
        /// <summary>
        /// The square-metre and hectare areas are independent settable values. Nothing here keeps
        /// them in step (1 ha = 10 000 m²).
        /// </summary>
        public double ApproximateAreaHectares { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double GridSize { get; set; }
        public double FillDepth { get; set; }
        public double StreamThresholdHectares { get; set; }
        public double MinimumBasinHectares { get; set; }
        public double MainBasinHectares { get; set; }
        public double MinimumStreamLength { get; set; }
        public int BoundarySmoothing { get; set; }
        public bool DrawFlowArrows { get; set; }
        public bool DrawPonding { get; set; }
    }
}
