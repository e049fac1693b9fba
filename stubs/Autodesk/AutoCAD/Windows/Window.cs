// Stand-in for AutoCAD's document window; the stand-in host has no screen to focus.
namespace Autodesk.AutoCAD.Windows
{
    public class Window
    {
        public void Focus() { }
    }
}
