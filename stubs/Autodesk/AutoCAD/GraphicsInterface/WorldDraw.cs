// Stand-in for AutoCAD's WorldDraw: the host has no screen, so a jig's preview lines are only kept.
namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class WorldDraw
    {
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
        public WorldGeometry Geometry { get; } = new WorldGeometry();
    }
}
