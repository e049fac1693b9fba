// Stand-in for Civil 3D's MarkerStyleCollection: the drawing's MarkerStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class MarkerStyleCollection : StyleCollectionBase
    {
        internal MarkerStyleCollection(Database db) : base(db, "MARKER", () => new MarkerStyle()) { }
    }
}
