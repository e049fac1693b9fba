// Stand-in for the ribbon control: its tabs.
using System.Collections.ObjectModel;

namespace Autodesk.Windows
{
    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
        public RibbonTab FindTab(string id)
        {
            foreach (var t in Tabs) if (t.Id == id) return t;
            return null;
        }
    }
}
