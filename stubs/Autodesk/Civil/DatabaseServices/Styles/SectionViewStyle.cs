// Stand-in for Civil 3D's SectionViewStyle.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class SectionViewStyle : StyleBase { }
}
