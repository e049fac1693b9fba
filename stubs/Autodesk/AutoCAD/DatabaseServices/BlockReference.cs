// Stand-in for AutoCAD's BlockReference.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class BlockReference : Entity
    {
    }
}
