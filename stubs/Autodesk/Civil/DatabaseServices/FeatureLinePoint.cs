// Stand-in for Civil 3D's corridor FeatureLinePoint: a vertex of a corridor feature line, by station and offset.
namespace Autodesk.Civil.DatabaseServices
{
    public class FeatureLinePoint
    {
        internal FeatureLinePoint(double station, double offset, double elevation) { Station = station; Offset = offset; Elevation = elevation; }
        public double Station { get; }
        public double Offset { get; }
        public double Elevation { get; }
    }
}
