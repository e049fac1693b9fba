// Stand-in for Civil 3D's TinSurfaceEdge: an edge of a TIN between two vertices; equal in either direction.
namespace Autodesk.Civil.DatabaseServices
{
    public class TinSurfaceEdge
    {
        internal TinSurfaceEdge(TinSurfaceVertex v1, TinSurfaceVertex v2) { Vertex1 = v1; Vertex2 = v2; }
        public TinSurfaceVertex Vertex1 { get; }
        public TinSurfaceVertex Vertex2 { get; }
        public override bool Equals(object obj)
            => obj is TinSurfaceEdge e && ((e.Vertex1.Equals(Vertex1) && e.Vertex2.Equals(Vertex2)) || (e.Vertex1.Equals(Vertex2) && e.Vertex2.Equals(Vertex1)));
        public override int GetHashCode() => Vertex1.GetHashCode() ^ Vertex2.GetHashCode();
    }
}
