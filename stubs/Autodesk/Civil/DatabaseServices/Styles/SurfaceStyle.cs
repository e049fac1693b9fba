// Stand-in for Civil 3D's SurfaceStyle.
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class SurfaceStyle : StyleBase { }
}
