/*
 * Lists the culvert section types stored in the active AutoCAD drawing, with how many culverts
 * reference each one, and lets the user create, edit or delete them. LoadTypes reads the types and
 * all culverts in one transaction, builds usage counts, refills the grid with each row tagged by
 * its type Id, and restores the previous selection. GetSelectedType maps the selected row's tag
 * back into the cached list. Create and edit open a child form and reload on its save event;
 * LoadTypes is also handed to the host service. Deletion is refused while the cached count is
 * positive and is rechecked inside a locked write transaction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.MenfezModulu.Core;
using _valmeTia.MenfezModulu.Persistence;
using _valmeTia.MenfezModulu.Services;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace _valmeTia.MenfezModulu.UI
{
    public sealed class MenfezTipleriForm : CulvertFormBase
    {
        private readonly DataGridView _grid = new DataGridView();
        private readonly Button _btnEdit = MakeButton("Düzenle", 110);
        private readonly Button _btnDelete = MakeButton("Sil", 90);
        /// <summary>
        /// Replaced as a whole on each LoadTypes; GetSelectedType searches only this list, so a row
        /// tag whose Id is absent here yields no selection.
        /// </summary>
        private List<CulvertSectionDefinition> _types = new List<CulvertSectionDefinition>();
        /// <summary>
        /// Maps section type Id to the number of culverts using it; unused types have no entry, and
        /// lookups read a missing key as zero. It reflects the last LoadTypes and can be stale.
        /// </summary>
        private Dictionary<Guid, int> _usageCounts = new Dictionary<Guid, int>();

        public MenfezTipleriForm()
        {
            Text = "Menfez Tipleri";
            Size = new Size(980, 700);
            BuildUi();
            // Must follow BuildUi, since LoadTypes writes rows into the columns created there.
            LoadTypes();
        }

        private void BuildUi()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(12)
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Rows are button bar, note and grid, then close bar; only the grid row stretches to
            // fill leftover height.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var bar = MakeButtonBar(FlowDirection.LeftToRight);
            var btnNew = MakeButton("Yeni Tip", 120);
            var btnRefresh = MakeButton("Yenile", 110);
            btnNew.Click += (s, e) => OpenCreate();
            _btnEdit.Click += (s, e) => OpenEdit();
            _btnDelete.Click += (s, e) => DeleteSelected();
            btnRefresh.Click += (s, e) => LoadTypes();
            bar.Controls.Add(btnNew);
            bar.Controls.Add(_btnEdit);
            bar.Controls.Add(_btnDelete);
            bar.Controls.Add(btnRefresh);
            root.Controls.Add(bar, 0, 0);

            var note = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(900, 0),
                Padding = new Padding(4, 4, 4, 8),
                Text = "Tip düzenlemeleri mevcut menfezlerin kayıtlı kesit snapshot'ını otomatik değiştirmez. Kullanımda olan bir tip güvenlik amacıyla silinemez."
            };
            root.Controls.Add(note, 0, 1);

            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AutoGenerateColumns = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.RowHeadersVisible = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "Tip Adı", FillWeight = 30 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kind", HeaderText = "Kesit Türü", FillWeight = 24 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "CellCount", HeaderText = "Göz/Boru", FillWeight = 10 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Source", HeaderText = "Kaynak", FillWeight = 14 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Usage", HeaderText = "Kullanım", FillWeight = 10 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Fingerprint", HeaderText = "Fingerprint", FillWeight = 18 });
            // Keeps Edit and Delete enabled only while the selected row resolves to a cached type.
            _grid.SelectionChanged += (s, e) => UpdateActionState();
            _grid.CellDoubleClick += (s, e) =>
            {
                // A header double-click reports RowIndex -1 and is ignored.
                if (e.RowIndex >= 0) OpenEdit();
            };
            root.Controls.Add(_grid, 0, 2);

            var closeBar = MakeButtonBar(FlowDirection.RightToLeft);
            var btnClose = MakeButton("Kapat", 110);
            btnClose.Click += (s, e) => Close();
            closeBar.Controls.Add(btnClose);
            root.Controls.Add(closeBar, 0, 3);

            // Runs before any data is loaded, so both buttons start disabled.
            UpdateActionState();
        }

        private void OpenCreate()
        {
            var form = new MenfezTipOlusturForm();
            // Refreshes the list as soon as the child form reports a save, without waiting for it
            // to close.
            form.TypeSaved += (s, e) => LoadTypes();
            CulvertFormHostService.ShowChild(this, form, LoadTypes);
        }

        private void OpenEdit()
        {
            var type = GetSelectedType();
            if (type == null)
            {
                MessageBox.Show(this, "Düzenlenecek menfez tipini seçin.", "Menfez Tipleri", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var form = new MenfezTipOlusturForm(type);
            form.TypeSaved += (s, e) => LoadTypes();
            CulvertFormHostService.ShowChild(this, form, LoadTypes);
        }

        private void DeleteSelected()
        {
            var type = GetSelectedType();
            if (type == null)
            {
                MessageBox.Show(this, "Silinecek menfez tipini seçin.", "Menfez Tipleri", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int usage = 0;
            // When the type has no entry, usage stays 0 and deletion may proceed.
            _usageCounts.TryGetValue(type.Id, out usage);
            // This check uses cached counts only, so it can be outdated; the live recount below is
            // the one that decides.
            if (usage > 0)
            {
                MessageBox.Show(this,
                    $"Bu tip {usage} menfez tarafından kullanılıyor ve silinemez.\r\n\r\nÖnce ilgili menfezlerde başka bir tip kullanın. Mevcut menfezlerin kesit snapshot'ları güvenlik için korunmaktadır.",
                    "Menfez Tipleri",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            var result = MessageBox.Show(this,
                $"'{type.Name}' menfez tipi kalıcı olarak silinecek.\r\n\r\nDevam edilsin mi?",
                "Menfez Tipini Sil",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (result != DialogResult.Yes)
                return;

            // With no active drawing the method returns silently, even after the user confirmed.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The drawing is locked because it is modified from a form event rather than from
            // inside a command.
            using (doc.LockDocument())
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var repo = new CulvertRepository();
                // Counting again in the same transaction as the delete catches culverts assigned
                // to this type since the last load. Returning early disposes the transaction
                // uncommitted, so nothing is removed.
                int liveUsage = repo.GetSectionTypeUsageCount(doc.Database, tr, type.Id);
                if (liveUsage > 0)
                {
                    MessageBox.Show(this, $"Tip bu sırada {liveUsage} menfez tarafından kullanılıyor. Silme işlemi iptal edildi.", "Menfez Tipleri", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                repo.DeleteSectionType(doc.Database, tr, type.Id);
                tr.Commit();
            }

            // Reloads so the deleted row disappears; its Id no longer matches any row, so no
            // selection is restored.
            LoadTypes();
        }

        private CulvertSectionDefinition GetSelectedType()
        {
            // MultiSelect is off, so at most one row can be selected.
            if (_grid.SelectedRows.Count == 0)
                return null;
            var tag = _grid.SelectedRows[0].Tag;
            // Matches and unboxes the Guid in one step; a row without a Guid tag counts as no
            // selection.
            if (!(tag is Guid id))
                return null;
            return _types.FirstOrDefault(x => x.Id == id);
        }

        private void LoadTypes()
        {
            // Clearing the rows below drops the selection, so its Id is saved first; Guid.Empty
            // means nothing to restore.
            var preservedId = Guid.Empty;
            var selected = GetSelectedType();
            if (selected != null)
                preservedId = selected.Id;

            var doc = Application.DocumentManager.MdiActiveDocument;
            // Without a document the grid and both caches keep their previous contents.
            if (doc == null) return;

            List<CulvertAssemblyModel> allCulverts;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var repo = new CulvertRepository();
                _types = repo.GetSectionTypes(doc.Database, tr);
                allCulverts = repo.GetAll(doc.Database, tr);
                // The transaction only reads; committing ends it.
                tr.Commit();
            }

            // Culverts whose SectionTypeId is empty are not counted. Example: three culverts with
            // type ids A, A and empty give {A: 2}.
            _usageCounts = allCulverts
                .Where(x => x.SectionTypeId != Guid.Empty)
                .GroupBy(x => x.SectionTypeId)
                .ToDictionary(g => g.Key, g => g.Count());

            _grid.Rows.Clear();
            foreach (var t in _types)
            {
                int uses = 0;
                _usageCounts.TryGetValue(t.Id, out uses);

                // Shows at most the first 12 characters; a 40-character fingerprint shows 12, an
                // 8-character one shows all 8, and null or empty shows blank.
                string fp = string.IsNullOrEmpty(t.GeometryFingerprint)
                    ? string.Empty
                    : t.GeometryFingerprint.Substring(0, Math.Min(12, t.GeometryFingerprint.Length));

                int row = _grid.Rows.Add(
                    t.Name,
                    DescribeSectionKind(t.SectionKind),
                    t.CellCount,
                    t.Source,
                    uses,
                    fp);
                // The tag holds the Id rather than the object, so selection can be matched again
                // after the list is rebuilt.
                _grid.Rows[row].Tag = t.Id;
            }

            // Restore selection
            if (preservedId != Guid.Empty)
            {
                foreach (DataGridViewRow r in _grid.Rows)
                {
                    // Selection is matched by Id; if the type is gone after reload, nothing is
                    // selected.
                    if (r.Tag is Guid g && g == preservedId)
                    {
                        r.Selected = true;
                        // Setting CurrentCell moves the grid's current position to the restored
                        // row as well as marking it selected.
                        if (r.Cells.Count > 0)
                            _grid.CurrentCell = r.Cells[0];
                        break;
                    }
                }
            }

            // Buttons are updated again because restoring the selection may not have succeeded.
            UpdateActionState();
        }

        private static string DescribeSectionKind(CulvertSectionKind kind)
        {
            switch (kind)
            {
                case CulvertSectionKind.ConcreteJacketCircular:
                    return "Beton gömlek + dairesel";
                case CulvertSectionKind.SteelCircularPipes:
                    return "Çelik dairesel";
                // Any kind not listed above, including values added to the enum later, is shown as
                // "Serbest beton".
                default:
                    return "Serbest beton";
            }
        }

        private void UpdateActionState()
        {
            // Edit and Delete are enabled together; both need a row that resolves to a cached
            // type.
            bool sel = GetSelectedType() != null;
            _btnEdit.Enabled = sel;
            _btnDelete.Enabled = sel;
        }
    }
}
