// Stand-in for Civil 3D's MarkerStyle (the marker of a station/elevation label).
namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class MarkerStyle : StyleBase { }
}
