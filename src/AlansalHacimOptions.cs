/*
 * A mutable set of settings for one Alansal Hacim run. It holds the surface and boundary
 * ObjectIds, the grid cell size, rotation and optional origin, the calculation method, which
 * drawing outputs to produce, text heights, precision, and cut and fill factors. By default cells
 * are 20 by 20, every drawing output is on and both factors are 1.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    internal sealed class AlansalHacimOptions
    {
        public string Name = "Alansal Hacim";
        /// <summary>
        /// ObjectId.Null means that the surface or boundary has not been chosen.
        /// </summary>
        public ObjectId BaseSurfaceId = ObjectId.Null;
        public ObjectId DesignSurfaceId = ObjectId.Null;
        public ObjectId OuterBoundaryId = ObjectId.Null;
        /// <summary>
        /// The field is readonly, but the list contents can still be added to and cleared.
        /// </summary>
        public readonly System.Collections.Generic.List<ObjectId> InnerBoundaryIds =
            new System.Collections.Generic.List<ObjectId>();
        public double CellWidth = 20.0;
        public double CellHeight = 20.0;
        public double AngleRadians;
        /// <summary>
        /// Point3d is a struct and cannot be null, so HasGridOrigin tells whether GridOrigin holds
        /// a real value; HasTablePoint does the same for TablePoint.
        /// </summary>
        public bool HasGridOrigin;
        public Point3d GridOrigin;
        public bool HasTablePoint;
        public Point3d TablePoint;
        public AlansalHacimCalculationMethod CalculationMethod =
            AlansalHacimCalculationMethod.SquareCornerAverage;
        public bool DrawGrid = true;
        public bool DrawNodeLabels = true;
        public bool DrawCellLabels = true;
        public bool DrawShading = true;
        public bool DrawZeroLines = true;
        public bool DrawSummaryTable = true;
        public double GridTextHeight = 1.5;
        public double TableTextHeight = 1.5;
        public int Precision = 2;
        public double CutFactor = 1.0;
        public double FillFactor = 1.0;
        public bool KeepVolumeSurface;
    }
}
