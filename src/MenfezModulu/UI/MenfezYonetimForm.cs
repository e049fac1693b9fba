/*
 * Lists the culverts stored in the active AutoCAD drawing in a read-only grid and opens editor
 * windows from that list. LoadModels reads every model through CulvertRepository inside a
 * transaction and keeps them in _models. BindGrid then filters them by the search text and turns
 * each one into a display row. Editing finds the selected row's Id again in _models, so the grid
 * and the list have to stay in step. The list is reloaded whenever a child editor or the types
 * window calls back, and whenever the editor raises ModelApplied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Persistence;
using _valmeTia.MenfezModulu.Services;

namespace _valmeTia.MenfezModulu.UI
{
    public sealed class MenfezYonetimForm : CulvertFormBase
    {
        private readonly DataGridView _grid = new DataGridView();
        private readonly TextBox _search = new TextBox();
        private readonly Label _summary = new Label { AutoSize = true };
        /// <summary>
        /// Holds the last loaded models. The grid rows are copies built from this list, and
        /// selection is resolved back to it by Id.
        /// </summary>
        private List<CulvertAssemblyModel> _models = new List<CulvertAssemblyModel>();

        public MenfezYonetimForm()
        {
            Text = "Menfez Yönetimi";
            Size = new Size(1120, 760);
            BuildUi();
            LoadModels();
        }

        private void BuildUi()
        {
            // Four rows from top to bottom: the button bar, the search field, the grid (which
            // takes all spare height), and the summary with the close button.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var bar = MakeButtonBar(FlowDirection.LeftToRight);
            var create = MakeButton("Yeni Menfez", 125);
            var edit = MakeButton("Edit", 110);
            var types = MakeButton("Menfez Tipleri", 130);
            var refresh = MakeButton("Yenile", 110);
            var zoom = MakeButton("Zoom", 90);
            // Passing null opens the editor with no existing model, which is how a new culvert is
            // started.
            create.Click += (s, e) => OpenEditor(null);
            edit.Click += (s, e) => OpenSelected();
            types.Click += (s, e) => OpenTypes();
            refresh.Click += (s, e) => LoadModels();
            // This button only shows an information message; it does not act on the drawing.
            zoom.Click += (s, e) => MessageBox.Show(this, "Zoom işlemi component link index'i ile bir sonraki patch'te bağlanacaktır.", "Menfez", MessageBoxButtons.OK, MessageBoxIcon.Information);
            bar.Controls.Add(create); bar.Controls.Add(edit); bar.Controls.Add(types); bar.Controls.Add(refresh); bar.Controls.Add(zoom);
            root.Controls.Add(bar, 0, 0);

            var searchGrid = CreateFieldGrid(80);
            // The grid is refiltered on each keystroke against the models already loaded, without
            // reading the drawing again.
            _search.TextChanged += (s, e) => BindGrid();
            AddField(searchGrid, "Ara", _search);
            root.Controls.Add(searchGrid, 0, 1);

            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            // Automatic columns are off, so only the seven columns defined below appear. The Id
            // property of each row stays hidden but is still there for lookup.
            _grid.AutoGenerateColumns = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.RowHeadersVisible = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Menfez", DataPropertyName = "Name", FillWeight = 24 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tip", DataPropertyName = "TypeName", FillWeight = 28 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Göz", DataPropertyName = "Cells", FillWeight = 10 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Boy (m)", DataPropertyName = "Length", FillWeight = 12 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Eğim (%)", DataPropertyName = "Slope", FillWeight = 12 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Rev", DataPropertyName = "Revision", FillWeight = 8 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Durum", DataPropertyName = "Status", FillWeight = 16 });
            // A header double-click gives row index -1 and is ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenSelected(); };
            root.Controls.Add(_grid, 0, 2);

            var bottom = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _summary.Padding = new Padding(5, 8, 5, 5);
            bottom.Controls.Add(_summary, 0, 0);
            var close = MakeButton("Kapat", 110);
            close.Click += (s, e) => Close();
            bottom.Controls.Add(close, 1, 0);
            root.Controls.Add(bottom, 0, 3);
        }

        private void LoadModels()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the method returns early, so the previous list and grid stay
            // as they were.
            if (doc == null) return;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                _models = new CulvertRepository().GetAll(doc.Database, tr);
                // The transaction is only read from; it is committed to end it normally.
                tr.Commit();
            }
            BindGrid();
        }

        private void BindGrid()
        {
            // Matching is a case-insensitive substring search on the name under the current
            // culture. A null name counts as empty, so an empty query shows every model.
            string q = (_search.Text ?? string.Empty).Trim();
            IEnumerable<CulvertAssemblyModel> models = _models;
            if (q.Length > 0)
                models = models.Where(x => (x.Name ?? string.Empty).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0);
            // Length is shown with exactly two decimals and slope with up to four, so 1.5 shows as
            // "1.5" and 2.34567 as "2.3457". Both use the current culture's decimal separator.
            // Models without a section snapshot show "-" and zero cells.
            var rows = models.Select(x => new CulvertRow
            {
                Id = x.Id,
                Name = x.Name,
                TypeName = x.SectionSnapshot == null ? "-" : x.SectionSnapshot.Name,
                Cells = x.SectionSnapshot == null ? 0 : x.SectionSnapshot.CellCount,
                Length = x.TotalLength.ToString("0.00"),
                Slope = x.Placement.SlopePercent.ToString("0.####"),
                Revision = x.Revision,
                Status = x.LastStatus
            }).ToList();
            // Clearing DataSource first makes the grid rebind even when the new list has the same
            // shape as the old one.
            _grid.DataSource = null;
            _grid.DataSource = rows;
            _summary.Text = rows.Count + " menfez gösteriliyor.";
        }

        private void OpenSelected()
        {
            var row = _grid.CurrentRow == null ? null : _grid.CurrentRow.DataBoundItem as CulvertRow;
            if (row == null) return;
            // If the model has left _models since the grid was bound, nothing opens.
            var model = _models.FirstOrDefault(x => x.Id == row.Id);
            if (model != null) OpenEditor(model);
        }
        /// <summary>
        /// The list is refreshed each time the editor raises ModelApplied, and LoadModels is also
        /// handed to ShowChild as its callback.
        /// </summary>
        private void OpenEditor(CulvertAssemblyModel model)
        {
            var form = new MenfezEditorForm(model);
            form.ModelApplied += (s, e) => LoadModels();
            CulvertFormHostService.ShowChild(this, form, () => LoadModels());
        }
        /// <summary>
        /// The types window gets the same reload callback, so changes to culvert types show up in
        /// the Tip column.
        /// </summary>
        private void OpenTypes()
        {
            var form = new MenfezTipleriForm();
            CulvertFormHostService.ShowChild(this, form, () => LoadModels());
        }

        /// <summary>
        /// Property names must match the DataPropertyName values of the grid columns, since binding
        /// goes by name.
        /// </summary>
        private sealed class CulvertRow
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public string TypeName { get; set; }
            public int Cells { get; set; }
            public string Length { get; set; }
            public string Slope { get; set; }
            public int Revision { get; set; }
            public string Status { get; set; }
        }
    }
}
