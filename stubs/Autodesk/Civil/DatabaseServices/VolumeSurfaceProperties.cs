// Stand-in for Civil 3D's VolumeSurfaceProperties: cut (comparison below base) and fill volumes of a volume surface.
namespace Autodesk.Civil.DatabaseServices
{
    public class VolumeSurfaceProperties
    {
        internal VolumeSurfaceProperties(double cut, double fill, double area) { UnadjustedCutVolume = cut; UnadjustedFillVolume = fill; Area2d = area; }
        public double UnadjustedCutVolume { get; }
        public double UnadjustedFillVolume { get; }
        public double UnadjustedNetVolume => UnadjustedFillVolume - UnadjustedCutVolume;
        public double AdjustedCutVolume => UnadjustedCutVolume;
        public double AdjustedFillVolume => UnadjustedFillVolume;
        public double AdjustedNetVolume => UnadjustedNetVolume;
        public double Area2d { get; }
    }
}
