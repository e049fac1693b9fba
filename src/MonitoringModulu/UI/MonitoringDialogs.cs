/*
 * Builds three modal dialogs on demand and returns the user's choice, or null when the dialog is
 * not confirmed. Ask returns free text, SelectTimeZone returns a system time zone Id, and
 * SelectTargets returns the Ids of the checked NamedItem entries. Each dialog is a temporary Form
 * disposed at the end of its using block. Its controls are read after ShowDialog returns but
 * before that disposal. AcceptButton and CancelButton tie Enter and Esc to OK and Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.UI
{
    internal static class MonitoringDialogs
    {
        /// <summary>
        /// Returns the box text only on OK, so a cleared box gives an empty string, while Cancel,
        /// Esc or closing the window gives null; callers must tell the two apart.
        /// </summary>
        internal static string Ask(Form owner, string title, string caption, string initial = "")
        {
            using (Form form = new Form
            {
                Text = title,
                Width = 560,
                Height = 190,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false
            })
            {
                Label label = new Label { Text = caption, AutoSize = false, Dock = DockStyle.Top, Height = 42, Padding = new Padding(12, 8, 12, 0) };
                TextBox box = new TextBox { Text = initial, Dock = DockStyle.Top };
                Button ok = new Button { Text = "Kaydet", DialogResult = DialogResult.OK, Width = 100 };
                Button cancel = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Width = 100 };
                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
                // With RightToLeft flow the first control added sits rightmost, so Vazgeç ends up
                // on the right and Kaydet to its left.
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                // Docked controls added later take their edge first, so buttons claim the bottom,
                // the label then claims the top, and the box lands just under the label.
                form.Controls.Add(box);
                form.Controls.Add(label);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // ShowDialog returns before the using block disposes the form, so box.Text is
                // still readable here.
                return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
            }
        }

        internal static string SelectTimeZone(Form owner, string initialId)
        {
            // Zones are ordered by standard offset, ignoring daylight saving, then by display
            // name, so zones that share an offset are listed alphabetically.
            TimeZoneInfo[] zones = TimeZoneInfo.GetSystemTimeZones()
                .OrderBy(zone => zone.BaseUtcOffset)
                .ThenBy(zone => zone.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();

            using (Form form = new Form
            {
                Text = "Proje saat dilimi",
                Width = 780,
                Height = 220,
                MinimumSize = new System.Drawing.Size(640, 220),
                FormBorderStyle = FormBorderStyle.Sizable,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                AutoScaleMode = AutoScaleMode.Dpi,
                Font = new System.Drawing.Font("Segoe UI", 9F)
            })
            {
                var instruction = new Label
                {
                    Text = "Ölçümlerin yapıldığı proje saat dilimini seçin. Zamanlar içeride UTC saklanır; raporlarda bu saat dilimi kullanılır.",
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(730, 0),
                    Padding = new Padding(4)
                };
                var combo = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = 730,
                    FormattingEnabled = true
                };
                combo.Items.AddRange(zones.Cast<object>().ToArray());
                // Only the shown text changes, to "DisplayName  [Id]"; the items stay TimeZoneInfo
                // objects, so SelectedItem can be cast back at the end.
                combo.Format += (object sender, ListControlConvertEventArgs args) =>
                {
                    TimeZoneInfo zone = args.ListItem as TimeZoneInfo;
                    if (zone != null)
                        args.Value = zone.DisplayName + "  [" + zone.Id + "]";
                };

                // Selection falls back in three steps: the zone whose Id matches initialId
                // ignoring case, else the machine's local zone, else the first entry; with no
                // zones at all the index stays -1.
                int selected = Array.FindIndex(zones, zone =>
                    string.Equals(zone.Id, initialId, StringComparison.OrdinalIgnoreCase));
                combo.SelectedIndex = selected >= 0
                    ? selected
                    : Array.FindIndex(zones, zone =>
                        string.Equals(zone.Id, TimeZoneInfo.Local.Id, StringComparison.OrdinalIgnoreCase));
                if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
                    combo.SelectedIndex = 0;

                var content = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.TopDown,
                    WrapContents = false,
                    Padding = new Padding(10)
                };
                content.Controls.Add(instruction);
                content.Controls.Add(combo);

                var ok = new Button { Text = "Seç", DialogResult = DialogResult.OK, AutoSize = true };
                var cancel = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, AutoSize = true };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8, 6, 8, 6), FlowDirection = FlowDirection.RightToLeft };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);

                form.Controls.Add(content);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // A null SelectedItem, possible only when the list is empty, makes the ?. yield a
                // null Id even after OK.
                return form.ShowDialog(owner) == DialogResult.OK
                    ? (combo.SelectedItem as TimeZoneInfo)?.Id
                    : null;
            }
        }

        /// <summary>
        /// Throws on null targets, and treats null selectedIds as nothing preselected. On OK it
        /// returns the checked Ids in list order, which is an empty array if everything was
        /// cleared. Cancel returns null.
        /// </summary>
        internal static IReadOnlyList<string> SelectTargets(Form owner, IReadOnlyList<NamedItem> targets,
            IReadOnlyList<string> selectedIds)
        {
            if (targets == null) throw new ArgumentNullException("targets");
            // Id matching ignores case, so a preselected "a1" checks a target whose Id is "A1".
            HashSet<string> selected = new HashSet<string>(selectedIds ?? new string[0], StringComparer.OrdinalIgnoreCase);
            using (Form form = new Form
            {
                Text = "Monitoring hedeflerini seç",
                Width = 820,
                Height = 680,
                MinimumSize = new System.Drawing.Size(680, 520),
                FormBorderStyle = FormBorderStyle.Sizable,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = true,
                AutoScaleMode = AutoScaleMode.Dpi,
                Font = new System.Drawing.Font("Segoe UI", 9F)
            })
            {
                Label info = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 54,
                    Padding = new Padding(10, 10, 10, 4),
                    Text = "Grafik, tablo ve rapora girecek hedefleri işaretleyin. Mevcut seçimler korunur; Uygula demeden değişiklik yapılmaz."
                };
                CheckedListBox list = new CheckedListBox
                {
                    Dock = DockStyle.Fill,
                    CheckOnClick = true,
                    IntegralHeight = false,
                    HorizontalScrollbar = true
                };
                // Each NamedItem object itself is the list item, so its Id can be read back on OK;
                // a duplicated target shows twice and can yield its Id twice.
                foreach (NamedItem target in targets)
                    list.Items.Add(target, selected.Contains(target.Id));

                Button all = new Button { Text = "Tümünü seç", AutoSize = true };
                all.Click += (object sender, EventArgs args) =>
                {
                    for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true);
                };
                Button none = new Button { Text = "Seçimi temizle", AutoSize = true };
                none.Click += (object sender, EventArgs args) =>
                {
                    for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, false);
                };
                Button ok = new Button { Text = "Uygula", DialogResult = DialogResult.OK, AutoSize = true };
                Button cancel = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, AutoSize = true };
                // This panel keeps the default left-to-right flow, so the order is Tümünü seç,
                // Seçimi temizle, Vazgeç, Uygula.
                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 48,
                    Padding = new Padding(8, 7, 8, 7),
                    WrapContents = false
                };
                buttons.Controls.Add(all);
                buttons.Controls.Add(none);
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                form.Controls.Add(list);
                form.Controls.Add(info);
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Replaces the Width, Height and position set above with a size that nearly fills
                // the working area of the owner's screen; it must run before ShowDialog.
                MonitoringUiSizing.FitDataForm(form, owner);
                return form.ShowDialog(owner) == DialogResult.OK
                    ? list.CheckedItems.Cast<NamedItem>().Select(item => item.Id).ToArray()
                    : null;
            }
        }
    }
}
