// Stand-in for Civil 3D's TinSurface: a named surface (its triangles are added by the parts that use them).
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class TinSurface : Entity
    {
        public string Name { get; set; }
    }
}
