// Stand-in for AutoCAD's Solid3dMassProperties: the solid stand-in's estimated volume and centroid.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Solid3dMassProperties
    {
        internal Solid3dMassProperties(double volume, Point3d centroid) { Volume = volume; Centroid = centroid; }
        public double Volume { get; }
        public Point3d Centroid { get; }
    }
}
