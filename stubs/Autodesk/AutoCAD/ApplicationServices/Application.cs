// Stand-in for AutoCAD's Application (acmgd): the same services as Core.Application.
using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static event EventHandler Idle { add { Core.Application.Idle += value; } remove { Core.Application.Idle -= value; } }
        public static event EventHandler QuitWillStart { add { Core.Application.QuitWillStart += value; } remove { Core.Application.QuitWillStart -= value; } }
        public static Windows.MainWindow MainWindow => Core.Application.MainWindow;
        public static string Version => Core.Application.Version;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static DialogResult ShowModalDialog(Form form) => Core.Application.ShowModalDialog(form);
        public static DialogResult ShowModalDialog(IWin32Window owner, Form form) => Core.Application.ShowModalDialog(owner, form);
        public static DialogResult ShowModalDialog(IWin32Window owner, Form form, bool persist) => Core.Application.ShowModalDialog(owner, form, persist);
        public static void ShowModelessDialog(Form form) => Core.Application.ShowModelessDialog(form);
        public static void ShowModelessDialog(IWin32Window owner, Form form) => Core.Application.ShowModelessDialog(owner, form);
        public static void ShowModelessDialog(IWin32Window owner, Form form, bool persist) => Core.Application.ShowModelessDialog(owner, form, persist);
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, where it redraws the application window.
        /// </summary>
        public static void UpdateScreen() { }
    }
}
