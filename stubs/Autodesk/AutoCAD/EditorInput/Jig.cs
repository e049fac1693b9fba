// Stand-in for AutoCAD's Jig: Editor.Drag samples it once with the point typed on the next input line.
namespace Autodesk.AutoCAD.EditorInput
{
    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        internal SamplerStatus Sample(JigPrompts prompts) => Sampler(prompts);
        internal virtual void Draw() { }
    }
}
