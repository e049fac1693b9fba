// Stand-in for AutoCAD's JigPrompts: a jig's point is read like a GetPoint answer.
namespace Autodesk.AutoCAD.EditorInput
{
    public class JigPrompts
    {
        private readonly Editor _editor;
        internal JigPrompts(Editor editor) { _editor = editor; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            var o = new PromptPointOptions(options.Message) { AllowNone = true };
            foreach (var k in options.Keywords) o.Keywords.Add(k.GlobalName, k.LocalName, k.DisplayName);
            return _editor.GetPoint(o);
        }
    }
}
