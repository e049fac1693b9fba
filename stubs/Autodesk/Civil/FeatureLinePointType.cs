// Stand-in for Civil 3D's FeatureLinePointType: which points of a feature line to read.
namespace Autodesk.Civil
{
    public enum FeatureLinePointType { AllPoints = 0, PIPoint = 1, ElevationPoint = 2 }
}
