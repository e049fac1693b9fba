// Stand-in for Civil 3D's SurfaceAnalysisElevationData: one elevation band of a surface analysis.
using Autodesk.AutoCAD.Colors;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceAnalysisElevationData
    {
        public SurfaceAnalysisElevationData(double minimumElevation, double maximumElevation, Color scheme)
        {
            MinimumElevation = minimumElevation; MaximumElevation = maximumElevation; Scheme = scheme;
        }
        public double MinimumElevation { get; set; }
        public double MaximumElevation { get; set; }
        public Color Scheme { get; set; }
    }
}
