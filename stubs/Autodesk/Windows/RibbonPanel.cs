// Stand-in for a ribbon panel and its source.
namespace Autodesk.Windows
{
    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }
}
