// Stand-in for AutoCAD's HatchLoop: a boundary loop, as polyline vertices with bulges and as 2D curves. A loop that
// is no polyline has an empty vertex list, as in AutoCAD.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class HatchLoop
    {
        public HatchLoop(HatchLoopTypes loopType) { LoopType = loopType; }
        public HatchLoopTypes LoopType { get; set; }
        public bool IsPolyline => (LoopType & HatchLoopTypes.Polyline) != 0;
        public BulgeVertexCollection Polyline { get; set; } = new BulgeVertexCollection();
        public Curve2dCollection Curves { get; set; } = new Curve2dCollection();
    }
}
