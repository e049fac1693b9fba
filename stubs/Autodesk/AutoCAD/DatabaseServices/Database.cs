// Stand-in for AutoCAD's drawing database: every object lives in memory, keyed by handle, with the symbol tables
// and the named objects dictionary a new drawing has.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 0x20;

        public Database() : this(true, true) { }
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            BlockTableId = AddObject(new BlockTable(), ObjectId.Null);
            LayerTableId = AddObject(new LayerTable(), ObjectId.Null);
            TextStyleTableId = AddObject(new TextStyleTable(), ObjectId.Null);
            LinetypeTableId = AddObject(new LinetypeTable(), ObjectId.Null);
            RegAppTableId = AddObject(new RegAppTable(), ObjectId.Null);
            NamedObjectsDictionaryId = AddObject(new DBDictionary(), ObjectId.Null);
            var bt = (BlockTable)BlockTableId.Target;
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            bt.Add(ms);
            bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            CurrentSpaceId = ms.ObjectId;
            var layer0 = new LayerTableRecord { Name = "0" };
            ((LayerTable)LayerTableId.Target).Add(layer0);
            Clayer = layer0.ObjectId;
            var standard = new TextStyleTableRecord { Name = "Standard" };
            ((TextStyleTable)TextStyleTableId.Target).Add(standard);
            Textstyle = standard.ObjectId;
            foreach (var lt in new[] { "ByBlock", "ByLayer", "Continuous" })
                ((LinetypeTable)LinetypeTableId.Target).Add(new LinetypeTableRecord { Name = lt });
            ((RegAppTable)RegAppTableId.Target).Add(new RegAppTableRecord { Name = "ACAD" });
        }

        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        private bool _notifying;
        /// <summary>Changes made by a handler while it is notified raise no further notification.</summary>
        internal void RaiseObjectModified(DBObject obj)
        {
            if (_notifying) return;
            _notifying = true;
            try { ObjectModified?.Invoke(this, new ObjectEventArgs(obj)); } finally { _notifying = false; }
        }
        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId TextStyleTableId { get; }
        public ObjectId LinetypeTableId { get; }
        public ObjectId RegAppTableId { get; }
        public ObjectId NamedObjectsDictionaryId { get; }
        public ObjectId CurrentSpaceId { get; set; }
        public ObjectId Clayer { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Tablestyle { get; set; }
        public string Filename { get; set; } = "Drawing1.dwg";
        /// <summary>The drawing's identity, made when the drawing is created.</summary>
        public string FingerprintGuid { get; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
        public UnitsValue Insunits { get; set; } = UnitsValue.Meters;

        /// <summary>
        /// Reading DWG files is the AutoCAD program's own work, which the stand-in host does not rebuild: the file
        /// must exist, and then eNotImplementedYet tells the caller that its content cannot be read here.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!System.IO.File.Exists(fileName)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, "eFileNotFound: " + fileName);
            throw new Runtime.Exception(Runtime.ErrorStatus.NotImplementedYet, "DWG files cannot be read by the stand-in host: " + fileName);
        }

        /// <summary>Inserts the source drawing's model space as a new block definition of this drawing.</summary>
        public ObjectId Insert(string blockName, Database source, bool preserveSourceDatabase)
        {
            var bt = (BlockTable)BlockTableId.GetObject(OpenMode.ForWrite);
            if (bt.Has(blockName)) throw new Runtime.Exception(Runtime.ErrorStatus.DuplicateRecordName, "eDuplicateRecordName: " + blockName);
            var definition = new BlockTableRecord { Name = blockName };
            ObjectId id = bt.Add(definition);
            var sourceModel = (BlockTableRecord)((BlockTable)source.BlockTableId.GetObject(OpenMode.ForRead))[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForRead);
            foreach (ObjectId entityId in sourceModel) definition.AppendEntity((Entity)((Entity)entityId.GetObject(OpenMode.ForRead)).Clone());
            return id;
        }

        /// <summary>Copies the entities into the owner block (each object's Clone gives its own deep copy).</summary>
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferXlation)
        {
            var owner = (BlockTableRecord)id.GetObject(OpenMode.ForWrite);
            foreach (ObjectId source in identifiers)
            {
                var copy = (Entity)source.GetObject(OpenMode.ForRead).Clone();
                copy.OwningDatabase = null;
                copy.HandleValue = 0;
                copy.OwnerId = ObjectId.Null;
                mapping.Add(new IdPair(source, owner.AppendEntity(copy), true));
            }
        }

        /// <summary>Writes the drawing to a file. The stand-in has no DWG writer: the file lists each live object
        /// (handle, type, layer, points) as text.</summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            using (var w = new System.IO.StreamWriter(fileName))
            {
                w.WriteLine("; stand-in drawing " + version);
                foreach (var o in Objects)
                {
                    var e = o as Entity;
                    w.Write(o.Handle + " " + o.GetType().Name);
                    if (e != null)
                    {
                        w.Write(" layer=" + e.Layer);
                        foreach (var p in e.StandInPoints()) w.Write(" " + p);
                    }
                    w.WriteLine();
                }
            }
            Filename = fileName;
        }

        /// <summary>Gives the object a handle and an owner in this database.</summary>
        internal ObjectId AddObject(DBObject obj, ObjectId owner)
        {
            if (obj.OwningDatabase != null) return obj.ObjectId;
            obj.OwningDatabase = this;
            obj.HandleValue = _nextHandle++;
            obj.OwnerId = owner;
            _objects[obj.HandleValue] = obj;
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
            return obj.ObjectId;
        }

        public ObjectId GetObjectId(bool createIfNotFound, Handle handle, int identifier)
        {
            DBObject o;
            if (_objects.TryGetValue(handle.Value, out o)) return o.ObjectId;
            throw new Runtime.Exception(ErrorStatus.KeyNotFound);
        }

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            DBObject o;
            id = _objects.TryGetValue(handle.Value, out o) ? o.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        /// <summary>All live objects, in handle order.</summary>
        internal IEnumerable<DBObject> Objects
        {
            get { foreach (var o in _objects.Values) if (!o.IsErased) yield return o; }
        }

        public void Dispose() { }
    }
}
