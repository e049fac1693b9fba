// Stand-in for AutoCAD's DrawJig: after a sample the host draws its preview once into a WorldDraw that keeps the lines.
namespace Autodesk.AutoCAD.EditorInput
{
    public abstract class DrawJig : Jig
    {
        protected abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);
        internal override void Draw() => WorldDraw(new GraphicsInterface.WorldDraw());
    }
}
