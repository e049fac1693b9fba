/*
 * Sizing helpers for the monitoring dialogs: one makes a TableLayoutPanel an auto-sized footer
 * docked at the bottom, and the other sizes and centers a form to nearly fill the working area of
 * the owner's screen, or the form's own screen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace _valmeTia.MonitoringModulu.UI
{
    internal static class MonitoringUiSizing
    {
        internal static void ConfigurePersistentFooter(TableLayoutPanel footer)
        {
            if (footer == null) throw new ArgumentNullException("footer");
            footer.Dock = DockStyle.Bottom;
            footer.AutoSize = true;
            footer.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            footer.Margin = new Padding(0);
            footer.Padding = new Padding(8, 7, 8, 7);
        }

        /// <summary>
        /// Margin is one sixtieth of the shorter side, at least 12. On a 1920×1040 area the margin
        /// is 17, giving 1886×1006. On 800×600 it is 12, giving 776×576. The 640×480 floor is then
        /// clamped to the area, and MinimumSize is lowered if needed so the new Size is not pushed
        /// above it.
        /// </summary>
        internal static void FitDataForm(Form form, Control owner = null)
        {
            if (form == null) throw new ArgumentNullException("form");
            Rectangle work = Screen.FromControl(owner ?? form).WorkingArea;
            int margin = Math.Max(12, Math.Min(work.Width, work.Height) / 60);
            int width = Math.Max(640, work.Width - (margin * 2));
            int height = Math.Max(480, work.Height - (margin * 2));
            width = Math.Min(width, work.Width);
            height = Math.Min(height, work.Height);
            form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width, width),
                Math.Min(form.MinimumSize.Height, height));
            form.MaximumSize = work.Size;
            form.Size = new Size(width, height);
            form.Location = new Point(work.Left + ((work.Width - width) / 2),
                work.Top + ((work.Height - height) / 2));
        }
    }
}
