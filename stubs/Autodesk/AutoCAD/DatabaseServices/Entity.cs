// Stand-in for AutoCAD's Entity: a drawable object with layer, colour and a geometry that TransformBy changes.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Entity : DBObject
    {
        private string _layer = "0";
        public string Layer
        {
            get => _layer;
            set
            {
                var db = Database ?? _defaultsDb ?? HostApplicationServices.WorkingDatabase;
                if (db != null && !((LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead)).Has(value))
                    throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "eKeyNotFound: layer " + value);
                _layer = value;
            }
        }
        public ObjectId LayerId
        {
            get
            {
                var db = Database ?? HostApplicationServices.WorkingDatabase;
                var lt = (LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead);
                return lt.Has(_layer) ? lt[_layer] : ObjectId.Null;
            }
            set => _layer = ((LayerTableRecord)value.GetObject(OpenMode.ForRead)).Name;
        }
        internal void CopyLayerFrom(Entity other) => _layer = other._layer;
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public string Linetype { get; set; } = "ByLayer";
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public bool Visible { get; set; } = true;
        public Transparency Transparency { get; set; } = new Transparency(255);
        public ObjectId BlockId => OwnerId;
        public string BlockName => OwnerId.IsNull ? null : ((BlockTableRecord)OwnerId.GetObject(OpenMode.ForRead)).Name;

        public void SetDatabaseDefaults() { }
        public void Highlight() { }
        public void Unhighlight() { }
        private Database _defaultsDb;
        /// <summary>Takes the defaults (e.g. the layers it may use) from that database before it is added to it.</summary>
        public void SetDatabaseDefaults(Database db) { _defaultsDb = db; }

        public virtual Extents3d GeometricExtents
        {
            get
            {
                var e = new Extents3d();
                foreach (var p in ExtentPoints()) e.AddPoint(p);
                return e;
            }
        }

        /// <summary>The bounding box, or null for an entity without extents.</summary>
        public Extents3d? Bounds
        {
            get
            {
                var points = StandInPoints();
                if (points.Count == 0) return null;
                var e = new Extents3d();
                foreach (var p in points) e.AddPoint(p);
                return e;
            }
        }

        /// <summary>The points that bound the entity; each entity type gives its own.</summary>
        protected virtual System.Collections.Generic.IEnumerable<Point3d> ExtentPoints() { yield break; }
        /// <summary>The same points, for the stand-in's own use (e.g. the data a Civil surface takes from an entity).</summary>
        internal System.Collections.Generic.List<Point3d> StandInPoints() => new System.Collections.Generic.List<Point3d>(ExtentPoints());

        public virtual void TransformBy(Matrix3d transform) { }

        /// <summary>The simpler entities this one breaks into (copies, not in the database); eNotApplicable where there are none.</summary>
        public virtual void Explode(DBObjectCollection entitySet) => throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "eNotApplicable");

        /// <summary>Plan intersections of two curves' pieces; an extended open curve runs on past its first and last pieces.</summary>
        public void IntersectWith(Entity other, Intersect intersectType, Point3dCollection points, System.IntPtr thisGraphicSystemMarker, System.IntPtr otherGraphicSystemMarker)
        {
            if (!(this is Curve a) || !(other is Curve b)) return;
            var sa = a.SamplePoints(); var sb = b.SamplePoints();
            bool extendA = (intersectType & Intersect.ExtendThis) != 0 && !a.Closed, extendB = (intersectType & Intersect.ExtendArgument) != 0 && !b.Closed;
            for (int i = 1; i < sa.Count; i++)
                for (int j = 1; j < sb.Count; j++)
                {
                    Point3d p = sa[i - 1].Value, p2 = sa[i].Value, q = sb[j - 1].Value, q2 = sb[j].Value;
                    double rx = p2.X - p.X, ry = p2.Y - p.Y, sx = q2.X - q.X, sy = q2.Y - q.Y;
                    double den = rx * sy - ry * sx;
                    if (System.Math.Abs(den) < 1e-12) continue;
                    double t = ((q.X - p.X) * sy - (q.Y - p.Y) * sx) / den, u = ((q.X - p.X) * ry - (q.Y - p.Y) * rx) / den;
                    if ((t < -1e-9 && !(extendA && i == 1)) || (t > 1 + 1e-9 && !(extendA && i == sa.Count - 1))) continue;
                    if ((u < -1e-9 && !(extendB && j == 1)) || (u > 1 + 1e-9 && !(extendB && j == sb.Count - 1))) continue;
                    var hit = p + (p2 - p) * t;
                    bool dup = false;
                    foreach (Point3d e in points) if (e.DistanceTo(hit) < 1e-9) dup = true;
                    if (!dup) points.Add(hit);
                }
        }

        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var copy = (Entity)Clone();
            copy.OwningDatabase = null;
            copy.HandleValue = 0;
            copy.OwnerId = ObjectId.Null;
            copy.TransformBy(transform);
            return copy;
        }
    }
}
