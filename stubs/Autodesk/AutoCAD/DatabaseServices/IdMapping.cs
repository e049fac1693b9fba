// Stand-in for AutoCAD's IdMapping: source ids mapped to their clones.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class IdMapping : IEnumerable<IdPair>, System.IDisposable
    {
        private readonly List<IdPair> _pairs = new List<IdPair>();
        public void Add(IdPair pair) => _pairs.Add(pair);
        public IdPair this[ObjectId key]
        {
            get
            {
                foreach (var p in _pairs) if (p.Key == key) return p;
                throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            }
        }
        public bool Contains(ObjectId key) => _pairs.Exists(p => p.Key == key);
        public IEnumerator<IdPair> GetEnumerator() => _pairs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
