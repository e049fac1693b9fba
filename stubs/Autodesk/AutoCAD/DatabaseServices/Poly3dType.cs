// Stand-in for AutoCAD's Poly3dType.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum Poly3dType { SimplePoly, QuadSplinePoly, CubicSplinePoly }
}
