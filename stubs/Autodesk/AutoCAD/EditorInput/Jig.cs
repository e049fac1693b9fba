// Stand-in for AutoCAD's jigs (Jig, EntityJig, DrawJig) and the prompts a jig samples; Editor.Drag runs them on the input lines.
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        internal SamplerStatus RunSampler(JigPrompts prompts) => Sampler(prompts);
        internal abstract bool RunUpdate();
    }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }
        protected Entity Entity { get; }
        public Entity GetEntity() => Entity;
        protected abstract bool Update();
        internal override bool RunUpdate() => Update();
    }

    public abstract class DrawJig : Jig
    {
        protected abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);
        internal override bool RunUpdate() => WorldDraw(new GraphicsInterface.WorldDraw());
    }

    public class JigPrompts
    {
        private readonly Editor _ed;
        internal JigPrompts(Editor ed) { _ed = ed; }
        internal PromptPointResult Last { get; private set; }
        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            Last = _ed.GetPoint(new PromptPointOptions(options.Message));
            return Last;
        }
        public PromptPointResult AcquirePoint(string message) => AcquirePoint(new JigPromptPointOptions(message));
    }

    public class JigPromptPointOptions : JigPromptOptions
    {
        public JigPromptPointOptions(string message) { Message = message; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public abstract class JigPromptOptions
    {
        public string Message { get; set; }
        public UserInputControls UserInputControls { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    [System.Flags]
    public enum UserInputControls { GovernedByUCSDetect = 1, Accept3dCoordinates = 2, NoZeroResponseAccepted = 4, NoNegativeResponseAccepted = 8, NullResponseAccepted = 32, GovernedByOrthoMode = 256, NoDwgLimitsChecking = 64 }
}
