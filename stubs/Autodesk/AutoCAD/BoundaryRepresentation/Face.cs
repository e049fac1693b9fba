// Stand-in for AutoCAD's Brep face: its boundary loops.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public class Face
    {
        public IEnumerable<BoundaryLoop> Loops { get; internal set; } = new BoundaryLoop[0];
    }
}
