// Stand-in for Civil 3D's point group collection, kept in a dictionary of the drawing; "_All Points" always exists.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Civil.DatabaseServices
{
    public class PointGroupCollection : IEnumerable<ObjectId>
    {
        private const string DictionaryName = "AECC_POINT_GROUPS";
        private readonly Database _db;

        internal PointGroupCollection(Database db)
        {
            _db = db;
            if (!Dict().Contains("_All Points"))
                Dict().SetAt("_All Points", new PointGroup { Name = "_All Points", IsAllPointsGroup = true });
        }

        private DBDictionary Dict()
        {
            var nod = (DBDictionary)_db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead);
            if (!nod.Contains(DictionaryName)) nod.SetAt(DictionaryName, new DBDictionary());
            return (DBDictionary)nod.GetAt(DictionaryName).GetObject(OpenMode.ForRead);
        }

        public ObjectId AllPointsPointGroupId => Dict().GetAt("_All Points");
        public int Count => Dict().Count;
        public bool Contains(string name) => Dict().Contains(name);
        public ObjectId this[string name] => Dict().GetAt(name);
        public ObjectId this[int index] { get { int i = 0; foreach (var id in this) if (i++ == index) return id; throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidIndex); } }

        public ObjectId Add(string name)
        {
            if (Contains(name)) throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DuplicateKey);
            return Dict().SetAt(name, new PointGroup { Name = name });
        }

        public void Remove(ObjectId id) { Dict().Remove(id); id.GetObject(OpenMode.ForWrite).Erase(); }
        /// <summary>
        /// Does nothing: each group works out its members from its query whenever it is read, so
        /// there is no stored membership for this call to refresh, unlike in Civil 3D.
        /// </summary>
        public void UpdateAllPointGroups() { }

        public IEnumerator<ObjectId> GetEnumerator() { foreach (var e in Dict()) yield return e.Value; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
