// Stand-in for Civil 3D's ProfileViewStyle.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class ProfileViewStyle : StyleBase { }
}
