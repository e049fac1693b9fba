// Part of the Alignment stand-in: one leg of the horizontal geometry, a line or a circular arc, with its point
// and direction at a distance along it and the projection of a point onto it.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.DatabaseServices
{
    internal sealed class AlignmentLeg
    {
        public Point2d Start, End, Center;
        public double Radius;          // 0 for a line
        public bool Clockwise;

        public static AlignmentLeg Line(Point2d a, Point2d b) => new AlignmentLeg { Start = a, End = b };

        public static AlignmentLeg ArcByBulge(Point2d a, Point2d b, double bulge)
        {
            double theta = 4 * Math.Atan(bulge), chord = a.DistanceTo(b);
            double r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
            var mid = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var dir = (b - a).GetNormal();
            var left = new Vector2d(-dir.Y, dir.X);
            double h = r * Math.Cos(Math.Abs(theta) / 2);
            var center = mid + left * (bulge > 0 ? h : -h);
            return new AlignmentLeg { Start = a, End = b, Center = center, Radius = r, Clockwise = bulge < 0 };
        }

        /// <summary>An arc from a to b through the middle point m.</summary>
        public static AlignmentLeg ArcThrough(Point2d a, Point2d m, Point2d b)
        {
            double d = 2 * (a.X * (m.Y - b.Y) + m.X * (b.Y - a.Y) + b.X * (a.Y - m.Y));
            double ux = ((a.X * a.X + a.Y * a.Y) * (m.Y - b.Y) + (m.X * m.X + m.Y * m.Y) * (b.Y - a.Y) + (b.X * b.X + b.Y * b.Y) * (a.Y - m.Y)) / d;
            double uy = ((a.X * a.X + a.Y * a.Y) * (b.X - m.X) + (m.X * m.X + m.Y * m.Y) * (a.X - b.X) + (b.X * b.X + b.Y * b.Y) * (m.X - a.X)) / d;
            var c = new Point2d(ux, uy);
            double cross = (m.X - a.X) * (b.Y - a.Y) - (m.Y - a.Y) * (b.X - a.X);
            return new AlignmentLeg { Start = a, End = b, Center = c, Radius = c.DistanceTo(a), Clockwise = cross < 0 };
        }

        public bool IsArc => Radius > 0;
        private double A0 => Math.Atan2(Start.Y - Center.Y, Start.X - Center.X);
        /// <summary>The arc's swept angle (positive), 0 for a line.</summary>
        public double Sweep
        {
            get
            {
                if (!IsArc) return 0;
                double a1 = Math.Atan2(End.Y - Center.Y, End.X - Center.X);
                double s = Clockwise ? A0 - a1 : a1 - A0;
                while (s <= 0) s += 2 * Math.PI;
                return s;
            }
        }
        public double Length => IsArc ? Radius * Sweep : Start.DistanceTo(End);

        public Point2d PointAt(double d)
        {
            if (!IsArc) return Start + (End - Start).GetNormal() * d;
            double a = A0 + (Clockwise ? -1 : 1) * d / Radius;
            return new Point2d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a));
        }

        public Vector2d DirectionAt(double d)
        {
            if (!IsArc) return (End - Start).GetNormal();
            var radial = (PointAt(d) - Center).GetNormal();
            return Clockwise ? new Vector2d(radial.Y, -radial.X) : new Vector2d(-radial.Y, radial.X);
        }

        /// <summary>The distance along the leg of the point nearest to q.</summary>
        public double Project(Point2d q)
        {
            if (!IsArc) { var ab = End - Start; double l = ab.Length; return l <= 0 ? 0 : Math.Max(0, Math.Min(l, (q - Start).DotProduct(ab) / l)); }
            double aq = Math.Atan2(q.Y - Center.Y, q.X - Center.X);
            double s = Clockwise ? A0 - aq : aq - A0;
            while (s < 0) s += 2 * Math.PI;
            while (s > 2 * Math.PI) s -= 2 * Math.PI;
            if (s <= Sweep) return s * Radius;
            return (s - Sweep) < (2 * Math.PI - s) ? Length : 0;
        }
    }
}
