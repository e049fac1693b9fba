// Stand-in for AutoCAD's RasterImageDef.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class RasterImageDef : Entity
    {
    }
}
