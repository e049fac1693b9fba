// Stand-in for Civil 3D's Alignment: a horizontal path of straight legs through plan vertices, stations counted
// from StartingStation. PointLocation and StationOffset are computed from that geometry (offset positive to the
// right). Its profiles are the Profile objects whose AlignmentId is this alignment.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Civil.DatabaseServices
{
    public class Alignment : Entity
    {
        private readonly List<Point2d> _vertices = new List<Point2d>();

        public Alignment() { }
        public Alignment(string name, IEnumerable<Point2d> vertices, double startingStation)
        {
            Name = name; _vertices.AddRange(vertices); StartingStation = startingStation;
        }

        public string Name { get; set; }
        public double StartingStation { get; private set; }
        public double Length
        {
            get { double l = 0; for (int i = 1; i < _vertices.Count; i++) l += _vertices[i].DistanceTo(_vertices[i - 1]); return l; }
        }
        public double EndingStation => StartingStation + Length;

        /// <summary>The straight legs between the vertices, with their stations.</summary>
        public AlignmentEntityCollection Entities
        {
            get
            {
                var items = new List<AlignmentEntity>();
                double st = StartingStation;
                for (int i = 1; i < _vertices.Count; i++)
                {
                    double l = _vertices[i].DistanceTo(_vertices[i - 1]);
                    items.Add(new AlignmentLine { StartStation = st, EndStation = st + l, StartPoint = _vertices[i - 1], EndPoint = _vertices[i] });
                    st += l;
                }
                return new AlignmentEntityCollection(items);
            }
        }

        protected override IEnumerable<Point3d> ExtentPoints() { foreach (var v in _vertices) yield return new Point3d(v.X, v.Y, 0); }

        public void PointLocation(double station, double offset, ref double easting, ref double northing)
        {
            if (station < StartingStation - 1e-6 || station > EndingStation + 1e-6) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput, "eInvalidInput: station out of range");
            double d = station - StartingStation;
            for (int i = 1; i < _vertices.Count; i++)
            {
                double seg = _vertices[i].DistanceTo(_vertices[i - 1]);
                if (d <= seg + 1e-9 || i == _vertices.Count - 1)
                {
                    var dir = (_vertices[i] - _vertices[i - 1]).GetNormal();
                    var p = _vertices[i - 1] + dir * Math.Min(d, seg);
                    easting = p.X + dir.Y * offset;
                    northing = p.Y - dir.X * offset;
                    return;
                }
                d -= seg;
            }
        }

        public void StationOffset(double easting, double northing, ref double station, ref double offset)
        {
            double best = double.MaxValue, run = 0;
            var q = new Point2d(easting, northing);
            for (int i = 1; i < _vertices.Count; i++)
            {
                var a = _vertices[i - 1]; var ab = _vertices[i] - a; double len = ab.Length;
                double t = len <= 0 ? 0 : Math.Max(0, Math.Min(len, (q - a).DotProduct(ab) / len));
                var dir = len <= 0 ? new Vector2d(1, 0) : ab * (1 / len);
                var foot = a + dir * t;
                double dist = foot.DistanceTo(q);
                if (dist < best)
                {
                    best = dist; station = StartingStation + run + t;
                    offset = (q - foot).DotProduct(new Vector2d(dir.Y, -dir.X));
                }
                run += len;
            }
        }

        public ObjectIdCollection GetProfileIds()
        {
            var ids = new ObjectIdCollection();
            if (Database == null) return ids;
            foreach (var o in Database.Objects)
                if (o is Profile p && p.AlignmentId == ObjectId) ids.Add(o.ObjectId);
            return ids;
        }
    }
}
