// Stand-in for AutoCAD's Internal.Utils: window focus helpers; the host has no drawing window, so they do nothing.
namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        public static void SetFocusToDwgView() { }
    }
}
