// Stand-in for Civil 3D's SurfaceDisplayStyleType: the components a surface style draws.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public enum SurfaceDisplayStyleType { Points, Triangles, Border, MajorContour, MinorContour, UserContours, Gridded, Directions, Elevations, Slopes, SlopeArrows, Watersheds }
}
