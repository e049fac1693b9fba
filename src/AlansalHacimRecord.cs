/*
 * Holds the Alansal Hacim settings with surfaces and boundaries referenced by handle strings
 * instead of ObjectIds, together with the result figures: cell counts, area, and cut, fill and net
 * volume. Unlike the options class, the cell sizes, precision and drawing flags default to zero or
 * false. Only text heights and factors have nonzero defaults.
 */
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    internal sealed class AlansalHacimRecord
    {
        public string Id = string.Empty;
        public string Name = string.Empty;
        public string BaseSurfaceHandle = string.Empty;
        public string DesignSurfaceHandle = string.Empty;
        public string OuterBoundaryHandle = string.Empty;
        /// <summary>
        /// Kept separate from OuterBoundaryHandle; the readonly reference still allows changing the
        /// list contents.
        /// </summary>
        public readonly System.Collections.Generic.List<string> InnerBoundaryHandles =
            new System.Collections.Generic.List<string>();
        public double CellWidth;
        public double CellHeight;
        public double AngleRadians;
        public bool HasGridOrigin;
        public Point3d GridOrigin;
        public bool HasTablePoint;
        public Point3d TablePoint;
        public AlansalHacimCalculationMethod CalculationMethod;
        public bool DrawGrid;
        public bool DrawNodeLabels;
        public bool DrawCellLabels;
        public bool DrawShading;
        public bool DrawZeroLines;
        public bool DrawSummaryTable;
        public double GridTextHeight = 1.5;
        public double TableTextHeight = 1.5;
        public int Precision;
        public double CutFactor = 1.0;
        public double FillFactor = 1.0;
        public bool KeepVolumeSurface;
        public string VolumeSurfaceName = string.Empty;
        /// <summary>
        /// The counts, area and volumes stay zero until something assigns them.
        /// </summary>
        public int CellCount;
        public int SkippedCellCount;
        public double Area;
        public double CutVolume;
        public double FillVolume;
        public double NetVolume;
    }
}
