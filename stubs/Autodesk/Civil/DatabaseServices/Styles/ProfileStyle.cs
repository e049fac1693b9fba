// Stand-in for Civil 3D's ProfileStyle.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class ProfileStyle : StyleBase { }
}
