// Stand-in for Civil 3D's SectionStyleCollection: the drawing's SectionStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class SectionStyleCollection : StyleCollectionBase
    {
        internal SectionStyleCollection(Database db) : base(db, "SECTION", () => new SectionStyle()) { }
    }
}
