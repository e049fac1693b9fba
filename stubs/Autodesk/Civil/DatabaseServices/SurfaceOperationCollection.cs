// Stand-in for Civil 3D's SurfaceOperationCollection: the ordered definition of a surface. Removing or moving an
// operation leaves the surface out of date until it is rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.DatabaseServices
{
    public class SurfaceOperationCollection : IEnumerable<SurfaceOperation>
    {
        private readonly List<SurfaceOperation> _ops = new List<SurfaceOperation>();
        internal SurfaceOperationCollection(Surface surface) { Surface = surface; }
        internal Surface Surface { get; }

        public int Count => _ops.Count;
        public SurfaceOperation this[int index] => _ops[index];

        internal void Append(SurfaceOperation op) { op.Owner = this; _ops.Add(op); }
        internal int IndexOf(SurfaceOperation op) => _ops.IndexOf(op);
        internal void Reset(List<SurfaceOperation> ops) { _ops.Clear(); foreach (var op in ops) Append(op); }
        internal void Move(SurfaceOperation op, int index)
        {
            _ops.Remove(op);
            _ops.Insert(index, op);
            Surface.Changed();
        }

        public void RemoveAt(int index)
        {
            if (index < 0 || index >= _ops.Count) throw new ArgumentOutOfRangeException(nameof(index));
            _ops[index].Owner = null;
            _ops.RemoveAt(index);
            Surface.Changed();
        }

        public bool Remove(Guid guid)
        {
            int i = _ops.FindIndex(o => o.Guid == guid);
            if (i < 0) return false;
            RemoveAt(i);
            return true;
        }

        public IEnumerator<SurfaceOperation> GetEnumerator() => _ops.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
