// Stand-in for Civil 3D's AlignmentStyleCollection: the drawing's AlignmentStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class AlignmentStyleCollection : StyleCollectionBase
    {
        internal AlignmentStyleCollection(Database db) : base(db, "ALIGNMENT", () => new AlignmentStyle()) { }
    }
}
