// Stand-in for Civil 3D's SurfaceStyleCollection: the drawing's SurfaceStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class SurfaceStyleCollection : StyleCollectionBase
    {
        internal SurfaceStyleCollection(Database db) : base(db, "SURFACE", () => new SurfaceStyle()) { }
    }
}
