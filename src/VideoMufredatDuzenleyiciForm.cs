/*
 * Editor window in which a curriculum admin edits the category list in a grid and saves it. The
 * constructor refuses to build the form for non-admins, then lays out an info label, the grid and
 * a row of buttons, and leaves loading to the Load event. LoadConfig binds the grid through a
 * BindingSource to the loaded config's category list, so adds, deletes and cell edits change that
 * list directly. SaveAndApply commits any pending edit, writes _config through VideoMufredatStore,
 * and then runs the caller's callback so the video panel can refresh.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace _valmeTia
{
    internal sealed class VideoMufredatDuzenleyiciForm : Form
    {
        private readonly DataGridView _grid;
        /// <summary>
        /// Optional, and invoked only after Save returns without throwing.
        /// </summary>
        private readonly Action _savedCallback;
        /// <summary>
        /// Null until the Load event fires; after that the grid edits its Kategoriler list in
        /// place.
        /// </summary>
        private VideoMufredatConfig _config;

        public VideoMufredatDuzenleyiciForm(Action savedCallback)
        {
            // The check runs before any control is created, so a non-admin caller gets an
            // exception rather than a form. Admin rights are checked only here, at construction
            // time.
            if (!VideoLisansContext.IsCurriculumAdmin)
                throw new InvalidOperationException("Video müfredatı düzenleme yetkisi kapalı.");

            _savedCallback = savedCallback;
            Text = "Video Eğitimleri - Müfredat ve Lisans Yetkileri";
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1050, 460);
            Size = new Size(1320, 620);
            BackColor = Color.FromArgb(31, 31, 31);
            ForeColor = Color.White;
            ShowInTaskbar = false;

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(10),
                BackColor = BackColor
            };
            // The layout has a 66 px info row, a grid row that takes the remaining height, and a
            // 48 px button row.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            var info = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                ForeColor = Color.Gainsboro,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Her satır bir video kategorisi/YouTube playlistidir. S, P ve F kutuları o playlisti hangi lisansların izleyebileceğini belirler. Satır sırası kullanıcıya gösterilecek kategori sırasıdır."
            };
            root.Controls.Add(info, 0, 0);

            // AllowUserToAddRows adds a trailing placeholder row, which DeleteSelected skips. With
            // AutoGenerateColumns off, only the seven columns added below are shown.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AllowUserToOrderColumns = false,
                AutoGenerateColumns = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.FromArgb(37, 37, 38),
                BorderStyle = BorderStyle.FixedSingle,
                GridColor = Color.FromArgb(70, 70, 74),
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            // Header visual styles must be disabled for the custom header colours below to take
            // effect.
            _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(45, 45, 48);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.DefaultCellStyle.BackColor = Color.FromArgb(37, 37, 38);
            _grid.DefaultCellStyle.ForeColor = Color.White;
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(46, 92, 138);
            _grid.DefaultCellStyle.SelectionForeColor = Color.White;

            // Each DataPropertyName must match a VideoMufredatKategori property name, because that
            // is how the binding maps cells to fields.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Aktif", HeaderText = "Aktif", DataPropertyName = "Aktif", Width = 55 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ad", HeaderText = "Kategori Adı", DataPropertyName = "Ad", Width = 205 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PlaylistUrl", HeaderText = "YouTube Playlist Linki", DataPropertyName = "PlaylistUrl", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 300 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Aciklama", HeaderText = "Açıklama", DataPropertyName = "Aciklama", Width = 220 });
            // These tooltips repeat the flag patterns from VideoLisansContext written as 1 and 0,
            // so keep them in sync if a tier's pattern changes.
            _grid.Columns.Add(CreateLicenseColumn("IzinStandart", "S", "Standart lisans (1,1,1,1,1,0,1,0,1,0) bu playlisti izleyebilir."));
            _grid.Columns.Add(CreateLicenseColumn("IzinPremium", "P", "Premium lisans (1,1,1,1,1,1,1,0,1,1) bu playlisti izleyebilir."));
            _grid.Columns.Add(CreateLicenseColumn("IzinFull", "F", "Full lisans (1,1,1,1,1,1,1,1,1,1) bu playlisti izleyebilir."));
            root.Controls.Add(_grid, 0, 1);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 8, 0, 0),
                BackColor = BackColor
            };

            // The panel flows right to left, so the first button added (Kapat) sits at the far
            // right and Yeni Kategori ends up leftmost.
            var btnClose = CreateButton("Kapat", 90);
            btnClose.Click += (s, e) => Close();
            var btnSave = CreateButton("Kaydet ve Uygula", 145);
            btnSave.Click += SaveAndApply;
            var btnOpen = CreateButton("TXT Konumu", 120);
            btnOpen.Click += OpenConfigFolder;
            var btnDelete = CreateButton("Seçileni Sil", 110);
            btnDelete.Click += DeleteSelected;
            var btnAdd = CreateButton("Yeni Kategori", 115);
            btnAdd.Click += AddCategory;

            buttons.Controls.Add(btnClose);
            buttons.Controls.Add(btnSave);
            buttons.Controls.Add(btnOpen);
            buttons.Controls.Add(btnDelete);
            buttons.Controls.Add(btnAdd);
            root.Controls.Add(buttons, 0, 2);
            Controls.Add(root);

            // Loading waits for the Load event, so the store is read when the form is first shown
            // rather than during construction.
            Load += (s, e) => LoadConfig();
        }

        /// <summary>
        /// Builds a two-state checkbox column bound to the named permission property, with a
        /// tooltip naming the tier it controls.
        /// </summary>
        private static DataGridViewCheckBoxColumn CreateLicenseColumn(string propertyName, string header, string toolTip)
        {
            return new DataGridViewCheckBoxColumn
            {
                Name = propertyName,
                HeaderText = header,
                DataPropertyName = propertyName,
                Width = 52,
                ToolTipText = toolTip,
                ThreeState = false
            };
        }

        private static Button CreateButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(45, 45, 48),
                ForeColor = Color.White,
                Margin = new Padding(6, 0, 0, 0)
            };
        }

        private void LoadConfig()
        {
            // The BindingSource wraps the config's own list, so grid edits change
            // _config.Kategoriler, which SaveAndApply later writes.
            _config = VideoMufredatStore.Load();
            _grid.DataSource = new BindingSource { DataSource = _config.Kategoriler };
        }

        private void AddCategory(object sender, EventArgs e)
        {
            // Adding through the BindingSource rather than the list itself makes the grid see the
            // new item, because a plain List raises no change events.
            var binding = _grid.DataSource as BindingSource;
            if (binding != null)
            {
                binding.Add(new VideoMufredatKategori
                {
                    Aktif = true,
                    Ad = "Yeni Kategori",
                    PlaylistUrl = string.Empty,
                    Aciklama = string.Empty,
                    IzinStandart = true,
                    IzinPremium = true,
                    IzinFull = true
                });
                // This selects the new item. For example, with 4 categories the new one has index
                // 4 once Count becomes 5.
                binding.Position = binding.Count - 1;
            }
        }

        private void DeleteSelected(object sender, EventArgs e)
        {
            // CurrentRow is null when the grid is empty, and the placeholder new row has no bound
            // item, so both cases return early.
            if (_grid.CurrentRow == null || _grid.CurrentRow.IsNewRow) return;
            var binding = _grid.DataSource as BindingSource;
            if (binding != null && binding.Current != null) binding.RemoveCurrent();
        }

        private void SaveAndApply(object sender, EventArgs e)
        {
            try
            {
                // Ending the edit on the grid and then on the BindingSource commits any cell still
                // being edited, such as a checkbox just clicked, into the bound object. Without
                // this the last change would not be written.
                _grid.EndEdit();
                var binding = _grid.DataSource as BindingSource;
                if (binding != null) binding.EndEdit();
                VideoMufredatStore.Save(_config);
                // The callback runs only after Save returns. An exception from either lands in the
                // catch, but if the callback is what threw, the file has already been written.
                if (_savedCallback != null) _savedCallback();
                MessageBox.Show("Müfredat ve S/P/F video izinleri kaydedildi ve video paneline uygulandı.", "zennorel.NET", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Müfredat kaydedilemedi.\r\n\r\n" + ex.Message, "zennorel.NET", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenConfigFolder(object sender, EventArgs e)
        {
            try
            {
                // Only the folder of the user config path is opened. It is created first so the
                // shell has an existing directory to open.
                string dir = Path.GetDirectoryName(VideoMufredatStore.UserConfigPath);
                // If the path has no directory part nothing happens, and any other failure is
                // swallowed by the empty catch.
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    Directory.CreateDirectory(dir);
                    Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
                }
            }
            catch { }
        }
    }
}
