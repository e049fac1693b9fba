// Stand-in for Civil 3D's TinSurfaceVertexCollection: the vertices of a TIN.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices
{
    public class TinSurfaceVertexCollection : IEnumerable<TinSurfaceVertex>
    {
        private readonly List<TinSurfaceVertex> _items = new List<TinSurfaceVertex>();
        internal TinSurfaceVertexCollection(Surface surface, TinModel model)
        {
            for (int i = 0; i < model.Points.Count; i++) _items.Add(new TinSurfaceVertex(surface, model, i));
        }
        public int Count => _items.Count;
        public TinSurfaceVertex this[int index] => _items[index];
        public IEnumerator<TinSurfaceVertex> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
