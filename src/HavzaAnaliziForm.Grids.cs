/*
 * Fills the catchment analysis dialog's two result grids from the form's node, edge and catchment
 * collections, and pushes user edits in those grids back into the node and catchment objects
 * before recalculating. The node grid, the catchment grid and the summary label are rebuilt from
 * _selectedNodeHandles, _selectedEdges, _nodes and _catchments. The _gridUpdating flag is raised
 * during each rebuild so the edit handlers ignore programmatic cell changes. Other handlers select
 * the listed entities in the AutoCAD drawing, export both grids to one CSV file, or reset all
 * selections and results. The static helpers resolve manhole names through a drawing table and
 * MText, parse numbers typed with either decimal separator, build natural sort keys, and turn
 * bulged polylines into point lists and centroids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace _valmeTia
{
    /// <summary>
    /// Boru hattı bacalarını ve kapalı polyline havza sınırlarını bağlayıp
    /// üstten alta doğru birikimli alan hesabı yapan CAD arayüzü.
    /// </summary>
    internal sealed partial class HavzaAnaliziForm : Form
    {
        /// <summary>
        /// Walks the pipe network backwards from targetHandle with a breadth-first search. It
        /// returns every node that drains into the target, including the target itself, plus the
        /// pipe handles of the edges crossed. Example: with edges A→B and B→C and target C, the
        /// queue visits C, then B, then A, giving nodes {C, B, A} and the pipes of both edges.
        /// </summary>
        private void CollectUniqueUpstream(
            string targetHandle,
            out HashSet<string> nodeHandles,
            out HashSet<string> edgeHandles)
        {
            nodeHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            edgeHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Holds the incoming edges of each node. Every selected node gets an empty list first,
            // so a node with no upstream edge still has an entry. Each edge's ToHandle must be
            // among the selected nodes, otherwise the indexer throws KeyNotFoundException.
            var incomingByTarget = new Dictionary<string, List<NetworkEdge>>(StringComparer.OrdinalIgnoreCase);
            foreach (string nodeHandle in _selectedNodeHandles)
                incomingByTarget[nodeHandle] = new List<NetworkEdge>();
            foreach (NetworkEdge edge in _selectedEdges)
                incomingByTarget[edge.ToHandle].Add(edge);

            var queue = new Queue<string>();
            queue.Enqueue(targetHandle);
            // The target is marked visited before the loop, so an edge leading back into it does
            // not enqueue it again.
            nodeHandles.Add(targetHandle);

            while (queue.Count > 0)
            {
                string current = queue.Dequeue();
                foreach (NetworkEdge edge in incomingByTarget[current])
                {
                    edgeHandles.Add(edge.PipeHandle);
                    // HashSet.Add returns false for an already visited node, which stops the walk
                    // on cycles and on nodes reached by two routes. The edge's pipe is still
                    // recorded in both cases.
                    if (nodeHandles.Add(edge.FromHandle))
                        queue.Enqueue(edge.FromHandle);
                }
            }
        }

        /// <summary>
        /// Rebuilds the node grid from scratch with one row per selected node: the outlet first,
        /// then the rest by name in natural order. Each row shows the node's areas and its counts
        /// of incoming and outgoing edges.
        /// </summary>
        private void RefreshNodeGrid()
        {
            // Raised so that CellEndEdit does not treat the programmatic row fill as user edits.
            // The finally block lowers it even if adding a row throws.
            _gridUpdating = true;
            try
            {
                // Counts start at zero for every selected node, so nodes without edges show 0. As
                // in CollectUniqueUpstream, both ends of each edge must be selected nodes.
                var incomingCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var outgoingCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (string nodeHandle in _selectedNodeHandles)
                {
                    incomingCount[nodeHandle] = 0;
                    outgoingCount[nodeHandle] = 0;
                }
                foreach (NetworkEdge edge in _selectedEdges)
                {
                    incomingCount[edge.ToHandle]++;
                    outgoingCount[edge.FromHandle]++;
                }

                _gridNodes.SuspendLayout();
                _gridNodes.Rows.Clear();
                // With no outlet chosen, the handle is an empty string, so no node with a
                // non-empty handle is treated as the outlet. The comparisons below ignore case.
                string outletHandle = _outletId.IsNull ? "" : NormalizeHandle(_outletId.Handle.ToString());
                // OrderByDescending on a bool puts true first, so the outlet row is on top. ThenBy
                // sorts the rest with NaturalNameKey, so B2 comes before B10.
                var ordered = _selectedNodeHandles
                    .Select(h => _nodes[h])
                    .OrderByDescending(n => string.Equals(n.Handle, outletHandle, StringComparison.OrdinalIgnoreCase))
                    .ThenBy(n => NaturalNameKey(n.Name));

                foreach (NetworkNode node in ordered)
                {
                    // A node that is both in a cycle and the outlet is labelled as a cycle here.
                    // It still gets the outlet colour and bold font below, because the styling
                    // checks the outlet first.
                    string status = node.InCycle ? "Akış döngüsü" :
                        string.Equals(node.Handle, outletHandle, StringComparison.OrdinalIgnoreCase) ? "Çıkış bacası" : "";
                    // The values must follow the grid's column order, since Rows.Add fills cells
                    // by position. The hectare column divides the cumulative area by
                    // SquareMetresPerHectare.
                    int rowIndex = _gridNodes.Rows.Add(
                        node.Handle,
                        node.Name,
                        FormatNumber(node.Position.X),
                        FormatNumber(node.Position.Y),
                        FormatNumber(node.PolygonArea),
                        FormatNumber(node.AdditionalArea),
                        FormatNumber(node.LocalArea),
                        FormatNumber(node.CumulativeArea),
                        FormatNumber(node.CumulativeArea / SquareMetresPerHectare),
                        incomingCount[node.Handle],
                        outgoingCount[node.Handle],
                        status);

                    DataGridViewRow row = _gridNodes.Rows[rowIndex];
                    if (string.Equals(node.Handle, outletHandle, StringComparison.OrdinalIgnoreCase))
                    {
                        row.DefaultCellStyle.BackColor = Color.FromArgb(217, 237, 255);
                        row.DefaultCellStyle.Font = new Font(_gridNodes.Font, FontStyle.Bold);
                    }
                    else if (node.InCycle)
                    {
                        row.DefaultCellStyle.BackColor = Color.FromArgb(255, 235, 210);
                    }
                }
            }
            finally
            {
                _gridNodes.ResumeLayout();
                _gridUpdating = false;
            }
        }

        /// <summary>
        /// Collects the AdditionalArea value of each node row, keyed by its handle without regard
        /// to case. Rows with a blank handle, an unparseable value or a negative number are skipped
        /// silently. A repeated handle keeps its last value.
        /// </summary>
        private Dictionary<string, double> ReadAdditionalAreasFromGrid()
        {
            var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _gridNodes.Rows)
            {
                string handle = Convert.ToString(row.Cells["NodeHandle"].Value);
                double additional;
                if (!string.IsNullOrWhiteSpace(handle) && TryParseUserNumber(row.Cells["AdditionalArea"].Value, out additional) && additional >= 0.0)
                {
                    result[handle] = additional;
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds the catchment grid and the node drop-down list it uses. One BacaChoice per
        /// selected node is stored in _choices and added to the combo column, in natural name
        /// order. Then one row is added per catchment.
        /// </summary>
        private void RefreshCatchmentGrid()
        {
            _gridUpdating = true;
            try
            {
                _gridCatchments.Rows.Clear();
                _choices.Clear();
                var combo = _gridCatchments.Columns["AssignedNode"] as DataGridViewComboBoxColumn;
                combo.Items.Clear();
                foreach (NetworkNode node in _selectedNodeHandles.Select(h => _nodes[h])
                    .OrderBy(n => NaturalNameKey(n.Name)))
                {
                    var choice = new BacaChoice
                    {
                        Handle = node.Handle,
                        Display = node.Name + "  [" + node.Handle + "]"
                    };
                    // The same BacaChoice instance goes into both _choices and the combo items, so
                    // a cell value taken from _choices below is one of the listed items.
                    _choices[node.Handle] = choice;
                    combo.Items.Add(choice);
                }

                foreach (CatchmentInfo catchment in _catchments)
                {
                    // A catchment with no assignment, or one assigned to a node that is not
                    // selected, gets a null value and shows an empty drop-down cell.
                    BacaChoice selected = null;
                    if (!string.IsNullOrWhiteSpace(catchment.AssignedNodeHandle))
                        _choices.TryGetValue(catchment.AssignedNodeHandle, out selected);
                    _gridCatchments.Rows.Add(
                        catchment.Handle,
                        catchment.Name,
                        FormatNumber(catchment.Area),
                        selected,
                        catchment.Note);
                }
            }
            finally
            {
                _gridUpdating = false;
            }
        }

        /// <summary>
        /// Writes the one-line summary of node count, edge count, total area in square metres and
        /// hectares, and pipe length. The total area adds the LocalArea of each selected node once.
        /// </summary>
        private void RefreshSummary()
        {
            if (_selectedNodeHandles.Count == 0)
            {
                _lblSummary.Text = "Henüz analiz yapılmadı.";
                return;
            }
            double totalArea = _selectedNodeHandles.Sum(h => _nodes[h].LocalArea);
            // Edges are grouped by pipe handle, and only the first edge's Length2D in each group
            // is added. A pipe that yields several edges therefore adds its length once, while the
            // count shown is the number of edges.
            double totalLength = _selectedEdges.GroupBy(e => e.PipeHandle, StringComparer.OrdinalIgnoreCase)
                .Sum(g => g.First().Length2D);
            _lblSummary.Text = string.Format(
                CultureInfo.CurrentCulture,
                "{0} baca  |  {1} boru  |  Toplam alan: {2:0.###} m² ({3:0.####} ha)  |  Boru boyu: {4:0.###} m",
                _selectedNodeHandles.Count,
                _selectedEdges.Count,
                totalArea,
                totalArea / SquareMetresPerHectare,
                totalLength);
        }

        /// <summary>
        /// Applies a user-entered additional area to its node and recalculates. Only edits of the
        /// AdditionalArea column on real rows are handled, and nothing happens while a grid rebuild
        /// is in progress.
        /// </summary>
        private void GridNodes_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (_gridUpdating || e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            if (_gridNodes.Columns[e.ColumnIndex].Name != "AdditionalArea")
                return;

            DataGridViewRow row = _gridNodes.Rows[e.RowIndex];
            string handle = Convert.ToString(row.Cells["NodeHandle"].Value);
            NetworkNode node;
            // Convert.ToString turns a null cell into an empty string, which matches no node key,
            // so the edit is ignored.
            if (!_nodes.TryGetValue(handle, out node))
                return;

            double additional;
            // A blank, non-numeric or negative entry is refused with a warning, and the cell is
            // reset to the node's stored value so the grid and the node stay in step. Example:
            // "-5" parses but fails the check, while "12,5" is accepted as 12.5.
            if (!TryParseUserNumber(row.Cells["AdditionalArea"].Value, out additional) || additional < 0.0)
            {
                MessageBox.Show(this, "Ek alan sıfır veya pozitif bir sayı olmalıdır.", "Havza Analizi",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                row.Cells["AdditionalArea"].Value = FormatNumber(node.AdditionalArea);
                return;
            }

            node.AdditionalArea = additional;
            RecalculateAreasAndRefresh();
        }

        /// <summary>
        /// Reassigns a catchment boundary to the manhole picked in its drop-down and recalculates.
        /// The row is matched to its CatchmentInfo by boundary handle. A cleared cell (null value)
        /// or an unknown handle leaves everything unchanged.
        /// </summary>
        private void GridCatchments_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_gridUpdating || e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            if (_gridCatchments.Columns[e.ColumnIndex].Name != "AssignedNode")
                return;

            DataGridViewRow row = _gridCatchments.Rows[e.RowIndex];
            string boundaryHandle = Convert.ToString(row.Cells["BoundaryHandle"].Value);
            BacaChoice assigned = row.Cells["AssignedNode"].Value as BacaChoice;
            CatchmentInfo catchment = _catchments.FirstOrDefault(c =>
                string.Equals(c.Handle, boundaryHandle, StringComparison.OrdinalIgnoreCase));
            if (catchment == null || assigned == null)
                return;

            catchment.AssignedNodeHandle = assigned.Handle;
            catchment.Note = "Kullanıcı tarafından atandı";
            // Writing this cell raises CellValueChanged again, but the handler returns early for
            // any column other than AssignedNode, so the assignment logic does not run a second
            // time.
            row.Cells["AssignmentNote"].Value = catchment.Note;
            RecalculateAreasAndRefresh();
        }

        /// <summary>
        /// Double-clicking a node row selects that manhole in the drawing. Header clicks, which
        /// have row index -1, are ignored.
        /// </summary>
        private void GridNodes_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
                return;
            string handle = Convert.ToString(_gridNodes.Rows[e.RowIndex].Cells["NodeHandle"].Value);
            NetworkNode node;
            if (_nodes.TryGetValue(handle, out node))
                SelectInDrawing(new[] { node.Id });
        }

        /// <summary>
        /// Works like the node grid's double-click, but resolves the row by handle to its catchment
        /// boundary polyline.
        /// </summary>
        private void GridCatchments_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
                return;
            string handle = Convert.ToString(_gridCatchments.Rows[e.RowIndex].Cells["BoundaryHandle"].Value);
            CatchmentInfo catchment = _catchments.FirstOrDefault(c =>
                string.Equals(c.Handle, handle, StringComparison.OrdinalIgnoreCase));
            if (catchment != null)
                SelectInDrawing(new[] { catchment.BoundaryId });
        }

        /// <summary>
        /// Selects the whole current result at once: each selected manhole, every edge's pipe and
        /// every catchment boundary. Null ids are dropped here, and duplicates are removed in
        /// SelectInDrawing.
        /// </summary>
        private void BtnHighlight_Click(object sender, EventArgs e)
        {
            var ids = new List<ObjectId>();
            ids.AddRange(_selectedNodeHandles.Select(h => _nodes[h].Id).Where(id => !id.IsNull));
            ids.AddRange(_selectedEdges.Select(edge => edge.PipeId).Where(id => !id.IsNull));
            ids.AddRange(_catchments.Select(c => c.BoundaryId).Where(id => !id.IsNull));
            SelectInDrawing(ids);
        }

        /// <summary>
        /// Makes the given objects the drawing's implied selection, so they show as selected and
        /// highlighted in AutoCAD. Ids that DbHandleUtils.IsLiveObjectId rejects are dropped and
        /// duplicates are removed. If none remain, the current selection is left as it is.
        /// </summary>
        private void SelectInDrawing(IEnumerable<ObjectId> objectIds)
        {
            if (!EnsureDocument())
                return;
            ObjectId[] ids = objectIds.Where(DbHandleUtils.IsLiveObjectId).Distinct().ToArray();
            if (ids.Length == 0)
                return;
            try
            {
                // A failure here is shown to the user instead of propagating out of the event
                // handler.
                _document.Editor.SetImpliedSelection(ids);
                SetStatus(ids.Length + " obje çizimde seçildi/vurgulandı.", false);
            }
            catch (System.Exception ex)
            {
                ShowError("Objeler çizimde vurgulanamadı", ex);
            }
        }

        /// <summary>
        /// Saves both grids to one semicolon-separated CSV file: node results first, then catchment
        /// boundaries, each under its own title line with an empty line between them. Nothing
        /// happens before an analysis has selected nodes, or if the dialog is cancelled.
        /// </summary>
        private void BtnExport_Click(object sender, EventArgs e)
        {
            if (_selectedNodeHandles.Count == 0)
                return;
            using (var dialog = new SaveFileDialog())
            {
                dialog.Title = "Havza analizi sonuçlarını kaydet";
                dialog.Filter = "CSV dosyası (*.csv)|*.csv";
                dialog.DefaultExt = "csv";
                dialog.AddExtension = true;
                // The default file name carries the current local time, down to the minute, in
                // yyyyMMdd_HHmm form.
                dialog.FileName = "Havza_Analizi_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    // An existing file is overwritten. UTF8Encoding(true) writes a byte-order mark
                    // at the start, so programs that check for it read the Turkish letters in
                    // headers and names as UTF-8.
                    using (var writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true)))
                    {
                        writer.WriteLine("BACA SONUÇLARI");
                        WriteGridAsCsv(writer, _gridNodes);
                        writer.WriteLine();
                        writer.WriteLine("HAVZA SINIRLARI");
                        WriteGridAsCsv(writer, _gridCatchments);
                    }
                    SetStatus("CSV dosyası kaydedildi: " + dialog.FileName, false);
                }
                catch (System.Exception ex)
                {
                    ShowError("CSV dosyası kaydedilemedi", ex);
                }
            }
        }

        /// <summary>
        /// Writes a header line and one line per row, using only the visible columns in their
        /// on-screen order. Cells are written through FormattedValue, so the drop-down column
        /// exports its shown text rather than the BacaChoice object. Numbers keep the current
        /// culture's decimal separator, which may be a comma; the semicolon separator keeps such
        /// commas from splitting fields.
        /// </summary>
        private static void WriteGridAsCsv(StreamWriter writer, DataGridView grid)
        {
            List<DataGridViewColumn> columns = grid.Columns
                .Cast<DataGridViewColumn>()
                .Where(c => c.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();
            writer.WriteLine(string.Join(";", columns.Select(c => CsvEscape(c.HeaderText))));
            foreach (DataGridViewRow row in grid.Rows)
            {
                writer.WriteLine(string.Join(";", columns.Select(c => CsvEscape(
                    Convert.ToString(row.Cells[c.Name].FormattedValue, CultureInfo.CurrentCulture)))));
            }
        }

        /// <summary>
        /// Quotes a field only when it contains the separator, a quote or a line break, and doubles
        /// any inner quotes. Example: a"b;c becomes "a""b;c", and null becomes an empty field.
        /// </summary>
        private static string CsvEscape(string value)
        {
            value = value ?? "";
            if (value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Resets the dialog: forgets the outlet and boundary selections, clears all results with
        /// additional areas zeroed, and tries to empty the drawing's selection.
        /// </summary>
        private void BtnClear_Click(object sender, EventArgs e)
        {
            _outletId = ObjectId.Null;
            _boundaryIds.Clear();
            _lblOutlet.Text = "Seçilmedi";
            _lblBoundaries.Text = "0 kapalı polyline";
            ClearAnalysisResults(true);
            try
            {
                // An empty array clears the implied selection in the editor.
                _document.Editor.SetImpliedSelection(new ObjectId[0]);
            }
            catch
            {
                // Seçim temizleme başarısız olsa bile diyalogdaki analiz sonuçları temizlenir.
            }
            SetStatus("Seçimler ve analiz sonuçları temizlendi.", false);
        }

        /// <summary>
        /// Empties every result collection, both grids and the summary, disables the buttons that
        /// need results, and resets the cycle flag. When clearAdditionalAreas is true,
        /// AdditionalArea is zeroed on each node object before _nodes drops them, so any other
        /// reference to those nodes also sees zero.
        /// </summary>
        private void ClearAnalysisResults(bool clearAdditionalAreas)
        {
            if (clearAdditionalAreas)
            {
                foreach (NetworkNode node in _nodes.Values)
                    node.AdditionalArea = 0.0;
            }
            _nodes.Clear();
            _selectedEdges.Clear();
            _selectedNodeHandles.Clear();
            _catchments.Clear();
            _choices.Clear();
            _gridNodes.Rows.Clear();
            _gridCatchments.Rows.Clear();
            _lblSummary.Text = "Henüz analiz yapılmadı.";
            _btnHighlight.Enabled = false;
            _btnExport.Enabled = false;
            _hasCycle = false;
        }

        /// <summary>
        /// Checks whether the entity is listed in the drawing's Bacalar table and, if so, gets its
        /// name. Data rows start at index 1; column 0 holds the manhole handle, and column 2, if
        /// present, the handle of an MText holding the name. On a match with an empty or missing
        /// name, "Baca" plus the handle is used. Returns false if the table manager or the table is
        /// missing, or if no row matches.
        /// </summary>
        private bool TryValidateManhole(ObjectId id, out string name)
        {
            name = "";
            Database db = _document.Database;
            using (_document.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The transaction is only read from, and it is committed on both the found and the
                // not-found paths. The early returns dispose it uncommitted, which aborts it.
                var manager = RelationalTableManager.InitForCurrentDrawing(db, tr);
                if (manager == null)
                    return false;
                Table table = manager.GetBacalarTable(tr, OpenMode.ForRead);
                if (table == null)
                    return false;

                string manholeHandle = NormalizeHandle(id.Handle.ToString());
                for (int r = 1; r < table.Rows.Count; r++)
                {
                    // Both sides go through NormalizeHandle, so cell text that differs in case or
                    // surrounding spaces still matches.
                    if (!string.Equals(NormalizeHandle(table.Cells[r, 0].TextString), manholeHandle,
                        StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (table.Columns.Count > 2)
                        name = ReadMText(db, tr, table.Cells[r, 2].TextString);
                    if (string.IsNullOrWhiteSpace(name))
                        name = "Baca " + manholeHandle;
                    tr.Commit();
                    return true;
                }
                tr.Commit();
            }
            return false;
        }

        /// <summary>
        /// Resolves a handle string to an object through DbHandleUtils.FromHandleString and returns
        /// its cleaned text if the object is an MText. An unresolvable handle or any other object
        /// type gives an empty string.
        /// </summary>
        private static string ReadMText(Database db, Transaction tr, string handle)
        {
            ObjectId id = DbHandleUtils.FromHandleString(db, handle);
            if (id.IsNull)
                return "";
            var mt = tr.GetObject(id, OpenMode.ForRead, false) as MText;
            return mt == null ? "" : CleanMText(mt.Contents);
        }

        /// <summary>
        /// Reads the first number in an MText's cleaned text. Example: "A = 12,5 m²" matches
        /// "12,5", which TryParseFlexibleNumber turns into 12.5. Text without digits returns false,
        /// with value left at 0.
        /// </summary>
        private static bool TryReadMTextNumber(Database db, Transaction tr, string handle, out double value)
        {
            value = 0.0;
            string text = ReadMText(db, tr, handle);
            if (string.IsNullOrWhiteSpace(text))
                return false;
            Match match = Regex.Match(text, @"[-+]?\d+(?:[\.,]\d+)?");
            if (!match.Success)
                return false;
            return TryParseFlexibleNumber(match.Value, out value);
        }

        /// <summary>
        /// Strips MText formatting codes down to plain text. \P paragraph breaks become spaces, and
        /// stacked text \S...; keeps its content. Font, height, colour and similar codes are
        /// removed up to their semicolon, then grouping braces go and whitespace runs collapse.
        /// Example: {\fArial|b0;Baca\PB12} gives "Baca B12".
        /// </summary>
        private static string CleanMText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            string cleaned = value.Replace("\\P", " ");
            cleaned = Regex.Replace(cleaned, @"\\S([^;]+);", "$1");
            cleaned = Regex.Replace(cleaned, @"\\[ACcFfHhLlOoQqTtWw][^;]*;", "");
            cleaned = cleaned.Replace("{", "").Replace("}", "");
            return Regex.Replace(cleaned, @"\s+", " ").Trim();
        }

        private static bool TryParseUserNumber(object raw, out double value)
        {
            return TryParseFlexibleNumber(Convert.ToString(raw), out value);
        }

        /// <summary>
        /// Parses a number typed with either a comma or a dot as the decimal separator. If both
        /// appear, the rightmost one is the decimal separator and the other is dropped as grouping,
        /// so "1.234,5" and "1,234.5" both give 1234.5. A lone comma is always taken as decimal, so
        /// "1,234" gives 1.234. Spaces are removed first, so "1 200" gives 1200.
        /// </summary>
        private static bool TryParseFlexibleNumber(string raw, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(raw))
                return false;
            string normalized = raw.Trim().Replace(" ", "");
            int comma = normalized.LastIndexOf(',');
            int dot = normalized.LastIndexOf('.');
            if (comma >= 0 && dot >= 0)
            {
                if (comma > dot)
                    normalized = normalized.Replace(".", "").Replace(',', '.');
                else
                    normalized = normalized.Replace(",", "");
            }
            else if (comma >= 0)
            {
                normalized = normalized.Replace(',', '.');
            }
            // After normalising, the invariant culture reads the dot as the decimal separator.
            // NumberStyles.Float also allows a leading sign and an exponent.
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Splits semicolon-separated data. Blank input gives an empty array instead of one empty
        /// element.
        /// </summary>
        private static string[] SplitData(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? new string[0] : value.Split(';');
        }

        /// <summary>
        /// Builds a key for one vertex of a line handle. Example: handle " 1a3" with vertex 0 gives
        /// "1A3|0".
        /// </summary>
        private static string CreateEndpointKey(string hatHandle, int vertex)
        {
            return NormalizeHandle(hatHandle) + "|" + vertex.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trims and upper-cases a handle so that handles written differently compare equal. Null
        /// becomes an empty string.
        /// </summary>
        private static string NormalizeHandle(string handle)
        {
            return (handle ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Shows up to three decimals, with the current culture's separator and no grouping.
        /// Example: 1234.5678 becomes 1234.568, or 1234,568 under a comma culture;
        /// TryParseFlexibleNumber reads either form back.
        /// </summary>
        private static string FormatNumber(double value)
        {
            return value.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Builds a sort key that orders embedded numbers by value. Each digit run is padded to ten
        /// digits, so "B2" becomes "B0000000002" and sorts before "B10" ("B0000000010"). A digit
        /// run too large for int is left as it is. Upper-casing makes the order ignore case.
        /// </summary>
        private static string NaturalNameKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            return Regex.Replace(value.ToUpperInvariant(), @"\d+", match =>
            {
                int number;
                return int.TryParse(match.Value, out number) ? number.ToString("D10", CultureInfo.InvariantCulture) : match.Value;
            });
        }

        /// <summary>
        /// Converts a polyline into a point list, replacing each arc segment with straight pieces.
        /// Each vertex is added, and for a segment with a non-zero bulge the arc's intermediate
        /// points follow it; the next vertex comes from the next iteration. The last segment wraps
        /// around to the first vertex, so the outline is treated as closed.
        /// </summary>
        private static List<Point2d> TessellatePolyline(Polyline polyline)
        {
            var points = new List<Point2d>();
            int count = polyline.NumberOfVertices;
            for (int i = 0; i < count; i++)
            {
                Point2d p1 = polyline.GetPoint2dAt(i);
                Point2d p2 = polyline.GetPoint2dAt((i + 1) % count);
                points.Add(p1);
                double bulge = polyline.GetBulgeAt(i);
                if (Math.Abs(bulge) < 1e-7)
                    continue;

                double chord = p1.GetDistanceTo(p2);
                if (chord < 1e-7)
                    continue;
                // The bulge is the tangent of a quarter of the arc's included angle, so the angle
                // is 4·atan(bulge) and its sign gives the direction. Example: bulge 1 on a chord
                // of 2 gives an angle of π and a radius of 2·2/4 = 1.
                double includedAngle = 4.0 * Math.Atan(bulge);
                double radius = chord * (1.0 + bulge * bulge) / (4.0 * Math.Abs(bulge));
                Vector2d chordVector = p2 - p1;
                Vector2d normal = new Vector2d(-chordVector.Y, chordVector.X).GetNormal();
                Point2d middle = new Point2d((p1.X + p2.X) * 0.5, (p1.Y + p2.Y) * 0.5);
                // This is the signed distance from the chord midpoint to the arc centre along the
                // left normal. For bulge 1 it is 0, so the semicircle's centre is the midpoint; a
                // negative bulge moves the centre to the other side.
                double distance = chord * (1.0 - bulge * bulge) / (4.0 * bulge);
                Point2d center = new Point2d(middle.X + normal.X * distance, middle.Y + normal.Y * distance);
                double start = Math.Atan2(p1.Y - center.Y, p1.X - center.X);
                // The arc gets about one piece per 10 degrees (π/18), with at least four. The
                // semicircle above gets 18 pieces, which adds 17 interior points, because the loop
                // stops short of the end vertex.
                int segments = Math.Max(4, (int)Math.Ceiling(Math.Abs(includedAngle) / (Math.PI / 18.0)));
                for (int segment = 1; segment < segments; segment++)
                {
                    double angle = start + includedAngle * segment / segments;
                    points.Add(new Point2d(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle)));
                }
            }
            return points;
        }

        /// <summary>
        /// Computes the area centroid of a closed polygon with the shoelace formula. twiceArea is
        /// twice the signed area, so dividing the sums by 3·twiceArea divides by six times the
        /// area, and the winding direction cancels out. Example: the unit square
        /// (0,0),(1,0),(1,1),(0,1) gives twiceArea 2 and cx 3, so the centroid is (0.5, 0.5).
        /// </summary>
        private static Point2d CalculateCentroid(IList<Point2d> polygon)
        {
            double twiceArea = 0.0;
            double cx = 0.0;
            double cy = 0.0;
            for (int i = 0; i < polygon.Count; i++)
            {
                Point2d a = polygon[i];
                Point2d b = polygon[(i + 1) % polygon.Count];
                double cross = a.X * b.Y - b.X * a.Y;
                twiceArea += cross;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }
            // For a degenerate outline with near-zero area, the plain average of the vertices is
            // returned instead of dividing by zero. An empty list makes Average throw.
            if (Math.Abs(twiceArea) < 1e-7)
                return new Point2d(polygon.Average(p => p.X), polygon.Average(p => p.Y));
            return new Point2d(cx / (3.0 * twiceArea), cy / (3.0 * twiceArea));
        }
    }
}
