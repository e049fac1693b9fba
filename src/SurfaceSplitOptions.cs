using Autodesk.Civil;

namespace _valmeTia
{
    /// <summary>
    /// Settings for splitting volume surfaces; tolerances are drawing units and should align with
    /// the tol passed to SurfaceRegionBuilder.
    /// </summary>
    internal sealed class SurfaceSplitOptions
    {
        // Naming
        public string VolumeSurfaceNamePrefix { get; set; } = "1E1_VOL_";
        public string TempTinSurfaceNamePrefix { get; set; } = "1E1_TMP_";

        // Extraction
        public SurfaceExtractionSettingsType BorderExtractionType { get; set; } = SurfaceExtractionSettingsType.Plan;

        // Boundary
        public int BoundaryMidOrdinate { get; set; } = 1;
        public SurfaceBoundaryType BoundaryType { get; set; } = SurfaceBoundaryType.Show;

        // Geometry / matching tolerance
        public double ToleranceXY { get; set; } = 1e-4;
        /// <summary>
        /// Elevation differences within this value count as equal, which places points on the zero
        /// contour.
        /// </summary>
        public double ElevationCompareEps { get; set; } = 1e-6;

        // Cleanup temporary entities created by this pipeline
        public bool CleanupTemporaryEntities { get; set; } = true;

        // If border extraction returns multiple outlines, choose the largest outline
        public bool UseLargestBorderOnly { get; set; } = true;

        // For debugging: draw borders in model space
        public bool DebugDraw { get; set; } = false;
        /// <summary>
        /// AutoCAD color index used for the debug border drawing.
        /// </summary>
        public short DebugColorIndex { get; set; } = 140;
    }
}
