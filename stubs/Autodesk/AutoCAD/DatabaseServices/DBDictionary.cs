// Stand-in for AutoCAD's DBDictionary: named entries, enumerated as DBDictionaryEntry.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly SortedDictionary<string, DBObject> _entries = new SortedDictionary<string, DBObject>(StringComparer.OrdinalIgnoreCase);

        public bool Contains(string key) => _entries.TryGetValue(key, out var o) && !o.IsErased;
        public int Count { get { int n = 0; foreach (var o in _entries.Values) if (!o.IsErased) n++; return n; } }

        public ObjectId GetAt(string key)
        {
            if (!Contains(key)) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            return _entries[key].ObjectId;
        }

        public ObjectId this[string key] => GetAt(key);

        public ObjectId SetAt(string key, DBObject value)
        {
            if (Database == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            if (_entries.TryGetValue(key, out var old) && !ReferenceEquals(old, value) && !old.IsErased) old.Erase();
            _entries[key] = value;
            return Database.AddObject(value, ObjectId);
        }

        /// <summary>
        /// A missing or erased key gives ObjectId.Null in this stub, where AutoCAD throws a
        /// key-not-found error.
        /// </summary>
        public ObjectId Remove(string key)
        {
            var id = Contains(key) ? _entries[key].ObjectId : ObjectId.Null;
            _entries.Remove(key);
            return id;
        }
        public void Remove(ObjectId id)
        {
            foreach (var kv in new List<KeyValuePair<string, DBObject>>(_entries))
                if (kv.Value.ObjectId == id) _entries.Remove(kv.Key);
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator()
        {
            foreach (var kv in new List<KeyValuePair<string, DBObject>>(_entries))
                if (!kv.Value.IsErased) yield return new DBDictionaryEntry(kv.Key, kv.Value.ObjectId);
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; m_value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
        private ObjectId m_value;
    }
}
