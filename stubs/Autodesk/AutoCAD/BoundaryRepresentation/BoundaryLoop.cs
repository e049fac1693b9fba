// Stand-in for AutoCAD's Brep loop: a closed chain of edges on a face, outer or inner.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class BoundaryLoop
    {
        public LoopType LoopType { get; internal set; }
        public IEnumerable<Edge> Edges { get; internal set; } = new Edge[0];
    }
}
