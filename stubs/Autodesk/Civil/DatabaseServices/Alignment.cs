// Stand-in for Civil 3D's Alignment.
namespace Autodesk.Civil.DatabaseServices
{
    public class Alignment : Entity
    {
    }
}
