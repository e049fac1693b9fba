// Stand-in for Civil 3D's ProfileLabelSetStyleCollection: the drawing's ProfileLabelSetStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class ProfileLabelSetStyleCollection : StyleCollectionBase
    {
        internal ProfileLabelSetStyleCollection(Database db) : base(db, "PROFILELABELSET", () => new ProfileLabelSetStyle()) { }
    }
}
