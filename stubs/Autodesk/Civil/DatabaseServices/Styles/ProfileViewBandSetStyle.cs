// Stand-in for Civil 3D's ProfileViewBandSetStyle.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class ProfileViewBandSetStyle : StyleBase { }
}
