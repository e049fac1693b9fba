// Stand-in for Civil 3D's SurfaceAnalysis: the elevation bands (ranges and colours) a surface is shown with.
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceAnalysis
    {
        private readonly List<SurfaceAnalysisElevationData> _elevations = new List<SurfaceAnalysisElevationData>();
        internal SurfaceAnalysis() { }
        public SurfaceAnalysisElevationData[] GetElevationData() => _elevations.ToArray();
        public void SetElevationData(SurfaceAnalysisElevationData[] data) { _elevations.Clear(); _elevations.AddRange(data); }
    }
}
