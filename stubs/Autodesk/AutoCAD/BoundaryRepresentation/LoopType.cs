// Stand-in for AutoCAD's Brep LoopType.
namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public enum LoopType { LoopUnclassified = 0, LoopExterior = 1, LoopInterior = 2, LoopWinding = 3 }
}
