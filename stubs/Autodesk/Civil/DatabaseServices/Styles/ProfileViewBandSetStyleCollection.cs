// Stand-in for Civil 3D's ProfileViewBandSetStyleCollection: the drawing's ProfileViewBandSetStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class ProfileViewBandSetStyleCollection : StyleCollectionBase
    {
        internal ProfileViewBandSetStyleCollection(Database db) : base(db, "PROFILEVIEWBANDSET", () => new ProfileViewBandSetStyle()) { }
    }
}
