// Stand-in for AutoCAD's ColorMethod.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByColor = 194, ByAci = 195, ByLayer = 192, ByBlock = 193, ByPen = 196, Foreground = 197, None = 200 }
}
