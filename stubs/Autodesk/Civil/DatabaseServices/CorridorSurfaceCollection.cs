// Stand-in for Civil 3D's CorridorSurfaceCollection: the surfaces of one corridor.
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class CorridorSurfaceCollection : List<CorridorSurface> { }
}
