/*
 * Defines two internal enums: the shape of a manhole boundary, with None as the zero default, and
 * the mode for deriving pipe-connection geometry.
 */
using _valmeTia.SubStructureModulu.Manholes.Domain;
using Civil = Autodesk.Civil;

namespace _valmeTia.SubStructureModulu.Manholes.Civil3D
{
    internal enum ManholeBoundaryGeometryKind
    {
        None = 0,
        Polyline = 1,
        Circle = 2
    }

    internal enum ManholePipeConnectionGeometryMode
    {
        AutomaticToResolvedComponent = 0,
        LegacyPipeEndpoint = 1,
        CustomPenetration = 2
    }
}
