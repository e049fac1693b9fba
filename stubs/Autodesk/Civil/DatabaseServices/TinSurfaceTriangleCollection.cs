// Stand-in for Civil 3D's TinSurfaceTriangleCollection: the triangles of a TIN as they stand.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class TinSurfaceTriangleCollection : IEnumerable<TinSurfaceTriangle>, System.IDisposable
    {
        private readonly List<TinSurfaceTriangle> _items = new List<TinSurfaceTriangle>();
        internal TinSurfaceTriangleCollection(Surface surface, TinModel model, bool includeHidden)
        {
            for (int t = 0; t < model.Triangles.Count; t++) if (model.Keeps(t, includeHidden)) _items.Add(new TinSurfaceTriangle(surface, model, t));
        }
        public int Count => _items.Count;
        public void Dispose() { }
        public TinSurfaceTriangle this[int index] => _items[index];
        public IEnumerator<TinSurfaceTriangle> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
