// Stand-in for Civil 3D's SectionViewBandSetStyleCollection: the drawing's SectionViewBandSetStyles. A new drawing's
// "Standard" set holds a section data band below the view.
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    internal class SectionViewBandSetStyleCollection : StyleCollectionBase
    {
        internal SectionViewBandSetStyleCollection(Database db) : base(db, "SECTIONVIEWBANDSET", () => new SectionViewBandSetStyle()) { }

        internal override void Seed(Database db)
            => ((SectionViewBandSetStyle)Add("Standard").GetObject(OpenMode.ForWrite)).Bottom.Add(new BandStylesRoot(db).SectionViewSectionDataBandStyles["Standard"]);
    }
}
