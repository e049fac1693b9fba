// Stand-in for AutoCAD's LoftOptions.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class LoftOptions
    {
        public bool Ruled { get; set; }
        public bool Closed { get; set; }
    }
}
