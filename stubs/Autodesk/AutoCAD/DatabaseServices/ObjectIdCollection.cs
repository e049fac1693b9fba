// Stand-in for AutoCAD's ObjectIdCollection.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids) { }
        public new int Add(ObjectId id) { base.Add(id); return Count - 1; }
    }
}
