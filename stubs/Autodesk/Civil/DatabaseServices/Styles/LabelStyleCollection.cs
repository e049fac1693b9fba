// Stand-in for Civil 3D's LabelStyleCollection.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class LabelStyleCollection : StyleCollectionBase
    {
        internal LabelStyleCollection(Database db, string key) : base(db, "LABEL_" + key, () => new LabelStyle()) { }
    }
}
