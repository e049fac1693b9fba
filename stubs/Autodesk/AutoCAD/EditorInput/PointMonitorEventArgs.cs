// Stand-in for AutoCAD's point monitor (the cursor's position while a prompt waits): the host has no cursor, so
// the event is never raised.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);

    public class PointMonitorEventArgs : EventArgs
    {
        internal PointMonitorEventArgs(Point3d raw) { Context = new InputPointContext(raw); }
        public InputPointContext Context { get; }
    }

    public class InputPointContext
    {
        internal InputPointContext(Point3d raw) { RawPoint = raw; ComputedPoint = raw; }
        public Point3d RawPoint { get; }
        public Point3d ComputedPoint { get; }
    }
}
