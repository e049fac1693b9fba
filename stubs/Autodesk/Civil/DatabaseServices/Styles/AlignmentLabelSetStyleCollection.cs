// Stand-in for Civil 3D's AlignmentLabelSetStyleCollection: the drawing's AlignmentLabelSetStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class AlignmentLabelSetStyleCollection : StyleCollectionBase
    {
        internal AlignmentLabelSetStyleCollection(Database db) : base(db, "ALIGNMENTLABELSET", () => new AlignmentLabelSetStyle()) { }
    }
}
