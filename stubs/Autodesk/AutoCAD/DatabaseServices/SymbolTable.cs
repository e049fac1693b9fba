// Stand-in for AutoCAD's SymbolTable: named records, case-insensitive, enumerated as ObjectIds.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<SymbolTableRecord> _records = new List<SymbolTableRecord>();

        private SymbolTableRecord Find(string name)
            => _records.Find(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => !id.IsNull && _records.Contains(id.Target as SymbolTableRecord) && !id.IsErased;

        public ObjectId this[string name]
        {
            get
            {
                var r = Find(name);
                if (r == null) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
                return r.ObjectId;
            }
        }

        /// <summary>
        /// There is no check that the table is open for write, unlike AutoCAD, which throws
        /// eNotOpenForWrite.
        /// </summary>
        public ObjectId Add(SymbolTableRecord record)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (string.IsNullOrEmpty(record.Name) || Find(record.Name) != null) throw new Runtime.Exception(ErrorStatus.DuplicateRecordName);
            _records.Add(record);
            var id = Database.AddObject(record, ObjectId);
            (record as BlockTableRecord)?.AddAppendedEntities();
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            foreach (var r in _records.ToArray()) if (!r.IsErased) yield return r.ObjectId;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
