// Stand-in for AutoCAD's Ellipse: centre, major axis vector and radius ratio, counter-clockwise from StartAngle to
// EndAngle (parameter angles), in plan.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Ellipse : Curve
    {
        public Ellipse() { }
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        { Center = center; Normal = unitNormal; MajorAxis = majorAxis; RadiusRatio = radiusRatio; StartAngle = startAngle; EndAngle = endAngle; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public double RadiusRatio { get; set; } = 1;
        public double StartAngle { get; set; }
        public double EndAngle { get; set; } = 2 * Math.PI;

        protected override IList<KeyValuePair<double, Point3d>> Samples()
        {
            double sweep = EndAngle - StartAngle;
            while (sweep <= 0) sweep += 2 * Math.PI;
            Vector3d minor = Normal.CrossProduct(MajorAxis) * RadiusRatio;
            var s = new List<KeyValuePair<double, Point3d>>();
            int k = Math.Max(8, (int)(sweep * 32));
            for (int j = 0; j <= k; j++)
            {
                // The angle is used directly as the curve parameter, whereas AutoCAD's StartAngle
                // and EndAngle are geometric angles that differ from the parameter unless
                // RadiusRatio is 1.
                double a = StartAngle + sweep * j / k;
                s.Add(new KeyValuePair<double, Point3d>(a, Center + MajorAxis * Math.Cos(a) + minor * Math.Sin(a)));
            }
            return s;
        }

        public override void TransformBy(Matrix3d m) { Center = m.Transform(Center); MajorAxis = m.Transform(MajorAxis); Normal = m.Transform(Normal).GetNormal(); }
    }
}
