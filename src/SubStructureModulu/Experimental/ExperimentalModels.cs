/*
 * Declares two plain enums whose defaults are None and StandardBoundaryExtrude, the members at 0.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.SubStructureModulu.Experimental
{
    public enum ExperimentalBoundaryKind
    {
        None,
        Polyline,
        Circle
    }

    public enum ExperimentalSolidRepresentationMode
    {
        StandardBoundaryExtrude,
        CustomSolidTemplate
    }
}
