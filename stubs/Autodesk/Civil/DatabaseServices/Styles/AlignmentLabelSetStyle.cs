// Stand-in for Civil 3D's AlignmentLabelSetStyle.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class AlignmentLabelSetStyle : StyleBase { }
}
