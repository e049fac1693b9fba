// Stand-in for AutoCAD's AttributeCollection: the attribute references a block reference owns.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly BlockReference _owner;
        private readonly List<ObjectId> _ids = new List<ObjectId>();
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public int Count => _ids.Count;
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            if (_owner.Database == null) throw new Runtime.Exception(Runtime.ErrorStatus.NotInDatabase);
            var id = _owner.Database.AddObject(attribute, _owner.ObjectId);
            _ids.Add(id);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
