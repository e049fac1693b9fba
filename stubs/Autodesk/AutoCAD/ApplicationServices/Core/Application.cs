// Stand-in for AutoCAD's core Application: the document manager, the Idle event and dialogs, served by the
// stand-in host (StandIn.Host).
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "OSMODE", 0 }, { "CMDECHO", 1 }, { "FILEDIA", 1 }, { "PDMODE", 0 }, { "PDSIZE", 0.0 }, { "LUNITS", 2 }, { "LUPREC", 4 },
            { "AUNITS", 0 }, { "AUPREC", 0 }, { "ANGBASE", 0.0 }, { "ANGDIR", 0 }, { "INSUNITS", 6 }, { "ACADVER", "24.3s (LMS Tech)" },
            { "DWGPREFIX", Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar }, { "DWGNAME", "Drawing1.dwg" },
            { "CLAYER", "0" }, { "TEXTSIZE", 2.5 }, { "PICKFIRST", 1 }, { "NOMUTT", 0 }, { "LOCALE", "TRK" }
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static event EventHandler Idle;
        public static event EventHandler QuitWillStart;
        public static Windows.MainWindow MainWindow { get; } = new Windows.MainWindow();
        public static string Version => "24.3";

        internal static bool HasIdleHandlers => Idle != null;
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
        internal static void RaiseQuit() => QuitWillStart?.Invoke(null, EventArgs.Empty);

        /// <summary>
        /// An unknown name gives null in this stub, whereas AutoCAD throws for a system variable it
        /// does not know.
        /// </summary>
        public static object GetSystemVariable(string name)
        {
            object v;
            return SystemVariables.TryGetValue(name, out v) ? v : null;
        }
        public static void SetSystemVariable(string name, object value) => SystemVariables[name] = value;

        public static DialogResult ShowModalDialog(Form form) => ShowModalDialog(null, form, true);
        public static DialogResult ShowModalDialog(IWin32Window owner, Form form) => ShowModalDialog(owner, form, true);
        /// <summary>
        /// Owner and persistSizeAndPosition are ignored here; AutoCAD uses them to parent the
        /// dialog and remember its size and place.
        /// </summary>
        public static DialogResult ShowModalDialog(IWin32Window owner, Form form, bool persistSizeAndPosition)
            => StandIn.FormDriver.ShowModal(form);
        public static void ShowModelessDialog(Form form) => ShowModelessDialog(null, form, true);
        public static void ShowModelessDialog(IWin32Window owner, Form form) => ShowModelessDialog(owner, form, true);
        public static void ShowModelessDialog(IWin32Window owner, Form form, bool persistSizeAndPosition) => StandIn.FormDriver.ShowModeless(form);
        public static void ShowAlertDialog(string message) => StandIn.Host.Print("\n[Alert] " + message + "\n");
        public static void UpdateScreen() { }
    }
}
