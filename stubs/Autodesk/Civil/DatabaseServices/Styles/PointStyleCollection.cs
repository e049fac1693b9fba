// Stand-in for Civil 3D's PointStyleCollection: the drawing's PointStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class PointStyleCollection : StyleCollectionBase
    {
        internal PointStyleCollection(Database db) : base(db, "POINT", () => new PointStyle()) { }
    }
}
