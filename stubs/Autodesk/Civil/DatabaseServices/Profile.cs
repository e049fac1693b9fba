// Stand-in for Civil 3D's Profile.
namespace Autodesk.Civil.DatabaseServices
{
    public class Profile : Entity
    {
    }
}
