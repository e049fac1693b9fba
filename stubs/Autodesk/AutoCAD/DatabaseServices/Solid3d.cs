// Stand-in for AutoCAD's Solid3d. The solid modeller is not rebuilt: a solid keeps what it was made from
// (kind, profile points, path), its extents, an estimated volume (profile area times length; booleans add or
// take away the other solid's volume) and the list of operations applied to it.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Extrude ignores its taper angle and CreateExtrudedSolid its sweep options, where AutoCAD
    /// tapers the sides and applies the options; sweeps use only the options' base point, and lofts
    /// ignore guide curves, path and options; Slice splits the volume by the share of defining
    /// points on each side; and TransformBy leaves the volume unchanged when scaling, whereas
    /// AutoCAD's volume scales with the solid.
    /// </summary>
    public class Solid3d : Entity
    {
        private List<Point3d> _points = new List<Point3d>();
        private double _volume;

        public string Kind { get; private set; } = "Empty";
        public List<string> Operations { get; private set; } = new List<string>();
        public Solid3dMassProperties MassProperties => new Solid3dMassProperties(_volume, Centroid());
        public bool IsNull => _points.Count == 0;
        /// <summary>The points the solid was made from (the stand-in faceter meshes their hull).</summary>
        internal IReadOnlyList<Point3d> DefiningPoints => _points;

        private Point3d Centroid()
        {
            if (_points.Count == 0) return Point3d.Origin;
            return new Point3d(_points.Average(p => p.X), _points.Average(p => p.Y), _points.Average(p => p.Z));
        }

        private static double AreaOf(Entity e)
        {
            if (e is Region r) return r.Area;
            if (e is Curve c) return c.Area;
            return 0;
        }

        private static IEnumerable<Point3d> PointsOf(Entity e)
        {
            if (e is Region r) return r.Loops.SelectMany(l => l);
            if (e is Curve c) return c.SamplePoints().Select(kv => kv.Value);
            return Enumerable.Empty<Point3d>();
        }

        private void Make(string kind, IEnumerable<Point3d> points, double volume)
        {
            if (volume <= 1e-12) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: " + kind + " gives no volume");
            Kind = kind; _points = points.ToList(); _volume = volume;
            Operations.Add(kind);
        }

        public void CreateExtrudedSolid(Entity profile, Vector3d direction, SweepOptions sweepOptions)
        {
            var n = profile is Region r ? r.Normal : Vector3d.ZAxis;
            var pts = PointsOf(profile).ToList();
            Make("Extrude", pts.Concat(pts.Select(p => p + direction)), AreaOf(profile) * Math.Abs(direction.DotProduct(n)));
        }

        public void Extrude(Region region, double height, double taperAngle)
            => CreateExtrudedSolid(region, region.Normal * height, null);

        public void CreateSweptSolid(Entity sweepEntity, Entity pathEntity, SweepOptions sweepOptions)
        {
            var path = pathEntity as Curve ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            var s = path.SamplePoints();
            double len = 0;
            for (int i = 1; i < s.Count; i++) len += s[i].Value.DistanceTo(s[i - 1].Value);
            var prof = PointsOf(sweepEntity).ToList();
            // Without a base point the profile is taken as drawn at the path start and carried along the path.
            var basePt = sweepOptions != null && sweepOptions.BasePointSet ? sweepOptions.BasePoint : s[0].Value;
            var pts = new List<Point3d>();
            foreach (var kv in s) foreach (var p in prof) pts.Add(kv.Value + (p - basePt));
            Make("Sweep", pts, AreaOf(sweepEntity) * len);
        }

        public void CreateLoftedSolid(Entity[] crossSectionCurves, Entity[] guideCurves, Entity pathCurve, LoftOptions options)
        {
            if (crossSectionCurves == null || crossSectionCurves.Length < 2) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            double vol = 0;
            for (int i = 1; i < crossSectionCurves.Length; i++)
            {
                var a = PointsOf(crossSectionCurves[i - 1]).ToList(); var b = PointsOf(crossSectionCurves[i]).ToList();
                var ca = new Point3d(a.Average(p => p.X), a.Average(p => p.Y), a.Average(p => p.Z));
                var cb = new Point3d(b.Average(p => p.X), b.Average(p => p.Y), b.Average(p => p.Z));
                vol += (AreaOf(crossSectionCurves[i - 1]) + AreaOf(crossSectionCurves[i])) / 2 * ca.DistanceTo(cb);
            }
            Make("Loft", crossSectionCurves.SelectMany(PointsOf), vol);
        }

        public void BooleanOperation(BooleanOperationType operation, Solid3d solid)
        {
            if (solid == null || solid.IsNull) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            if (operation == BooleanOperationType.BoolUnite) { _volume += solid._volume; _points.AddRange(solid._points); }
            else if (operation == BooleanOperationType.BoolSubtract) _volume = Math.Max(0, _volume - solid._volume);
            else _volume = Math.Min(_volume, solid._volume);
            Operations.Add(operation + ":" + solid.Kind);
            // The argument is emptied, as AutoCAD does.
            solid._points.Clear(); solid._volume = 0;
        }

        /// <summary>Cuts by the plane; this keeps the side behind the normal, the returned solid the other side.</summary>
        public Solid3d Slice(Plane plane, bool getNegHalfToo)
        {
            var behind = _points.Where(p => (p - plane.PointOnPlane).DotProduct(plane.Normal) <= 1e-9).ToList();
            var ahead = _points.Where(p => (p - plane.PointOnPlane).DotProduct(plane.Normal) >= -1e-9).ToList();
            double f = _points.Count == 0 ? 0 : (double)behind.Count / _points.Count;
            Solid3d other = null;
            if (getNegHalfToo)
            {
                other = new Solid3d { Kind = Kind, _points = ahead, _volume = _volume * (1 - f) };
                other.Operations.AddRange(Operations); other.Operations.Add("Slice");
                other.CopyLayerFrom(this);
            }
            _points = behind; _volume *= f;
            Operations.Add("Slice");
            return other;
        }

        protected override IEnumerable<Point3d> ExtentPoints() => _points;

        public override void TransformBy(Matrix3d transform)
        {
            _points = _points.Select(transform.Transform).ToList();
            Operations.Add("Transform");
        }

        public override object Clone()
        {
            var c = (Solid3d)base.Clone();
            c._points = new List<Point3d>(_points);
            c.Operations = new List<string>(Operations);
            return c;
        }
    }
}
