// Stand-in for AutoCAD's geometry-library curve (the base of the Ge curves).
namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Curve3d { }
}
