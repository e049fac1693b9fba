// Stand-in for AutoCAD's Circle; parameter is the angle in radians.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        public double Diameter { get => 2 * Radius; set => Radius = value / 2; }
        public double Circumference => 2 * Math.PI * Radius;
        public override bool Closed { get => true; set { } }
        public override double Area => Math.PI * Radius * Radius;
        /// <summary>
        /// Points lie in the plane through Center parallel to XY whatever Normal holds, and
        /// TransformBy keeps Normal; AutoCAD uses and turns the normal.
        /// </summary>
        protected override IList<KeyValuePair<double, Point3d>> Samples()
        {
            var s = new List<KeyValuePair<double, Point3d>>();
            const int k = 720;
            for (int i = 0; i <= k; i++)
            {
                double a = 2 * Math.PI * i / k;
                s.Add(new KeyValuePair<double, Point3d>(a, new Point3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z)));
            }
            return s;
        }
        public override void TransformBy(Matrix3d m)
        {
            var edge = m.Transform(Center + new Vector3d(Radius, 0, 0));
            Center = m.Transform(Center);
            Radius = Center.DistanceTo(edge);
        }
    }
}
