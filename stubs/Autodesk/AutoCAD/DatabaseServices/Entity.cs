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
                var db = Database ?? HostApplicationServices.WorkingDatabase;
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
        public ObjectId BlockId => OwnerId;
        public string BlockName => OwnerId.IsNull ? null : ((BlockTableRecord)OwnerId.GetObject(OpenMode.ForRead)).Name;

        public void SetDatabaseDefaults() { }
        public void SetDatabaseDefaults(Database db) { }

        public virtual Extents3d GeometricExtents
        {
            get
            {
                var e = new Extents3d();
                foreach (var p in ExtentPoints()) e.AddPoint(p);
                return e;
            }
        }

        /// <summary>The points that bound the entity; each entity type gives its own.</summary>
        protected virtual System.Collections.Generic.IEnumerable<Point3d> ExtentPoints() { yield break; }
        /// <summary>The same points, for the stand-in's own use (e.g. the data a Civil surface takes from an entity).</summary>
        internal System.Collections.Generic.List<Point3d> StandInPoints() => new System.Collections.Generic.List<Point3d>(ExtentPoints());

        public virtual void TransformBy(Matrix3d transform) { }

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
