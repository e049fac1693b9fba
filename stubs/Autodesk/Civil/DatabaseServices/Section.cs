// Stand-in for Civil 3D's Section.
namespace Autodesk.Civil.DatabaseServices
{
    public class Section : Entity
    {
    }
}
