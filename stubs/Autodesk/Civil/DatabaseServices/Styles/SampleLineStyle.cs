// Stand-in for Civil 3D's SampleLineStyle.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class SampleLineStyle : StyleBase { }
}
