// Stand-in for Civil 3D's profile view bands: the band items above and below a profile view.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class ProfileViewBandSet
    {
        private ProfileViewBandItemCollection _top = new ProfileViewBandItemCollection(BandLocationType.Top);
        private ProfileViewBandItemCollection _bottom = new ProfileViewBandItemCollection(BandLocationType.Bottom);
        /// <summary>
        /// The stub hands out the live collection, so edits to it show at once; in Civil 3D a
        /// changed collection is applied to the view by passing it to SetTopBandItems.
        /// </summary>
        public ProfileViewBandItemCollection GetTopBandItems() => _top;
        public ProfileViewBandItemCollection GetBottomBandItems() => _bottom;
        public void SetTopBandItems(ProfileViewBandItemCollection items) => _top = items;
        public void SetBottomBandItems(ProfileViewBandItemCollection items) => _bottom = items;
    }

    public class ProfileViewBandItemCollection : List<ProfileViewBandItem>
    {
        internal ProfileViewBandItemCollection(BandLocationType location) { Location = location; }
        public BandLocationType Location { get; }
        public void Add(ObjectId bandStyleId) => Add(new ProfileViewBandItem { BandStyleId = bandStyleId, Location = Location });
    }

    public class ProfileViewBandItem
    {
        public ObjectId BandStyleId { get; set; }
        public BandLocationType Location { get; internal set; }
        public double Gap { get; set; }
        public ObjectId Profile1Id { get; set; }
        public ObjectId Profile2Id { get; set; }
    }
}
