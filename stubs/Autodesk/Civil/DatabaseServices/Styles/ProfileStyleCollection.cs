// Stand-in for Civil 3D's ProfileStyleCollection: the drawing's ProfileStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class ProfileStyleCollection : StyleCollectionBase
    {
        internal ProfileStyleCollection(Database db) : base(db, "PROFILE", () => new ProfileStyle()) { }
    }
}
