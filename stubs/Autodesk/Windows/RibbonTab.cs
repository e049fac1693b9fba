// Stand-in for a ribbon tab.
using System.Collections.ObjectModel;

namespace Autodesk.Windows
{
    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public bool IsActive { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }
}
