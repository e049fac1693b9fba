// Stand-in for Civil 3D's SampleLineStyleCollection: the drawing's SampleLineStyles.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class SampleLineStyleCollection : StyleCollectionBase
    {
        internal SampleLineStyleCollection(Database db) : base(db, "SAMPLELINE", () => new SampleLineStyle()) { }
    }
}
