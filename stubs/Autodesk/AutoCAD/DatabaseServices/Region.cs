// Stand-in for AutoCAD's Region: planar loops (outer loops counter-clockwise, holes clockwise in the region's
// own plane). Area is real; booleans are done in that plane by the Clipper2 polygon library.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Clipper2Lib;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Edges here are straight pieces between the curves' sampled points, so a region of one face
    /// always explodes into Line objects, unlike AutoCAD, which gives back the lines, arcs,
    /// circles, ellipses or splines of the boundary; booleans also map the other region's loops
    /// into this region's plane and let Clipper2 round coordinates to eight decimals.
    /// </summary>
    public class Region : Entity
    {
        private const int Precision = 8;
        private List<List<Point3d>> _loops = new List<List<Point3d>>();
        private Point3d _origin = Point3d.Origin;

        public Vector3d Normal { get; private set; } = Vector3d.ZAxis;
        public double Area => Math.Abs(Clipper.Area(ToPaths(_loops)));
        public double Perimeter
        {
            get
            {
                double sum = 0;
                foreach (var l in _loops) for (int i = 0; i < l.Count; i++) sum += l[i].DistanceTo(l[(i + 1) % l.Count]);
                return sum;
            }
        }

        /// <summary>One region for each closed loop: closed curves, or open curves joined end to end.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curves)
        {
            var result = new DBObjectCollection();
            var open = new List<List<Point3d>>();
            foreach (DBObject o in curves)
            {
                if (!(o is Curve c)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
                var pts = c.SamplePoints().Select(kv => kv.Value).ToList();
                // Curves of no length and repeats of a curve already taken (either way round) add no loop.
                if (pts.Zip(pts.Skip(1), (p, q) => p.DistanceTo(q)).Sum() < 1e-9) continue;
                if (open.Exists(o => o.Count == pts.Count && (o.SequenceEqual(pts) || o.AsEnumerable().Reverse().SequenceEqual(pts)))) continue;
                bool closed = c.Closed || pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-9;
                if (closed) { AddLoop(result, pts); continue; }
                open.Add(pts);
            }
            while (open.Count > 0)
            {
                var chain = open[0]; open.RemoveAt(0);
                bool grown = true;
                while (grown && chain[0].DistanceTo(chain[chain.Count - 1]) > 1e-6)
                {
                    grown = false;
                    for (int i = 0; i < open.Count; i++)
                    {
                        var seg = open[i];
                        if (chain[chain.Count - 1].DistanceTo(seg[0]) < 1e-6) chain.AddRange(seg.Skip(1));
                        else if (chain[chain.Count - 1].DistanceTo(seg[seg.Count - 1]) < 1e-6) { seg.Reverse(); chain.AddRange(seg.Skip(1)); }
                        else continue;
                        open.RemoveAt(i); grown = true; break;
                    }
                }
                if (chain.Count > 3 && chain[0].DistanceTo(chain[chain.Count - 1]) < 1e-6) AddLoop(result, chain);
            }
            if (result.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "eInvalidInput: no closed loop");
            return result;
        }

        private static void AddLoop(DBObjectCollection result, List<Point3d> pts)
        {
            pts = new List<Point3d>(pts);
            if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) < 1e-9) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return;
            var r = new Region { _origin = pts[0], Normal = PlaneNormal(pts) };
            var path = r.ToPath(pts);
            if (Clipper.Area(path) < 0) pts.Reverse();
            r._loops.Add(pts);
            result.Add(r);
        }

        private static Vector3d PlaneNormal(List<Point3d> pts)
        {
            // Newell's method; a plan loop gets +Z.
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
            }
            var n = new Vector3d(x, y, z);
            if (n.Length < 1e-12) return Vector3d.ZAxis;
            n = n.GetNormal();
            return n.Z < -1e-9 || (Math.Abs(n.Z) <= 1e-9 && (n.X + n.Y) < 0) ? n.Negate() : n;
        }

        private void Basis(out Vector3d u, out Vector3d v)
        {
            u = Math.Abs(Normal.Z) > 0.9 ? Vector3d.XAxis : Vector3d.ZAxis.CrossProduct(Normal).GetNormal();
            u = (u - Normal * u.DotProduct(Normal)).GetNormal();
            v = Normal.CrossProduct(u);
        }

        private PathD ToPath(List<Point3d> pts)
        {
            Basis(out var u, out var v);
            var path = new PathD(pts.Count);
            foreach (var p in pts) { var d = p - _origin; path.Add(new PointD(d.DotProduct(u), d.DotProduct(v))); }
            return path;
        }

        private PathsD ToPaths(List<List<Point3d>> loops)
        {
            var paths = new PathsD();
            foreach (var l in loops) paths.Add(ToPath(l));
            return paths;
        }

        private List<Point3d> FromPath(PathD path)
        {
            Basis(out var u, out var v);
            return path.Select(p => _origin + u * p.x + v * p.y).ToList();
        }

        public void BooleanOperation(BooleanOperationType operation, Region other)
        {
            var clip = new PathsD();
            foreach (var l in other._loops) clip.Add(ToPath(l));
            var type = operation == BooleanOperationType.BoolUnite ? ClipType.Union
                : operation == BooleanOperationType.BoolIntersect ? ClipType.Intersection : ClipType.Difference;
            var result = Clipper.BooleanOp(type, ToPaths(_loops), clip, FillRule.NonZero, Precision);
            _loops = result.Where(p => p.Count >= 3).Select(FromPath).ToList();
            // The argument is emptied, as AutoCAD does.
            other._loops.Clear();
        }

        /// <summary>A region of one face explodes into its edges (lines); one of several faces into a region per face.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            var paths = _loops.Select(ToPath).ToList();
            var outers = Enumerable.Range(0, paths.Count).Where(i => Clipper.Area(paths[i]) > 0).ToList();
            if (outers.Count > 1)
            {
                foreach (int o in outers)
                {
                    var r = new Region { _origin = _origin, Normal = Normal };
                    r.CopyLayerFrom(this);
                    r._loops.Add(_loops[o]);
                    for (int h = 0; h < paths.Count; h++)
                        if (Clipper.Area(paths[h]) < 0 && Clipper.PointInPolygon(paths[h][0], paths[o], Precision) != PointInPolygonResult.IsOutside)
                            r._loops.Add(_loops[h]);
                    entitySet.Add(r);
                }
                return;
            }
            foreach (var l in _loops)
                for (int i = 0; i < l.Count; i++)
                {
                    var line = new Line(l[i], l[(i + 1) % l.Count]);
                    line.CopyLayerFrom(this);
                    entitySet.Add(line);
                }
        }

        protected override IEnumerable<Point3d> ExtentPoints() => _loops.SelectMany(l => l);

        public override void TransformBy(Matrix3d transform)
        {
            _loops = _loops.Select(l => l.Select(transform.Transform).ToList()).ToList();
            _origin = transform.Transform(_origin);
            var n = transform.Transform(Normal);
            Normal = n.Length < 1e-12 ? Normal : n.GetNormal();
        }

        public override object Clone()
        {
            var c = (Region)base.Clone();
            c._loops = _loops.Select(l => new List<Point3d>(l)).ToList();
            return c;
        }

        /// <summary>The loops, for the solid stand-in that is made from this region.</summary>
        internal IList<List<Point3d>> Loops => _loops;
    }
}
