// Stand-in for AutoCAD's TransientManager: temporary graphics on screen; the host draws nothing, so it only keeps
// the list of what is shown.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public class TransientManager
    {
        private readonly List<DBObject> _shown = new List<DBObject>();
        public static TransientManager CurrentTransientManager { get; } = new TransientManager();
        public bool AddTransient(DBObject drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) { _shown.Add(drawable); return true; }
        public bool EraseTransient(DBObject drawable, IntegerCollection viewportNumbers) => _shown.Remove(drawable);
        public void UpdateTransient(DBObject drawable, IntegerCollection viewportNumbers) { }
    }

    public enum TransientDrawingMode { DirectShortTerm = 0, Highlight = 1, DirectTopmost = 2, Main = 3, Contrast = 4 }
}
