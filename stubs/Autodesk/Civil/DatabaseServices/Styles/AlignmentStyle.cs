// Stand-in for Civil 3D's AlignmentStyle.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class AlignmentStyle : StyleBase { }
}
