// Stand-in for AutoCAD's BlockTableRecord: a named block holding entities (model space is one).
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        private readonly List<Entity> _entities = new List<Entity>();

        public Point3d Origin { get; set; }
        public bool IsLayout => Name == ModelSpace || Name == PaperSpace;
        public bool IsAnonymous => Name != null && Name.StartsWith("*") && !IsLayout;
        public bool IsFromExternalReference => false;
        /// <summary>The block's preview image; the host draws no previews, so there is none.</summary>
        public System.Drawing.Bitmap PreviewIcon => null;

        private ObjectId _drawOrderTableId;
        /// <summary>The block's draw order table, made when first asked for.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (_drawOrderTableId.IsNull && Database != null) _drawOrderTableId = Database.AddObject(new DrawOrderTable(ObjectId), ObjectId);
                return _drawOrderTableId;
            }
        }

        /// <summary>A record not yet in a database keeps the entity until SymbolTable.Add puts it there.</summary>
        public ObjectId AppendEntity(Entity entity)
        {
            _entities.Add(entity);
            return Database == null ? ObjectId.Null : Database.AddObject(entity, ObjectId);
        }

        internal void AddAppendedEntities() { foreach (var e in _entities) Database.AddObject(e, ObjectId); }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (var e in _entities.ToArray()) if (!e.IsErased) yield return e.ObjectId;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
