// Stand-in for AutoCAD's WorldDraw: the context a jig draws its preview into (no display here; it is kept for the jig to run).
namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class WorldDraw
    {
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }
}
