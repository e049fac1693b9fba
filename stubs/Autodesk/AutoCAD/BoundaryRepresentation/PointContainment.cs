// Stand-in for AutoCAD's PointContainment: where a point lies against a Brep.
namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public enum PointContainment { Inside, Outside, OnBoundary }
}
