// Stand-in for AutoCAD's Region.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Region : Entity
    {
    }
}
