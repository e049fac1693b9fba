/*
 * Shows WinForms dialogs modelessly inside AutoCAD and hides or restores them around interaction
 * with the drawing. ShowModeless sizes and centres a form on the monitor of the AutoCAD main
 * window, then shows it. ShowChild hides the owner and restores it once the child closes.
 * HideForCad and Restore are the pair that the selection service calls before and after each
 * prompt.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using _valmeTia.MenfezModulu.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia.MenfezModulu.Services
{
    public static class CulvertFormHostService
    {
        public static void ShowModeless(Form form)
        {
            if (form == null) throw new ArgumentNullException("form");
            Prepare(form);
            Application.ShowModelessDialog(form);
            // Restore brings the just-shown form to the front and, for a CulvertFormBase, keeps it
            // on screen.
            Restore(form);
        }

        public static void ShowChild(Form owner, Form child, Action afterClosed = null)
        {
            if (child == null) throw new ArgumentNullException("child");
            if (owner != null && !owner.IsDisposed)
                owner.Hide();

            // The callback runs before the owner is restored. The owner is checked again because
            // it may have been disposed while the child was open.
            child.FormClosed += (s, e) =>
            {
                if (afterClosed != null) afterClosed();
                if (owner != null && !owner.IsDisposed)
                    Restore(owner);
            };

            ShowModeless(child);
        }

        public static void Restore(Form form)
        {
            if (form == null || form.IsDisposed) return;
            // Restore both shows a hidden form and un-minimizes it, so it undoes HideForCad as
            // well as a user minimize.
            if (!form.Visible) form.Show();
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;

            CulvertFormBase culvertForm = form as CulvertFormBase;
            if (culvertForm != null)
                culvertForm.EnsureVisibleOnScreen();
            form.TopMost = false;
            form.BringToFront();
            form.Activate();
        }

        public static void HideForCad(Form form)
        {
            if (form != null && !form.IsDisposed)
                form.Hide();
            // Focus goes to the AutoCAD main window so that editor prompts receive input. A
            // failure here is ignored.
            try { NativeMethods.SetForegroundWindow(CoreApplication.MainWindow.Handle); } catch { }
        }

        private static void Prepare(Form form)
        {
            form.ShowInTaskbar = false;
            form.TopMost = false;
            form.StartPosition = FormStartPosition.Manual;
            // If the screen cannot be read, the computed size is skipped and the form is simply
            // centred by Windows Forms.
            try
            {
                Screen screen = Screen.FromHandle(CoreApplication.MainWindow.Handle);
                Rectangle bounds = screen.WorkingArea;
                // Example with a 1920x1040 work area and no minimum size: minWidth = min(760,
                // max(640, 1900)) = 760, and minHeight = min(520, max(460, 1020)) = 520.
                int minWidth = Math.Min(form.MinimumSize.Width > 0 ? form.MinimumSize.Width : 760, Math.Max(640, bounds.Width - 20));
                int minHeight = Math.Min(form.MinimumSize.Height > 0 ? form.MinimumSize.Height : 520, Math.Max(460, bounds.Height - 20));
                // With that work area, the width is capped at max(760, 1804) = 1804. A form 600
                // wide becomes 760, and one 2000 wide becomes 1804. The height cap is 977.
                int width = Math.Min(Math.Max(form.Width, minWidth), Math.Max(minWidth, (int)(bounds.Width * .94)));
                int height = Math.Min(Math.Max(form.Height, minHeight), Math.Max(minHeight, (int)(bounds.Height * .94)));
                form.Size = new Size(width, height);
                // Math.Max(0, ...) keeps the top-left corner inside the work area when the form is
                // larger than the screen.
                form.Location = new Point(bounds.Left + Math.Max(0, (bounds.Width - width) / 2), bounds.Top + Math.Max(0, (bounds.Height - height) / 2));
            }
            catch { form.StartPosition = FormStartPosition.CenterScreen; }
        }

        private static class NativeMethods
        {
            [DllImport("user32.dll")]
            internal static extern bool SetForegroundWindow(IntPtr hWnd);
        }
    }
}
