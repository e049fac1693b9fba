// Stand-in for AutoCAD's main window: a hidden window of the host whose handle owns the plug-in's dialogs.
using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public class MainWindow : IWin32Window
    {
        private Form _window;
        private Form Window => _window ?? (_window = new Form { Text = "AutoCAD stand-in", ShowInTaskbar = false });
        public IntPtr Handle => Window.Handle;
        public string Text { get => Window.Text; set => Window.Text = value; }
        public IWin32Window AsIWin32Window() => Window;
        public bool Visible { get; set; } = true;
        public void Focus() { }
    }
}
