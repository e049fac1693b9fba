// Stand-in for Civil 3D's section view bands.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class SectionViewBandSet
    {
        private SectionViewBandItemCollection _top = new SectionViewBandItemCollection(BandLocationType.Top);
        private SectionViewBandItemCollection _bottom = new SectionViewBandItemCollection(BandLocationType.Bottom);
        /// <summary>
        /// Gives back the held collection itself, so edits apply at once here; Civil 3D applies
        /// band edits only through SetTopBandItems or SetBottomBandItems.
        /// </summary>
        public SectionViewBandItemCollection GetTopBandItems() => _top;
        public SectionViewBandItemCollection GetBottomBandItems() => _bottom;
        public void SetTopBandItems(SectionViewBandItemCollection items) => _top = items;
        public void SetBottomBandItems(SectionViewBandItemCollection items) => _bottom = items;
    }

    public class SectionViewBandItemCollection : List<SectionViewBandItem>
    {
        internal SectionViewBandItemCollection(BandLocationType location) { Location = location; }
        public BandLocationType Location { get; }
        public void Add(ObjectId bandStyleId) => Add(new SectionViewBandItem { BandStyleId = bandStyleId, Location = Location });
    }

    public class SectionViewBandItem
    {
        public ObjectId BandStyleId { get; set; }
        public BandLocationType Location { get; internal set; }
        public double Gap { get; set; }
        public ObjectId Section1Id { get; set; }
        public ObjectId Section2Id { get; set; }
    }
}
