// Stand-in for Civil 3D's TinSurfaceTriangle: a triangle of a TIN (vertices counter-clockwise in plan).
namespace Autodesk.Civil.DatabaseServices
{
    public class TinSurfaceTriangle
    {
        private readonly TinModel _model;
        private readonly int _index;
        private readonly Surface _surface;
        internal TinSurfaceTriangle(Surface surface, TinModel model, int index)
        {
            _surface = surface; _model = model; _index = index;
            var t = model.Triangles[index];
            Vertex1 = new TinSurfaceVertex(surface, model, t[0]);
            Vertex2 = new TinSurfaceVertex(surface, model, t[1]);
            Vertex3 = new TinSurfaceVertex(surface, model, t[2]);
        }
        public TinSurfaceVertex Vertex1 { get; }
        public TinSurfaceVertex Vertex2 { get; }
        public TinSurfaceVertex Vertex3 { get; }
        public TinSurfaceEdge Edge1 => new TinSurfaceEdge(Vertex1, Vertex2);
        public TinSurfaceEdge Edge2 => new TinSurfaceEdge(Vertex2, Vertex3);
        public TinSurfaceEdge Edge3 => new TinSurfaceEdge(Vertex3, Vertex1);
        public bool IsVisible => _model.States[_index] == TinModel.Visible;
        /// <summary>Whether the surface still has this triangle as it is now (it may have been rebuilt since).</summary>
        public bool IsValid => _surface.Model == _model;
        public override bool Equals(object obj) => obj is TinSurfaceTriangle t && t._model == _model && t._index == _index;
        public override int GetHashCode() => _index;
    }
}
