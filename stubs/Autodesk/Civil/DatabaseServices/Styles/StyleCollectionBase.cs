// Stand-in for Civil 3D's style collections: named styles of one kind, kept in a dictionary of the drawing. A new
// drawing has a "Standard" style of each kind, as Civil 3D's templates do.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public abstract class StyleCollectionBase : IEnumerable<ObjectId>
    {
        private readonly Database _db;
        private readonly string _key;
        private readonly Func<StyleBase> _factory;

        protected StyleCollectionBase(Database db, string key, Func<StyleBase> factory)
        {
            _db = db; _key = "AECC_STYLES_" + key; _factory = factory;
            if (Dict().Count == 0) Seed(db);
        }

        /// <summary>What a new drawing holds of this kind: a "Standard" style.</summary>
        internal virtual void Seed(Database db) => Add("Standard");

        private DBDictionary Dict()
        {
            var nod = (DBDictionary)_db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead);
            if (!nod.Contains(_key)) nod.SetAt(_key, new DBDictionary());
            return (DBDictionary)nod.GetAt(_key).GetObject(OpenMode.ForRead);
        }

        public int Count => Dict().Count;
        public bool Contains(string name) => Dict().Contains(name);
        public bool Contains(ObjectId id) { foreach (var e in Dict()) if (e.Value == id) return true; return false; }
        public ObjectId this[string name] => Dict().GetAt(name);
        public ObjectId this[int index]
        {
            get
            {
                int i = 0;
                foreach (var e in Dict()) if (i++ == index) return e.Value;
                throw new ArgumentOutOfRangeException(nameof(index));
            }
        }

        public ObjectId Add(string name)
        {
            if (Contains(name)) throw new ArgumentException("A style with this name already exists: " + name);
            var style = _factory();
            style.Name = name;
            return Dict().SetAt(name, style);
        }

        public void Remove(string name) => Dict().GetAt(name).GetObject(OpenMode.ForWrite).Erase();

        public IEnumerator<ObjectId> GetEnumerator() { foreach (var e in Dict()) yield return e.Value; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
