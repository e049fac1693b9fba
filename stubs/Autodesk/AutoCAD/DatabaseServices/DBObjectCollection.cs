// Stand-in for AutoCAD's DBObjectCollection: a list of database objects, disposing them with itself.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class DBObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<DBObject> _items = new List<DBObject>();
        public int Count => _items.Count;
        public DBObject this[int index] => _items[index];
        public int Add(DBObject obj) { _items.Add(obj); return _items.Count - 1; }
        public void Remove(DBObject obj) => _items.Remove(obj);
        public bool Contains(DBObject obj) => _items.Contains(obj);
        public void Clear() => _items.Clear();
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }
}
