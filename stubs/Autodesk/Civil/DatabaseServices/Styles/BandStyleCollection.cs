// Stand-in for Civil 3D's band style collections (CivilDocument.Styles.BandStyles): the drawing's band styles of
// one kind. A new drawing's "Standard" band style has a label style of its own for its title and each label kind.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    internal class BandStyleCollection : StyleCollectionBase
    {
        internal BandStyleCollection(Database db, string key, Func<BandStyle> factory) : base(db, "BAND_" + key, factory) { }

        internal override void Seed(Database db)
        {
            var style = (BandStyle)Add("Standard").GetObject(OpenMode.ForWrite);
            var labels = new LabelStyleCollection(db, "BAND");
            foreach (var p in style.GetType().GetProperties())
                if (p.PropertyType == typeof(ObjectId) && p.Name.EndsWith("LabelStyleId"))
                    p.SetValue(style, labels.Add(style.GetType().Name.Replace("Style", " ") + p.Name.Replace("LabelStyleId", "")));
        }
    }

    /// <summary>The band style collections of the kinds profile and section views carry.</summary>
    internal class BandStylesRoot
    {
        internal BandStylesRoot(Database db)
        {
            ProfileViewProfileDataBandStyles = new BandStyleCollection(db, "PROFILEDATA", () => new ProfileDataBandStyle());
            ProfileViewHorizontalGeometryBandStyles = new BandStyleCollection(db, "HORIZONTALGEOMETRY", () => new HorizontalGeometryBandStyle());
            ProfileViewVerticalGeometryBandStyles = new BandStyleCollection(db, "VERTICALGEOMETRY", () => new VerticalGeometryBandStyle());
            SectionViewSectionDataBandStyles = new BandStyleCollection(db, "SECTIONDATA", () => new SectionDataBandStyle());
            SectionViewSectionSegmentBandStyles = new BandStyleCollection(db, "SECTIONSEGMENT", () => new SectionSegmentBandStyle());
        }
        internal BandStyleCollection ProfileViewProfileDataBandStyles { get; }
        internal BandStyleCollection ProfileViewHorizontalGeometryBandStyles { get; }
        internal BandStyleCollection ProfileViewVerticalGeometryBandStyles { get; }
        internal BandStyleCollection SectionViewSectionDataBandStyles { get; }
        internal BandStyleCollection SectionViewSectionSegmentBandStyles { get; }
    }
}
