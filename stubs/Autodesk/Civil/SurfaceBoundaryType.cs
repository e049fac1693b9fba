// Stand-in for Civil 3D's SurfaceBoundaryType.
namespace Autodesk.Civil
{
    public enum SurfaceBoundaryType { Outer, Hide, Show, DataClip }
}
