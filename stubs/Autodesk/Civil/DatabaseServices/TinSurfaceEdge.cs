// Stand-in for Civil 3D's TinSurfaceEdge: an edge of a TIN between two vertices; equal in either direction.
namespace Autodesk.Civil.DatabaseServices
{
    public class TinSurfaceEdge
    {
        internal TinSurfaceEdge(TinSurfaceVertex v1, TinSurfaceVertex v2) { Vertex1 = v1; Vertex2 = v2; }
        public TinSurfaceVertex Vertex1 { get; }
        public TinSurfaceVertex Vertex2 { get; }
        /// <summary>Whether the edge still stands in its surface as the surface is now.</summary>
        public bool IsValid
        {
            get
            {
                var m = Vertex1.Surface.Model;
                int a = m.IndexOf(Vertex1.Location, 1e-9), b = m.IndexOf(Vertex2.Location, 1e-9);
                return a >= 0 && b >= 0 && m.TrianglesOfEdge(a, b, true).Count > 0;
            }
        }
        public override bool Equals(object obj)
            => obj is TinSurfaceEdge e && ((e.Vertex1.Equals(Vertex1) && e.Vertex2.Equals(Vertex2)) || (e.Vertex1.Equals(Vertex2) && e.Vertex2.Equals(Vertex1)));
        public override int GetHashCode() => Vertex1.GetHashCode() ^ Vertex2.GetHashCode();
    }
}
