// Stand-in for Civil 3D's SectionStyle.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class SectionStyle : StyleBase { }
}
