// Stand-in for AutoCAD's HatchLoop: a boundary loop, as polyline vertices with bulges and as 2D curves.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class HatchLoop
    {
        public HatchLoop(HatchLoopTypes loopType) { LoopType = loopType; }
        public HatchLoopTypes LoopType { get; set; }
        public bool IsPolyline => Polyline != null;
        public BulgeVertexCollection Polyline { get; set; }
        public Curve2dCollection Curves { get; set; } = new Curve2dCollection();
    }
}
