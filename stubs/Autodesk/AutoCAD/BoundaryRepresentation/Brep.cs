// Stand-in for AutoCAD's Brep (boundary representation of a solid, region or surface).
namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Brep
    {
    }
}
