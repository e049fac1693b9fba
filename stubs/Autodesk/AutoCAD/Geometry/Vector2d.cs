// Stand-in for AutoCAD's Vector2d (real math).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector2d : IEquatable<Vector2d>
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double LengthSqrd => X * X + Y * Y;
        public Vector2d MultiplyBy(double factor) => this * factor;
        /// <summary>Angle from the X axis, 0 to 2π.</summary>
        public double Angle { get { double a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector2d GetNormal() { double l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public double GetAngleTo(Vector2d v)
        {
            double d = Length * v.Length;
            return d == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(v) / d)));
        }
        public Vector2d RotateBy(double angle) => new Vector2d(X * Math.Cos(angle) - Y * Math.Sin(angle), X * Math.Sin(angle) + Y * Math.Cos(angle));
        public Vector2d Negate() => new Vector2d(-X, -Y);
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public bool IsParallelTo(Vector2d v) => Math.Abs(X * v.Y - Y * v.X) <= 1e-9 * Math.Max(1, Length * v.Length);
        public bool IsEqualTo(Vector2d v) => new Vector2d(X - v.X, Y - v.Y).Length <= Tolerance.Global.EqualVector;
        /// <summary>
        /// The plane is ignored and Z is set to 0, unlike AutoCAD, which maps the vector into the
        /// given plane.
        /// </summary>
        public Vector3d Convert3d(Plane plane) => new Vector3d(X, Y, 0);

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
        public static Vector2d operator *(double s, Vector2d a) => a * s;
        public static Vector2d operator /(Vector2d a, double s) => new Vector2d(a.X / s, a.Y / s);
        public static bool operator ==(Vector2d a, Vector2d b) => a.Equals(b);
        public static bool operator !=(Vector2d a, Vector2d b) => !a.Equals(b);
        public bool Equals(Vector2d o) => X == o.X && Y == o.Y;
        public override bool Equals(object obj) => obj is Vector2d v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => new Point2d(X, Y).ToString();
    }
}
