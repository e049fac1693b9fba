// Stand-in for AutoCAD's SweepOptionsBuilder.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class SweepOptionsBuilder
    {
        public SweepOptionsAlignOption Align { get; set; }
        private Point3d _basePoint; private bool _basePointSet;
        public Point3d BasePoint { get => _basePoint; set { _basePoint = value; _basePointSet = true; } }
        public bool Bank { get; set; }
        /// <summary>
        /// AlignStart is not passed on to the built SweepOptions here, unlike AutoCAD's builder.
        /// </summary>
        public bool AlignStart { get; set; }
        public SweepOptions ToSweepOptions() => new SweepOptions { Align = Align, BasePoint = BasePoint, BasePointSet = _basePointSet, Bank = Bank };
    }
}
