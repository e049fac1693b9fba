/*
 * Treats a straight segment between two plan points as the culvert axis: positions move along a
 * fixed unit direction, and the tangent is that same direction everywhere.
 */
using System;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia.MenfezModulu.Geometry
{
    public sealed class StraightCulvertAxisGeometry : ICulvertAxisGeometry
    {
        private readonly Point2d _start;
        private readonly Point2d _end;
        private readonly Vector2d _direction;

        public double Length { get; private set; }

        public StraightCulvertAxisGeometry(Point2d start, Point2d end)
        {
            _start = start;
            _end = end;
            Vector2d raw = end - start;
            Length = raw.Length;
            // Coincident endpoints are rejected because a zero vector has no direction to
            // normalise.
            if (Length <= 1e-9) throw new ArgumentException("Menfez ekseni sıfır uzunlukta olamaz.");
            _direction = raw.GetNormal();
        }

        /// <summary>
        /// The distance is not clamped, so negative values or values beyond Length extend the line
        /// past its endpoints.
        /// </summary>
        public Point2d GetPoint(double distanceFromStart) { return _start + (_direction * distanceFromStart); }
        public Vector2d GetTangent(double distanceFromStart) { return _direction; }
    }
}
