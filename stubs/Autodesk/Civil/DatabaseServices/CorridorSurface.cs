// Stand-in for Civil 3D's CorridorSurface: a surface built from a corridor, named and pointing at its TIN.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class CorridorSurface
    {
        public string Name { get; set; } = "";
        public ObjectId SurfaceId { get; set; }
    }
}
