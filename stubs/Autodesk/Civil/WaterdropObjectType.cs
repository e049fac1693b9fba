// Stand-in for Civil 3D's WaterdropObjectType: the kind of polyline a water-drop path is drawn as.
namespace Autodesk.Civil
{
    public enum WaterdropObjectType { Polyline2D = 0, Polyline3D = 1 }
}
