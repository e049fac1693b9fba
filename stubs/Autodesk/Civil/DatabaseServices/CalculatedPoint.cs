// Stand-in for Civil 3D's CalculatedPoint: a point of an applied assembly; X = station, Y = offset,
// Z = elevation relative to the baseline profile.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class CalculatedPoint
    {
        internal CalculatedPoint(Point3d soe, CorridorCodeCollection codes) { StationOffsetElevationToBaseline = soe; CorridorCodes = codes; }
        public Point3d StationOffsetElevationToBaseline { get; }
        public CorridorCodeCollection CorridorCodes { get; }
    }
}
