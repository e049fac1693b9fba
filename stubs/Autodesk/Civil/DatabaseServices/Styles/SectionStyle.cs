// Stand-in for Civil 3D's SectionStyle: the display style of each section component.
using System.Collections.Generic;

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public enum SectionDisplayStyleSectionType { Segment }

    public class SectionStyle : StyleBase
    {
        private readonly Dictionary<SectionDisplayStyleSectionType, DisplayStyle> _section = new Dictionary<SectionDisplayStyleSectionType, DisplayStyle>();
        public DisplayStyle GetDisplayStyleSection(SectionDisplayStyleSectionType type)
            => _section.TryGetValue(type, out var style) ? style : _section[type] = new DisplayStyle();
    }
}
