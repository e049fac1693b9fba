// Stand-in for Civil 3D's GeneralSurfaceProperties: counts and elevation range of a surface's visible triangles.
namespace Autodesk.Civil.DatabaseServices
{
    public class GeneralSurfaceProperties
    {
        internal GeneralSurfaceProperties(int points, int triangles, double min, double max, double mean)
        {
            NumberOfPoints = points; NumberOfTriangles = triangles; MinimumElevation = min; MaximumElevation = max; MeanElevation = mean;
        }
        public int NumberOfPoints { get; }
        public int NumberOfTriangles { get; }
        public double MinimumElevation { get; }
        public double MaximumElevation { get; }
        public double MeanElevation { get; }
    }
}
