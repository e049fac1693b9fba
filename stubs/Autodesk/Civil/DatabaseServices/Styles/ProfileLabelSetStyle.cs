// Stand-in for Civil 3D's ProfileLabelSetStyle.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class ProfileLabelSetStyle : StyleBase { }
}
