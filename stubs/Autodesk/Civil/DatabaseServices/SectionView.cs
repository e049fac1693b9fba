// Stand-in for Civil 3D's section view: a grid that shows the sections of one sample line, with data bands.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    public class SectionView : Entity
    {
        public override string Name { get; set; }
        public ObjectId SampleLineId { get; set; }
        public Point3d Location { get; set; }
        public ObjectId StyleId { get; set; }
        public SectionViewBandSet Bands { get; } = new SectionViewBandSet();
        protected override System.Collections.Generic.IEnumerable<Point3d> ExtentPoints() { yield return Location; }
    }
}
