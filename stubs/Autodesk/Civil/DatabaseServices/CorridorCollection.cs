// Stand-in for Civil 3D's CorridorCollection: the corridors of a drawing (model space), by id.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.DatabaseServices
{
    public class CorridorCollection : IEnumerable<ObjectId>
    {
        private readonly Autodesk.Civil.ApplicationServices.CivilDocument _document;
        internal CorridorCollection(Autodesk.Civil.ApplicationServices.CivilDocument document) { _document = document; }

        public int Count => _document.IdsOf<Corridor>().Count;

        public ObjectId Add(string corridorName)
        {
            var db = _document.Database;
            var ms = (BlockTableRecord)((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite);
            var corridor = new Corridor { Name = corridorName };
            var id = ms.AppendEntity(corridor);
            db.TransactionManager.AddNewlyCreatedDBObject(corridor, true);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator() { foreach (ObjectId id in _document.IdsOf<Corridor>()) yield return id; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
