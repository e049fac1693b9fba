// Stand-in for Civil 3D's ProfileViewStyleCollection: the drawing's ProfileViewStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class ProfileViewStyleCollection : StyleCollectionBase
    {
        internal ProfileViewStyleCollection(Database db) : base(db, "PROFILEVIEW", () => new ProfileViewStyle()) { }
    }
}
