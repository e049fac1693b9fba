/*
 * A dialog that edits a clone of the title block settings in a PropertyGrid, lets the user attach
 * a logo file, and returns another clone in ResultSettings on OK. Both grid edits and logo picks
 * raise PreviewSettingsChanged, so a listener can redraw from CurrentSettings while the dialog is
 * still open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace _valmeTia
{
    /// <summary>
    /// The title block (antet) settings window of the section preview: the settings in a property grid, a logo
    /// picker, OK/Cancel. Each edit raises PreviewSettingsChanged so the preview follows it.
    /// </summary>
    internal sealed class TunelAntetAyarlariForm : Form
    {
        private readonly PropertyGrid _grid;

        public TunelAntetSettings CurrentSettings { get; private set; }
        public TunelAntetSettings ResultSettings { get; private set; }
        public event EventHandler PreviewSettingsChanged;

        public TunelAntetAyarlariForm(TunelAntetSettings settings)
        {
            // Cloning keeps the caller's object untouched; a null argument starts from default
            // settings.
            CurrentSettings = (settings ?? new TunelAntetSettings()).Clone();
            Text = "Tünel Antet Ayarları";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 560);
            _grid = new PropertyGrid { Name = "grid", Dock = DockStyle.Top, Height = 500, SelectedObject = CurrentSettings };
            _grid.PropertyValueChanged += (s, e) => PreviewSettingsChanged?.Invoke(this, EventArgs.Empty);
            var logo = new Button { Name = "btnLogo", Text = "Logo Seç", Left = 10, Top = 515, Width = 120, Height = 30 };
            logo.Click += (s, e) => PickLogo();
            var ok = new Button { Name = "btnOk", Text = "Tamam", Left = 250, Top = 515, Width = 95, Height = 30 };
            // OK hands out a fresh clone of the edited settings; Cancel leaves ResultSettings
            // null.
            ok.Click += (s, e) => { ResultSettings = CurrentSettings.Clone(); DialogResult = DialogResult.OK; Close(); };
            var cancel = new Button { Name = "btnCancel", Text = "İptal", Left = 355, Top = 515, Width = 95, Height = 30 };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(_grid); Controls.Add(logo); Controls.Add(ok); Controls.Add(cancel);
        }

        private void PickLogo()
        {
            using (var dialog = new OpenFileDialog { Filter = "Resim (*.png;*.jpg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The file's bytes are kept in the settings and ShowLogo is switched on; Refresh
                // is needed because the grid does not notice property changes made from code.
                CurrentSettings.LogoBytes = File.ReadAllBytes(dialog.FileName);
                CurrentSettings.LogoFileName = Path.GetFileName(dialog.FileName);
                CurrentSettings.ShowLogo = true;
                _grid.Refresh();
                PreviewSettingsChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
