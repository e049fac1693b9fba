// Stand-in for AutoCAD's Arc: counter-clockwise from StartAngle to EndAngle about Center, in plan.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        protected override IList<KeyValuePair<double, Point3d>> Samples()
        {
            double sweep = EndAngle - StartAngle;
            while (sweep <= 0) sweep += 2 * Math.PI;
            var s = new List<KeyValuePair<double, Point3d>>();
            int k = Math.Max(8, (int)(sweep * 32));
            for (int j = 0; j <= k; j++)
            {
                double a = StartAngle + sweep * j / k;
                s.Add(new KeyValuePair<double, Point3d>(a, Center + new Vector3d(Math.Cos(a), Math.Sin(a), 0) * Radius));
            }
            return s;
        }

        /// <summary>
        /// Normal is left as it is and the arc is always sampled in plan; AutoCAD turns the arc's
        /// plane with the matrix.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            var c = m.Transform(Center);
            var dir = m.Transform(new Vector3d(Math.Cos(StartAngle), Math.Sin(StartAngle), 0));
            double rot = Math.Atan2(dir.Y, dir.X) - StartAngle;
            Radius *= m.GetScale(); Center = c; StartAngle += rot; EndAngle += rot;
        }
    }
}
