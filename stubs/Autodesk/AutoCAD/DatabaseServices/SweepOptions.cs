// Stand-in for AutoCAD's SweepOptions: the options a sweep or extrusion was made with.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class SweepOptions : IDisposable
    {
        public SweepOptionsAlignOption Align { get; internal set; }
        public Point3d BasePoint { get; internal set; }
        public bool Bank { get; internal set; }
        internal bool BasePointSet { get; set; }
        public void Dispose() { }
    }
}
