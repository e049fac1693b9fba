/*
 * Registers the monitoring command under two names and keeps at most one monitoring window open;
 * repeating the command restores and focuses the existing window instead of creating another.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using _valmeTia.MonitoringModulu.Security;
using _valmeTia.MonitoringModulu.UI;

namespace _valmeTia.MonitoringModulu.Integration
{
    /// <summary>
    /// Entry point for the PELNEVIO_MONITORING command. The Session flag runs it in application
    /// context rather than a single document's context, so the window is not tied to one drawing.
    /// </summary>
    public static class MonitoringCommands
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("PELNEVIO_MONITORING",
            Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
        [Autodesk.AutoCAD.Runtime.CommandMethod("1E1_MONITORING",
            Autodesk.AutoCAD.Runtime.CommandFlags.Session)]
        public static void OpenMonitoring()
        {
            // When this check returns false, the command ends without opening anything.
            if (!_valmeTia.Class6.CanOpen(5))
                return;

            MonitoringFormHost.Open();
        }
    }

    internal static class MonitoringFormHost
    {
        /// <summary>
        /// The shared window; the close handler sets it back to null, so the next Open builds a
        /// fresh one.
        /// </summary>
        private static MonitoringForm form;

        internal static void Open()
        {
            if (form != null && !form.IsDisposed)
            {
                if (!form.Visible)
                    form.Show();
                if (form.WindowState == FormWindowState.Minimized)
                    form.WindowState = FormWindowState.Normal;
                form.BringToFront();
                form.Activate();
                return;
            }

            form = new MonitoringForm(new MonitoringAccess())
            {
                ShowInTaskbar = false,
                TopMost = false,
                StartPosition = FormStartPosition.Manual
            };
            Rectangle work = Screen.FromHandle(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle).WorkingArea;
            // Sizes are capped to the working area of the screen holding the main window, less 24
            // pixels. A 1366-wide area gives a width of 1342 and a minimum of 980.
            form.MinimumSize = new Size(Math.Min(980, work.Width - 24), Math.Min(660, work.Height - 24));
            form.Size = new Size(Math.Min(1600, work.Width - 24), Math.Min(960, work.Height - 24));
            // StartPosition is Manual, so the window is centred here by hand.
            form.Location = new System.Drawing.Point(work.Left + (work.Width - form.Width) / 2, work.Top + (work.Height - form.Height) / 2);
            form.FormClosed += (_, __) => form = null;
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(form);
            // The field is checked again because the FormClosed handler can set it to null while
            // the dialog is being shown.
            if (form != null && !form.IsDisposed)
                form.WindowState = FormWindowState.Maximized;
        }
    }
}
