// Stand-in for Civil 3D's SurfaceStyle: a display style per component, in plan and in model views.
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class SurfaceStyle : StyleBase
    {
        private Dictionary<SurfaceDisplayStyleType, DisplayStyle> _plan = new Dictionary<SurfaceDisplayStyleType, DisplayStyle>();
        private Dictionary<SurfaceDisplayStyleType, DisplayStyle> _model = new Dictionary<SurfaceDisplayStyleType, DisplayStyle>();

        public DisplayStyle GetDisplayStylePlan(SurfaceDisplayStyleType type) => Get(_plan, type);
        public DisplayStyle GetDisplayStyleModel(SurfaceDisplayStyleType type) => Get(_model, type);

        private static DisplayStyle Get(Dictionary<SurfaceDisplayStyleType, DisplayStyle> d, SurfaceDisplayStyleType type)
        {
            DisplayStyle s;
            if (!d.TryGetValue(type, out s)) d[type] = s = new DisplayStyle();
            return s;
        }

        /// <summary>Takes the other style's display settings (the name stays).</summary>
        public void CopyFrom(SurfaceStyle other)
        {
            _plan = new Dictionary<SurfaceDisplayStyleType, DisplayStyle>();
            _model = new Dictionary<SurfaceDisplayStyleType, DisplayStyle>();
            foreach (var kv in other._plan) _plan[kv.Key] = kv.Value.Copy();
            foreach (var kv in other._model) _model[kv.Key] = kv.Value.Copy();
            Description = other.Description;
        }
    }
}
