// Stand-in for Civil 3D's AlignmentEntityCollection: the pieces of an alignment in station order.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class AlignmentEntityCollection : IEnumerable<AlignmentEntity>
    {
        private readonly List<AlignmentEntity> _items;
        internal AlignmentEntityCollection(List<AlignmentEntity> items) { _items = items; }
        public int Count => _items.Count;
        public AlignmentEntity this[int index] => _items[index];
        public IEnumerator<AlignmentEntity> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
