// Stand-in for AutoCAD's HostApplicationServices: the working database is the active drawing's.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public static class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }
}
