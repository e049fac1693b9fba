// Stand-in for AutoCAD's CircularArc2d: a circular arc in the plane (centre, radius, start/end angles, direction).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public class CircularArc2d
    {
        public CircularArc2d() { }
        /// <summary>The arc of a polyline segment from start to end with the given bulge (tan of a quarter of the sweep).</summary>
        public CircularArc2d(Point2d start, Point2d end, double bulge)
        {
            double sweep = 4 * Math.Atan(bulge);
            double chord = start.DistanceTo(end);
            Radius = chord / (2 * Math.Abs(Math.Sin(sweep / 2)));
            var mid = new Point2d((start.X + end.X) / 2, (start.Y + end.Y) / 2);
            var dir = (end - start) / chord;
            double h = Radius * Math.Cos(sweep / 2) * Math.Sign(bulge);
            Center = mid + new Vector2d(-dir.Y, dir.X) * h;
            IsClockWise = bulge < 0;
            StartAngle = Math.Atan2(start.Y - Center.Y, start.X - Center.X);
            EndAngle = StartAngle + sweep;
        }
        public Point2d Center { get; }
        public double Radius { get; }
        public bool IsClockWise { get; }
        public double StartAngle { get; }
        public double EndAngle { get; }
    }
}
