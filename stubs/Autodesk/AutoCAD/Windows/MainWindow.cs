// Stand-in for AutoCAD's main window: an owner handle for dialogs (none here) and a title.
using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public class MainWindow : IWin32Window
    {
        public IntPtr Handle => IntPtr.Zero;
        public string Text { get; set; } = "AutoCAD stand-in";
        public IWin32Window AsIWin32Window() => null;
        public bool Visible { get; set; } = true;
        public void Focus() { }
    }
}
