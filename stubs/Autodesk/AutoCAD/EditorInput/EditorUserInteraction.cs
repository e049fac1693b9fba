// Stand-in for AutoCAD's EditorUserInteraction: the span in which a modal dialog lets the user work in the
// drawing. The stand-in host prompts on its input lines, so the dialog stays as it is and disposing ends the span.
using System;

namespace Autodesk.AutoCAD.EditorInput
{
    public sealed class EditorUserInteraction : IDisposable
    {
        public void Dispose() { }
    }
}
