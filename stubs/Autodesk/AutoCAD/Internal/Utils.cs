// Stand-in for AutoCAD's internal Utils: the calls the plug-in makes that only move the focus or refresh the screen.
namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        public static void SetFocusToDwgView() { }
    }
}
