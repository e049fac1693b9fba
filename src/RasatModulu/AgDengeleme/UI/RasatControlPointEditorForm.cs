/*
 * A modal dialog for editing the shared list of fixed (control) and approximate coordinate points
 * held in a RasatDatabase. LoadRows fills the grid from the database's active points, and the user
 * edits rows by hand or appends them by pasting clipboard text. BuildPointList turns the grid back
 * into point objects, checking names and numbers and keeping the id and creation time of any
 * earlier point with the same name. On save, inactive points that no row replaces are appended,
 * and the list is written through the hybrid repository; if that throws, the previous list is put
 * back. The drawing export uses the same rebuilt list but sends only control-kind points to the
 * COGO point service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.RasatModulu.Models;
using _valmeTia.RasatModulu.Services;
using _valmeTia.RasatModulu.Storage;

namespace _valmeTia.RasatModulu.AgDengeleme.UI
{
    public sealed class RasatControlPointEditorForm : Form
    {
        /// <summary>
        /// These display strings are stored in the kind column and compared by IsApproximate. Only
        /// an exact (case-insensitive) match with ApproximateText marks a row approximate; every
        /// other value is treated as a control point.
        /// </summary>
        private const string ControlText = "Sabit Nokta";
        private const string ApproximateText = "Yaklaşık Nokta";

        /// <summary>
        /// Never null after construction, because a null argument is replaced by an empty database.
        /// </summary>
        private readonly RasatDatabase _database;
        private readonly DataGridView _grid;
        private readonly Label _status;

        private RasatControlPointEditorForm(RasatDatabase database)
        {
            _database = database ?? new RasatDatabase();

            Text = "Sabit-Yaklaşık Koordinatlar";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1080, 580);
            ClientSize = new Size(1240, 660);
            Font = new Font("Segoe UI", 9F);
            MinimizeBox = false;
            MaximizeBox = true;

            var top = new Panel
            {
                Dock = DockStyle.Top,
                Height = 126,
                Padding = new Padding(8)
            };

            var info = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 68,
                Padding = new Padding(2, 6, 2, 4),
                TextAlign = ContentAlignment.TopLeft,
                Text = "Bu tablo Rasat Yönetimi ile ortaktır. Clipboard sırası: Nokta Adı | Y | X | Z" + Environment.NewLine +
                       "Program koordinat düzeni: X = Northing, Y = Easting. Noktadan Ölçek Y/Z'den otomatik hesaplanır."
            };

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 42,
                WrapContents = false,
                AutoScroll = true
            };

            var btnPaste = CreateButton("Clipboard'dan Ekle", 145);
            var btnControl = CreateButton("Seçileni Sabit Yap", 145);
            var btnApprox = CreateButton("Seçileni Yaklaşık Yap", 165);
            var btnDelete = CreateButton("Seçileni Sil", 105);
            var btnAddToDraw = CreateButton("Sabit Noktaları Çizime Ekle", 215);

            buttons.Controls.Add(btnPaste);
            buttons.Controls.Add(btnControl);
            buttons.Controls.Add(btnApprox);
            buttons.Controls.Add(btnDelete);
            buttons.Controls.Add(btnAddToDraw);

            top.Controls.Add(buttons);
            top.Controls.Add(info);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AllowUserToOrderColumns = false,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersWidth = 42,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                ColumnHeadersHeight = 42,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
                AutoGenerateColumns = false
            };

            // The kind column holds one of the two display strings. Its value drives both the row
            // colours (ApplyRowStyle) and the PointKind written by BuildPointList.
            var kindColumn = new DataGridViewComboBoxColumn
            {
                Name = "PointKind",
                HeaderText = "Tür",
                Width = 145,
                FlatStyle = FlatStyle.Flat
            };
            kindColumn.Items.Add(ControlText);
            kindColumn.Items.Add(ApproximateText);
            _grid.Columns.Add(kindColumn);

            AddTextColumn("Name", "Nokta Adı", 180);
            AddTextColumn("Y", "Y / Easting", 160);
            AddTextColumn("X", "X / Northing", 160);
            AddTextColumn("Z", "Z (boş=0)", 130);
            AddTextColumn("ScaleFactor", "Noktadan Ölçek", 135);
            // The scale column is computed by UpdateScaleCell from Y and Z and is never read back
            // when saving.
            _grid.Columns["ScaleFactor"].ReadOnly = true;
            _grid.Columns["ScaleFactor"].DefaultCellStyle.BackColor = Color.Gainsboro;

            // Rows typed into the grid's blank add-row start as control points.
            _grid.DefaultValuesNeeded += (sender, e) =>
            {
                e.Row.Cells["PointKind"].Value = ControlText;
            };

            // Commits combo-box edits as soon as they are made, so CellValueChanged fires and the
            // row is recoloured at once rather than only when the cell loses focus.
            _grid.CurrentCellDirtyStateChanged += (sender, e) =>
            {
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            // Header cells report a negative index and are ignored. The scale is recomputed only
            // for Y or Z edits because it depends on no other column.
            _grid.CellValueChanged += (sender, e) =>
            {
                if (e.RowIndex < 0) return;
                var row = _grid.Rows[e.RowIndex];
                ApplyRowStyle(row);
                if (e.ColumnIndex >= 0)
                {
                    string col = _grid.Columns[e.ColumnIndex].Name;
                    if (col == "Y" || col == "Z") UpdateScaleCell(row);
                }
            };

            _grid.RowsAdded += (sender, e) =>
            {
                // The check against Rows.Count keeps the loop inside the collection even if the
                // reported range runs past its end.
                for (int i = e.RowIndex; i < e.RowIndex + e.RowCount && i < _grid.Rows.Count; i++)
                    ApplyRowStyle(_grid.Rows[i]);
            };

            // Suppresses the grid's data-error exception, for example when a combo cell holds a
            // value that is not one of its two items.
            _grid.DataError += (sender, e) =>
            {
                e.ThrowException = false;
            };

            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 55,
                Padding = new Padding(8)
            };

            _status = new Label { AutoSize = true, Location = new Point(10, 18) };

            var save = CreateButton("Kaydet", 100);
            save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The panel's width is not final before layout, so this is only a starting position.
            // The Resize handler below keeps both buttons a fixed distance from the right edge.
            save.Location = new Point(bottom.Width - 220, 10);

            var cancel = CreateButton("Vazgeç", 100);
            cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cancel.Location = new Point(bottom.Width - 110, 10);
            // Cancel closes the dialog on its own. Save has no DialogResult, so the dialog closes
            // only when SaveAndClose succeeds.
            cancel.DialogResult = DialogResult.Cancel;

            bottom.Resize += (sender, e) =>
            {
                save.Left = bottom.ClientSize.Width - 220;
                cancel.Left = bottom.ClientSize.Width - 110;
            };

            bottom.Controls.Add(_status);
            bottom.Controls.Add(save);
            bottom.Controls.Add(cancel);

            // The Fill grid is added first so it sits at the front of the z-order. WinForms docks
            // controls from the back, so the top and bottom panels claim their edges before the
            // grid takes the space that remains.
            Controls.Add(_grid);
            Controls.Add(bottom);
            Controls.Add(top);

            AcceptButton = save;
            CancelButton = cancel;

            btnPaste.Click += (sender, e) => PasteFromClipboard();
            btnControl.Click += (sender, e) => SetSelectedKind(ControlText);
            btnApprox.Click += (sender, e) => SetSelectedKind(ApproximateText);
            btnDelete.Click += (sender, e) => DeleteSelectedRows();
            btnAddToDraw.Click += (sender, e) => AddControlPointsToDrawing();
            save.Click += (sender, e) => SaveAndClose();

            // Runs after the handlers are attached, so the cell values set while loading also pass
            // through them.
            LoadRows();
        }

        /// <summary>
        /// Returns true only when SaveAndClose has set DialogResult.OK. Closing with Cancel, or a
        /// failed save followed by closing, returns false. A null owner falls back to the
        /// parameterless ShowDialog.
        /// </summary>
        public static bool Goster(IWin32Window owner, RasatDatabase database)
        {
            using (var form = new RasatControlPointEditorForm(database))
            {
                DialogResult result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
                return result == DialogResult.OK;
            }
        }

        /// <summary>
        /// Loads only active points, sorted by name with the current culture and ignoring case.
        /// Coordinates are shown with four invariant decimals, so 412345.6 appears as
        /// "412345.6000". The Tag keeps the source point, but saving matches rows to old points by
        /// name, not by Tag.
        /// </summary>
        private void LoadRows()
        {
            _grid.Rows.Clear();
            var points = (_database.ControlPoints ?? new List<RasatControlPoint>())
                .Where(x => x != null && x.IsActive)
                .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            foreach (var point in points)
            {
                int index = _grid.Rows.Add();
                var row = _grid.Rows[index];
                row.Tag = point;
                // Any kind other than Approximate is shown as a fixed point.
                row.Cells["PointKind"].Value = point.PointKind == RasatCoordinatePointKind.Approximate ? ApproximateText : ControlText;
                row.Cells["Name"].Value = point.Name;
                row.Cells["Y"].Value = point.Y.ToString("0.0000", CultureInfo.InvariantCulture);
                row.Cells["X"].Value = point.X.ToString("0.0000", CultureInfo.InvariantCulture);
                row.Cells["Z"].Value = point.Z.ToString("0.0000", CultureInfo.InvariantCulture);
                UpdateScaleCell(row);
                ApplyRowStyle(row);
            }
            UpdateStatus();
        }

        private void AddTextColumn(string name, string header, int width)
        {
            var column = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width
            };
            _grid.Columns.Add(column);
        }

        private static Button CreateButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                AutoEllipsis = false,
                MinimumSize = new Size(width, 33),
                Padding = new Padding(8, 0, 8, 0),
                Margin = new Padding(4, 3, 4, 3)
            };
        }

        /// <summary>
        /// Changes only the grid. The blank add-row is skipped so that setting its kind does not
        /// turn it into a real row.
        /// </summary>
        private void SetSelectedKind(string kind)
        {
            foreach (DataGridViewRow row in SelectedRows())
            {
                if (row.IsNewRow) continue;
                row.Cells["PointKind"].Value = kind;
                ApplyRowStyle(row);
            }
        }

        /// <summary>
        /// Removes rows from the grid only. The database changes only when the dialog is saved, so
        /// Cancel undoes the deletion.
        /// </summary>
        private void DeleteSelectedRows()
        {
            List<DataGridViewRow> rows = SelectedRows().Where(x => !x.IsNewRow).OrderByDescending(x => x.Index).ToList();
            if (rows.Count == 0) return;

            if (MessageBox.Show(rows.Count + " nokta tablodan silinsin mi?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            foreach (var row in rows) _grid.Rows.Remove(row);
            UpdateStatus();
        }

        /// <summary>
        /// Falls back to the current row when no whole row is selected, for example after clicking
        /// a single cell, so the buttons still act on the row the user is in.
        /// </summary>
        private IEnumerable<DataGridViewRow> SelectedRows()
        {
            if (_grid.SelectedRows.Count > 0)
                return _grid.SelectedRows.Cast<DataGridViewRow>();

            if (_grid.CurrentRow != null)
                return new[] { _grid.CurrentRow };

            return Enumerable.Empty<DataGridViewRow>();
        }

        /// <summary>
        /// Each non-blank line is split on tabs if it contains one, otherwise on semicolons, and
        /// read as name, Y, X and an optional Z. For example, "P1\t412345,12\t4567890.5" adds P1
        /// with Y 412345.12, X 4567890.5 and Z 0.
        /// </summary>
        private void PasteFromClipboard()
        {
            string raw = Clipboard.GetText();
            if (string.IsNullOrWhiteSpace(raw))
            {
                MessageBox.Show("Clipboard boş.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Trimmed names already in the grid, compared without case, so a pasted "p1" counts as
            // a duplicate of an existing "P1".
            var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                string name = Convert.ToString(row.Cells["Name"].Value);
                if (!string.IsNullOrWhiteSpace(name)) existingNames.Add(name.Trim());
            }

            int added = 0;
            int duplicate = 0;
            int invalid = 0;
            // Normalises Windows, old Mac and Unix line endings before splitting into lines.
            var lines = raw.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] parts = line.Contains("\t") ? line.Split('\t') : line.Split(';');
                // Lines with fewer than three fields cannot carry a name, Y and X.
                if (parts.Length < 3)
                {
                    invalid++;
                    continue;
                }

                string name = (parts[0] ?? "").Trim();
                double y;
                double x;
                double z = 0;
                // A missing or blank fourth field leaves Z at 0, but a non-numeric Z makes the
                // whole line invalid. Fields after the fourth are ignored.
                if (string.IsNullOrWhiteSpace(name) ||
                    !TryParseDouble(parts[1], out y) ||
                    !TryParseDouble(parts[2], out x) ||
                    (parts.Length >= 4 && !string.IsNullOrWhiteSpace(parts[3]) && !TryParseDouble(parts[3], out z)))
                {
                    invalid++;
                    continue;
                }

                // Add both tests and records the name, so a name repeated later in the same paste
                // is also counted as a duplicate.
                if (!existingNames.Add(name))
                {
                    duplicate++;
                    continue;
                }

                int idx = _grid.Rows.Add();
                var row = _grid.Rows[idx];
                row.Cells["PointKind"].Value = ControlText;
                row.Cells["Name"].Value = name;
                row.Cells["Y"].Value = y.ToString("0.0000", CultureInfo.InvariantCulture);
                row.Cells["X"].Value = x.ToString("0.0000", CultureInfo.InvariantCulture);
                row.Cells["Z"].Value = z.ToString("0.0000", CultureInfo.InvariantCulture);
                UpdateScaleCell(row);
                ApplyRowStyle(row);
                added++;
            }

            UpdateStatus();
            // The summary uses a warning icon as soon as any line was skipped, whether as a
            // duplicate or as invalid.
            MessageBox.Show(
                "Eklenen: " + added + Environment.NewLine +
                "Mükerrer: " + duplicate + Environment.NewLine +
                "Geçersiz: " + invalid,
                Text,
                MessageBoxButtons.OK,
                invalid > 0 || duplicate > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Works from the grid, not the database, so unsaved edits are included. Validation errors
        /// thrown by BuildPointList end up in the error message box below.
        /// </summary>
        private void AddControlPointsToDrawing()
        {
            try
            {
                // Commits any cell still being edited, so its value is read.
                _grid.EndEdit();

                var controls = BuildPointList()
                    .Where(x => x != null && x.IsActive && x.PointKind != RasatCoordinatePointKind.Approximate && !string.IsNullOrWhiteSpace(x.Name))
                    .ToList();

                if (controls.Count == 0)
                {
                    MessageBox.Show(
                        "Çizime eklenecek Sabit Nokta bulunamadı.\n\n" +
                        "Yaklaşık Nokta türündeki kayıtlar çizime eklenmez.",
                        Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // The trimmed point name becomes both the name and the raw description of each
                // COGO input.
                var inputs = controls.Select(x => new RasatCogoPointInput
                {
                    Name = x.Name.Trim(),
                    RawDescription = x.Name.Trim(),
                    X = x.X,
                    Y = x.Y,
                    Z = x.Z
                }).ToList();

                var service = new RasatCogoPointService();
                // Existing drawing points are not moved. The 0.001 m tolerance is passed to the
                // service, and what it means is decided there. The counts it returns are reported
                // by ShowCogoPointResult.
                var result = service.AddOrUpdate(inputs, new RasatCogoPointAddOptions
                {
                    UpdateExistingCoordinates = false,
                    CoordinateToleranceMetre = 0.001
                });

                ShowCogoPointResult(result, "Sabit Noktaları Çizime Ekle");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Sabit noktalar çizime eklenemedi." + Environment.NewLine + Environment.NewLine + ex.Message,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Conflicting descriptions are de-duplicated without regard to case and capped at the
        /// first 20, which keeps the message box at a readable size.
        /// </summary>
        private static void ShowCogoPointResult(RasatCogoPointAddResult result, string title)
        {
            var lines = new List<string>();
            lines.Add("Çizime eklenen COGO noktası: " + result.AddedCount);
            lines.Add("Aynı açıklama ve koordinatla zaten bulunan: " + result.ExistingCount);
            lines.Add("Stili yeniden uygulanan mevcut nokta: " + result.StyledExistingCount);
            lines.Add("Aynı açıklama fakat farklı koordinat nedeniyle atlanan: " + result.ConflictCount);
            lines.Add("");
            lines.Add("Etiket stili: 1E1_Nokta_Adı");
            lines.Add("Gösterim: yalnız Raw Description");

            if (result.ConflictDescriptions.Count > 0)
            {
                lines.Add("");
                lines.Add("Koordinat çakışması bulunan açıklamalar:");
                lines.Add(string.Join(", ", result.ConflictDescriptions.Distinct(StringComparer.OrdinalIgnoreCase).Take(20).ToArray()));
            }

            MessageBox.Show(
                string.Join(Environment.NewLine, lines.ToArray()),
                title,
                MessageBoxButtons.OK,
                result.ConflictCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }

        /// <summary>
        /// Validates and saves the grid. On any failure the dialog stays open with an error
        /// message, so the user can correct the rows and try again.
        /// </summary>
        private void SaveAndClose()
        {
            try
            {
                _grid.EndEdit();

                var points = BuildPointList();
                // Inactive points are kept unless a row now has the same trimmed name, ignoring
                // case. With an inactive "A" and a row named "a", only the row is saved;
                // BuildPointList has already reused A's id for it.
                var inactive = (_database.ControlPoints ?? new List<RasatControlPoint>())
                    .Where(x => x != null && !x.IsActive &&
                                !points.Any(p => string.Equals(p.Name, (x.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                points.AddRange(inactive);

                // The old list is kept so that a failed save leaves the in-memory database exactly
                // as it was. Rethrowing sends the error to the outer message box.
                var oldList = _database.ControlPoints;
                try
                {
                    _database.ControlPoints = points;
                    IRasatRepository repository = new HybridRasatRepository(RasatStorageSettingsProvider.Current);
                    repository.Save(_database);
                }
                catch
                {
                    _database.ControlPoints = oldList;
                    throw;
                }

                // Setting OK is what makes Goster return true.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Sabit-yaklaşık koordinatlar kaydedilemedi." + Environment.NewLine + Environment.NewLine + ex.Message,
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds new point objects from every non-blank grid row and throws
        /// InvalidOperationException on the first bad row, so the callers either get a complete
        /// list or an error message.
        /// </summary>
        private List<RasatControlPoint> BuildPointList()
        {
            List<RasatControlPoint> oldPoints = _database.ControlPoints ?? new List<RasatControlPoint>();
            // Looks up old points, including inactive ones, by trimmed name without case. When
            // several share a name, the first one wins.
            var oldByName = oldPoints
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name))
                .GroupBy(x => x.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);

            // New ids continue after the largest existing id, so old ids 3 and 7 give new rows 8
            // and 9. DefaultIfEmpty covers a list holding only nulls, which gives 1.
            int nextId = oldPoints.Count == 0 ? 1 : oldPoints.Where(x => x != null).Select(x => x.Id).DefaultIfEmpty(0).Max() + 1;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var points = new List<RasatControlPoint>();

            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;

                string name = Convert.ToString(row.Cells["Name"].Value);
                string yText = Convert.ToString(row.Cells["Y"].Value);
                string xText = Convert.ToString(row.Cells["X"].Value);
                string zText = Convert.ToString(row.Cells["Z"].Value);

                // A row whose name and coordinate cells are all blank is skipped. A row with
                // numbers but no name is an error.
                bool empty = string.IsNullOrWhiteSpace(name) &&
                             string.IsNullOrWhiteSpace(yText) &&
                             string.IsNullOrWhiteSpace(xText) &&
                             string.IsNullOrWhiteSpace(zText);
                if (empty) continue;

                name = (name ?? "").Trim();
                if (string.IsNullOrWhiteSpace(name))
                    throw new InvalidOperationException("Nokta adı boş olan bir satır var.");

                if (!seen.Add(name))
                    throw new InvalidOperationException("Tekrarlı nokta adı var: " + name);

                double z = 0;
                double y;
                double x;
                if (!TryParseDouble(yText, out y))
                    throw new InvalidOperationException(name + " için Y değeri okunamadı.");
                if (!TryParseDouble(xText, out x))
                    throw new InvalidOperationException(name + " için X değeri okunamadı.");
                if (!string.IsNullOrWhiteSpace(zText) && !TryParseDouble(zText, out z))
                    throw new InvalidOperationException(name + " için Z değeri okunamadı.");

                RasatControlPoint old;
                // A matched name keeps its old id and CreatedAt. This also reactivates a
                // previously inactive point with the same name.
                oldByName.TryGetValue(name, out old);

                points.Add(new RasatControlPoint
                {
                    Id = old != null ? old.Id : nextId++,
                    Name = name,
                    X = x,
                    Y = y,
                    Z = z,
                    PointKind = IsApproximate(row) ? RasatCoordinatePointKind.Approximate : RasatCoordinatePointKind.Control,
                    IsActive = true,
                    CreatedAt = old == null ? DateTime.Now : old.CreatedAt,
                    UpdatedAt = DateTime.Now
                });
            }

            return points;
        }

        /// <summary>
        /// The cell is cleared when Y cannot be read, or when Z is filled in but cannot be read. A
        /// blank Z counts as 0. Valid results are written with eight invariant decimals.
        /// </summary>
        private void UpdateScaleCell(DataGridViewRow row)
        {
            // Guards against the blank add-row and against rows not attached to a grid, since this
            // also runs from the CellValueChanged handler.
            if (row == null || row.IsNewRow || row.DataGridView == null) return;
            if (!row.DataGridView.Columns.Contains("ScaleFactor")) return;

            double y;
            double z = 0;
            string yText = Convert.ToString(row.Cells["Y"].Value);
            string zText = Convert.ToString(row.Cells["Z"].Value);

            if (!TryParseDouble(yText, out y))
            {
                row.Cells["ScaleFactor"].Value = "";
                return;
            }

            if (!string.IsNullOrWhiteSpace(zText) && !TryParseDouble(zText, out z))
            {
                row.Cells["ScaleFactor"].Value = "";
                return;
            }

            double scale = RasatScaleFactorService.Calculate(y, z);
            row.Cells["ScaleFactor"].Value = scale.ToString("0.00000000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null or unknown kind text counts as a fixed point.
        /// </summary>
        private static bool IsApproximate(DataGridViewRow row)
        {
            string kind = Convert.ToString(row.Cells["PointKind"].Value);
            return string.Equals(kind, ApproximateText, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Commas are turned into dots before invariant parsing, so "412345,67" reads as 412345.67.
        /// A value with a thousands comma, such as "1,234.5", becomes "1.234.5" and fails to parse.
        /// Whitespace-only or null text fails and leaves the value at 0.
        /// </summary>
        private static bool TryParseDouble(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string clean = text.Trim().Replace(",", ".");
            return double.TryParse(clean, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Approximate rows are yellow with dark-gold text and fixed rows are light blue. The blank
        /// add-row is left unstyled.
        /// </summary>
        private static void ApplyRowStyle(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow) return;
            if (IsApproximate(row))
            {
                row.DefaultCellStyle.BackColor = Color.LemonChiffon;
                row.DefaultCellStyle.ForeColor = Color.DarkGoldenrod;
            }
            else
            {
                row.DefaultCellStyle.BackColor = Color.AliceBlue;
                row.DefaultCellStyle.ForeColor = SystemColors.ControlText;
            }
        }

        /// <summary>
        /// The total counts named rows, the approximate figure counts rows of approximate kind, and
        /// the fixed figure is the difference between the two. The status is refreshed only after
        /// loading, pasting and deleting, not after kind or cell edits.
        /// </summary>
        private void UpdateStatus()
        {
            int count = _grid.Rows.Cast<DataGridViewRow>().Count(x => !x.IsNewRow && !string.IsNullOrWhiteSpace(Convert.ToString(x.Cells["Name"].Value)));
            int approximate = _grid.Rows.Cast<DataGridViewRow>().Count(x => !x.IsNewRow && IsApproximate(x));
            _status.Text = "Toplam: " + count + "   Sabit: " + (count - approximate) + "   Yaklaşık: " + approximate;
        }
    }
}
