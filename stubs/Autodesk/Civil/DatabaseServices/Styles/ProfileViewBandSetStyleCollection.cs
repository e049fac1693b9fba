// Stand-in for Civil 3D's ProfileViewBandSetStyleCollection: the drawing's ProfileViewBandSetStyles. A new drawing's
// "Standard" set holds a profile data band below the view.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class ProfileViewBandSetStyleCollection : StyleCollectionBase
    {
        internal ProfileViewBandSetStyleCollection(Database db) : base(db, "PROFILEVIEWBANDSET", () => new ProfileViewBandSetStyle()) { }

        internal override void Seed(Database db)
            => ((ProfileViewBandSetStyle)Add("Standard").GetObject(OpenMode.ForWrite)).Bottom.Add(new BandStylesRoot(db).ProfileViewProfileDataBandStyles["Standard"]);
    }
}
