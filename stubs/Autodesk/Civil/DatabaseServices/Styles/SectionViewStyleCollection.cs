// Stand-in for Civil 3D's SectionViewStyleCollection: the drawing's SectionViewStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class SectionViewStyleCollection : StyleCollectionBase
    {
        internal SectionViewStyleCollection(Database db) : base(db, "SECTIONVIEW", () => new SectionViewStyle()) { }
    }
}
