/*
 * Turns the drawing's infrastructure relation tables into a directed pipe network and works out
 * which manholes drain to a chosen outlet. The same routine also assigns closed boundary polylines
 * to those manholes and sums area and pipe length downstream. The button handlers collect the
 * outlet and the boundaries from the AutoCAD editor. Analysis then runs in a fixed order:
 * BuildNetwork fills _nodes and the edge lists, CollectUpstreamNetwork fills _selectedNodeHandles
 * and _selectedEdges, LoadCatchments fills _catchments, and RecalculateAreasAndRefresh produces
 * the totals and sets _hasCycle. Each step reads the shared form fields written by the step before
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    internal sealed partial class HavzaAnaliziForm : Form
    {
        /// <summary>
        /// Parsing ignores case, and any text that is null or matches no member falls back to
        /// Normal rather than failing, so a bad stored value still yields a usable level.
        /// </summary>
        private static HydrologyHierarchyLevel ParseHydrologyLevel(string value)
        {
            HydrologyHierarchyLevel level;
            return Enum.TryParse(value, true, out level) ? level : HydrologyHierarchyLevel.Normal;
        }

        /// <summary>
        /// The 1e-06 slack absorbs floating-point rounding at a threshold. For example, with
        /// MainBasinThresholdArea 10, an area of 9.9999995 is classed Main. The main threshold is
        /// checked first, so an area that meets both thresholds is Main.
        /// </summary>
        private static HydrologyHierarchyLevel ClassifyHydrologyLevel(
            double drainageArea, GridHydrologyOptions options)
        {
            if (drainageArea + 1e-06 >= options.MainBasinThresholdArea)
                return HydrologyHierarchyLevel.Main;
            if (drainageArea + 1e-06 >= options.BasinThresholdArea)
                return HydrologyHierarchyLevel.Normal;
            return HydrologyHierarchyLevel.Sub;
        }

        /// <summary>
        /// Gives a sort key where Main ranks 0, Normal ranks 1 and every other level ranks 2, so
        /// sorting ascending lists the largest basins first.
        /// </summary>
        private static int HydrologyLevelRank(HydrologyHierarchyLevel level)
        {
            if (level == HydrologyHierarchyLevel.Main) return 0;
            if (level == HydrologyHierarchyLevel.Normal) return 1;
            return 2;
        }

        private void BtnOutlet_Click(object sender, EventArgs e)
        {
            if (!EnsureDocument()) return;
            // The form is hidden while the user picks in the drawing, and the finally block brings
            // it back on every exit path, including a cancelled prompt or an exception.
            HideForCadInput();
            try
            {
                var opts = new PromptEntityOptions("\nHavza çıkış bacasını seçin: ");
                opts.SetRejectMessage("\nLütfen bir baca blok referansı seçin.");
                // Passing false means only BlockReference itself is accepted, not classes derived
                // from it.
                opts.AddAllowedClass(typeof(BlockReference), false);

                PromptEntityResult result = _document.Editor.GetEntity(opts);
                if (result.Status != PromptStatus.OK) return;

                string type;
                // The outlet is kept only if the block is found as a manhole. A rejected pick
                // leaves any earlier outlet in place.
                if (!TryValidateManhole(result.ObjectId, out type))
                {
                    MessageBox.Show(this, "Seçilen blok 1E1 altyapı Bacalar tablosunda kayıtlı değil.",
                        "Havza Analizi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                _outletId = result.ObjectId;
                _lblOutlet.Text = type + "  [" + result.ObjectId.Handle + "]";
                // A new outlet makes the old upstream set and totals stale, so they are cleared
                // before the user runs the analysis again.
                ClearAnalysisResults(false);
                SetStatus("Çıkış bacası seçildi. Havza sınırlarını seçebilir veya doğrudan analiz yapabilirsiniz.", false);
            }
            catch (Exception ex)
            {
                ShowError("Çıkış bacası seçilemedi", ex);
            }
            finally
            {
                RestoreAfterCadInput();
            }
        }

        private void BtnBoundaries_Click(object sender, EventArgs e)
        {
            if (!EnsureDocument()) return;
            HideForCadInput();
            try
            {
                var selectionOpts = new PromptSelectionOptions
                {
                    MessageForAdding = "\nKapalı havza polylinelerini seçin: ",
                    RejectObjectsFromNonCurrentSpace = true,
                    RejectObjectsOnLockedLayers = false,
                    AllowDuplicates = false
                };
                // The DXF filter limits the pick to lightweight polylines. Closedness and area are
                // checked later, object by object.
                var filter = new SelectionFilter(new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
                });

                PromptSelectionResult selection = _document.Editor.GetSelection(selectionOpts, filter);
                if (selection.Status != PromptStatus.OK) return;

                // The previous boundary list is replaced only after the prompt succeeds, so
                // cancelling keeps the earlier selection.
                _boundaryIds.Clear();
                int rejected = 0;
                using (_document.LockDocument())
                using (Transaction tr = _document.Database.TransactionManager.StartTransaction())
                {
                    foreach (SelectedObject selected in selection.Value)
                    {
                        if (selected == null || selected.ObjectId.IsNull) continue;
                        var poly = tr.GetObject(selected.ObjectId, OpenMode.ForRead, false) as Polyline;
                        // A boundary must be closed and have at least three vertices to enclose an
                        // area.
                        if (poly == null || !poly.Closed || poly.NumberOfVertices < 3)
                        {
                            rejected++;
                            continue;
                        }
                        double area;
                        // If reading Area throws, the area counts as zero and the polyline is
                        // rejected with the other degenerate ones.
                        try { area = Math.Abs(poly.Area); } catch { area = 0.0; }
                        if (area <= 0.000001)
                        {
                            rejected++;
                            continue;
                        }
                        _boundaryIds.Add(selected.ObjectId);
                    }
                    tr.Commit();
                }

                _lblBoundaries.Text = _boundaryIds.Count + " kapalı polyline";
                // Catchments are reloaded right away only when an analysis has already chosen
                // nodes. Otherwise the next Analyze click picks up the new boundaries.
                if (_selectedNodeHandles.Count > 0)
                {
                    LoadCatchments();
                    RecalculateAreasAndRefresh();
                }
                string status = _boundaryIds.Count + " havza sınırı seçildi.";
                if (rejected > 0) status += " " + rejected + " açık/geçersiz polyline kullanılmadı.";
                SetStatus(status, rejected > 0);
            }
            catch (Exception ex)
            {
                ShowError("Havza sınırları seçilemedi", ex);
            }
            finally
            {
                RestoreAfterCadInput();
            }
        }

        private void BtnAnalyze_Click(object sender, EventArgs e)
        {
            if (!EnsureDocument()) return;
            // An outlet must be chosen before analysis, because every later step starts from
            // _outletId.
            if (_outletId.IsNull)
            {
                MessageBox.Show(this, "Önce çıkış bacasını seçin.", "Havza Analizi",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Cursor previousCursor = Cursor;
            Cursor = Cursors.WaitCursor;
            _btnAnalyze.Enabled = false;
            try
            {
                // The order matters. Each call reads the fields filled by the one before it.
                // _hasCycle is set inside RecalculateAreasAndRefresh, so the warning below
                // reflects this run.
                BuildNetwork();
                CollectUpstreamNetwork();
                LoadCatchments();
                RecalculateAreasAndRefresh();
                _btnHighlight.Enabled = _selectedNodeHandles.Count > 0;
                _btnExport.Enabled = _selectedNodeHandles.Count > 0;

                var warnings = new List<string>();
                // Edges whose direction came from endpoint order rather than from elevations are
                // counted here so the user can check them.
                int estimatedEdges = _selectedEdges.Count(edge => !edge.DirectionFromElevation);
                if (estimatedEdges > 0) warnings.Add(estimatedEdges + " memba borusunda kot okunamadığı/eşit olduğu için hat yönü kullanıldı");
                if (_skippedPipeCount > 0) warnings.Add(_skippedPipeCount + " boru çizim genelinde eksik topoloji nedeniyle atlandı");
                if (_hasCycle) warnings.Add("ağda akış döngüsü tespit edildi");
                string status = "Analiz tamamlandı.";
                if (warnings.Count > 0) status += " Uyarı: " + string.Join("; ", warnings) + ".";
                SetStatus(status, warnings.Count > 0);
            }
            catch (Exception ex)
            {
                // A failure partway through would leave the node, edge and catchment collections
                // half-built, so the results are cleared before the error is shown.
                ClearAnalysisResults(false);
                ShowError("Havza analizi tamamlanamadı", ex);
            }
            finally
            {
                _btnAnalyze.Enabled = true;
                Cursor = previousCursor;
            }
        }

        private void BuildNetwork()
        {
            // Extra areas the user typed in the grid are read before _nodes is cleared. They are
            // then given back to nodes with the same handle, so the values survive a rebuild.
            Dictionary<string, double> gridValues = ReadAdditionalAreasFromGrid();
            _nodes.Clear();
            _selectedEdges.Clear();
            _selectedNodeHandles.Clear();
            _skippedPipeCount = 0;
            _hasCycle = false;

            Database db = _document.Database;
            double elevationTolerance = (double)_numElevationTolerance.Value;
            using (_document.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                RelationalTableManager manager = RelationalTableManager.InitForCurrentDrawing(db, tr);
                if (manager == null) throw new InvalidOperationException("Altyapı ilişki tabloları açılamadı.");
                // Nodes must exist before edges are read, because ReadEdges skips any pipe whose
                // end nodes are not in _nodes.
                ReadNodes(db, tr, manager);
                Dictionary<string, string> endpointMap = ReadHatEndpointMap(tr, manager);
                ReadEdges(db, tr, manager, endpointMap, elevationTolerance);
                foreach (KeyValuePair<string, double> kvp in gridValues)
                {
                    NetworkNode node;
                    if (_nodes.TryGetValue(kvp.Key, out node))
                        node.AdditionalArea = kvp.Value;
                }
                tr.Commit();
            }

            // This check runs after the transaction closes. CollectUpstreamNetwork indexes _nodes
            // by the outlet handle without its own check, so a missing outlet must be caught here.
            string outletHandle = NormalizeHandle(_outletId.Handle.ToString());
            if (!_nodes.ContainsKey(outletHandle))
                throw new InvalidOperationException("Seçilen çıkış bacası ilişkisel tabloda bulunamadı.");
        }

        private void ReadNodes(Database db, Transaction tr, RelationalTableManager manager)
        {
            Table table = manager.GetBacalarTable(tr, OpenMode.ForRead);
            if (table == null) throw new InvalidOperationException("Bacalar tablosu bulunamadı.");

            // Row 0 is skipped as the header. Column 0 holds the block handle, and column 2, if
            // present, holds the name text. A handle that appears twice keeps its last row.
            for (int row = 1; row < table.Rows.Count; row++)
            {
                string handle = NormalizeHandle(table.Cells[row, 0].TextString);
                if (string.IsNullOrWhiteSpace(handle)) continue;
                ObjectId id = DbHandleUtils.FromHandleString(db, handle);
                if (id.IsNull) continue;
                var block = tr.GetObject(id, OpenMode.ForRead, false) as BlockReference;
                if (block == null) continue;
                string name = "";
                // The name cell holds a reference that ReadMText resolves. If it is empty or
                // unresolved, the name falls back to one built from the handle.
                if (table.Columns.Count > 2) name = ReadMText(db, tr, table.Cells[row, 2].TextString);
                if (string.IsNullOrWhiteSpace(name)) name = "Baca " + handle;
                _nodes[handle] = new NetworkNode
                {
                    Handle = handle,
                    Id = id,
                    Name = name,
                    Position = new Point2d(block.Position.X, block.Position.Y)
                };
            }
        }

        /// <summary>
        /// Builds a lookup from a pipe handle and endpoint number to a node handle, using column 1
        /// of the lines table. That cell is a ';'-separated list of 'node|number' pairs.
        /// </summary>
        private static Dictionary<string, string> ReadHatEndpointMap(Transaction tr, RelationalTableManager manager)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Table table = manager.GetHatlarTable(tr, OpenMode.ForRead);
            if (table == null) return map;

            for (int row = 1; row < table.Rows.Count; row++)
            {
                string pipeHandle = NormalizeHandle(table.Cells[row, 0].TextString);
                string endpointData = table.Cells[row, 1].TextString ?? "";
                if (string.IsNullOrWhiteSpace(pipeHandle) || string.IsNullOrWhiteSpace(endpointData)) continue;
                // For example, "1A|0;2B|1" maps endpoint 0 to node 1A and endpoint 1 to node 2B.
                // With the number missing or not numeric, the pair's position in the list (0, 1,
                // and so on) is used instead.
                string[] parts = endpointData.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    string[] endpoint = parts[i].Split('|');
                    int endpointNumber;
                    if (endpoint.Length < 2 || !int.TryParse(endpoint[1], out endpointNumber)) endpointNumber = i;
                    string nodeHandle = NormalizeHandle(endpoint[0]);
                    if (string.IsNullOrWhiteSpace(nodeHandle)) continue;
                    // A repeated key overwrites the earlier entry, so the last pair for an
                    // endpoint wins.
                    map[CreateEndpointKey(pipeHandle, endpointNumber)] = nodeHandle;
                }
            }
            return map;
        }

        /// <summary>
        /// Each pipe row becomes one directed edge. Column 2 gives a line handle and two endpoint
        /// numbers, and these are resolved to node handles through endpointMap. Column 1 supplies
        /// the two elevations at indices 0 and 1 and the length at index 3.
        /// </summary>
        private void ReadEdges(Database db, Transaction tr, RelationalTableManager manager,
            Dictionary<string, string> endpointMap, double elevationTolerance)
        {
            Table table = manager.GetBorularTable(tr, OpenMode.ForRead);
            if (table == null) throw new InvalidOperationException("Borular tablosu bulunamadı.");

            for (int row = 1; row < table.Rows.Count; row++)
            {
                string pipeHandle = NormalizeHandle(table.Cells[row, 0].TextString);
                string[] data1 = SplitData(table.Cells[row, 1].TextString);
                string[] data2 = table.Columns.Count > 2 ? SplitData(table.Cells[row, 2].TextString) : new string[0];
                int endpoint1, endpoint2;
                // Rows with no handle, fewer than three column-2 fields or non-numeric endpoint
                // numbers are counted as skipped rather than failing the whole analysis.
                if (string.IsNullOrWhiteSpace(pipeHandle) || data2.Length < 3 ||
                    !int.TryParse(data2[1], out endpoint1) || !int.TryParse(data2[2], out endpoint2))
                {
                    _skippedPipeCount++;
                    continue;
                }

                string handle1 = NormalizeHandle(data2[0]);
                string fromHandle, toHandle;
                // Both endpoints are looked up under the line handle from column 2, not under the
                // pipe's own handle. Each must resolve to a node that was read.
                if (!endpointMap.TryGetValue(CreateEndpointKey(handle1, endpoint1), out fromHandle) ||
                    !endpointMap.TryGetValue(CreateEndpointKey(handle1, endpoint2), out toHandle) ||
                    !_nodes.ContainsKey(fromHandle) || !_nodes.ContainsKey(toHandle))
                {
                    _skippedPipeCount++;
                    continue;
                }

                double elevation1 = 0.0, elevation2 = 0.0;
                bool hasElevation1 = data1.Length >= 1 && TryReadMTextNumber(db, tr, data1[0], out elevation1);
                bool hasElevation2 = data1.Length >= 2 && TryReadMTextNumber(db, tr, data1[1], out elevation2);
                // The default direction runs from endpoint 1 to endpoint 2. Elevations decide the
                // direction only when both parse and differ by more than the tolerance. For
                // example, with 101.8 and 102.3 and a tolerance of 0.01, the second end is higher,
                // so the ends are swapped and flow runs from endpoint 2.
                bool byElevation = hasElevation1 && hasElevation2 &&
                    Math.Abs(elevation1 - elevation2) > elevationTolerance;
                if (byElevation && elevation2 > elevation1)
                {
                    string tempHandle = fromHandle;
                    fromHandle = toHandle;
                    toHandle = tempHandle;
                }

                double length = 0.0;
                double parsedLength;
                // A stored length is used as its absolute value. If it is missing, zero or
                // unreadable, the straight plan distance between the two manhole positions is used
                // instead.
                if (data1.Length >= 4 && TryReadMTextNumber(db, tr, data1[3], out parsedLength))
                {
                    length = Math.Abs(parsedLength);
                }
                if (length <= 0.0)
                {
                    Point2d a = _nodes[fromHandle].Position;
                    Point2d b = _nodes[toHandle].Position;
                    length = a.GetDistanceTo(b);
                }

                // The pipe ObjectId is stored as resolved and may be null if the handle is
                // unknown. The edge is still added to the graph.
                ObjectId pipeId = DbHandleUtils.FromHandleString(db, pipeHandle);
                var edge = new NetworkEdge
                {
                    PipeHandle = pipeHandle,
                    PipeId = pipeId,
                    FromHandle = fromHandle,
                    ToHandle = toHandle,
                    Length2D = length,
                    DirectionFromElevation = byElevation
                };
                _nodes[fromHandle].Outgoing.Add(edge);
                _nodes[toHandle].Incoming.Add(edge);
            }
        }

        /// <summary>
        /// Walks upstream breadth-first from the outlet, following each node's Incoming edges to
        /// their source nodes. The outlet is added to the selection before the loop, so it is
        /// always part of the result.
        /// </summary>
        private void CollectUpstreamNetwork()
        {
            string outletHandle = NormalizeHandle(_outletId.Handle.ToString());
            var visitedPipes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var queue = new Queue<string>();
            queue.Enqueue(outletHandle);
            _selectedNodeHandles.Add(outletHandle);

            while (queue.Count > 0)
            {
                string current = queue.Dequeue();
                NetworkNode currentNode = _nodes[current];
                foreach (NetworkEdge edge in currentNode.Incoming)
                {
                    // Edges are recorded once per pipe handle. A node is queued only the first
                    // time it is added to the selection, so a flow cycle cannot make the walk loop
                    // forever.
                    if (visitedPipes.Add(edge.PipeHandle)) _selectedEdges.Add(edge);
                    if (_selectedNodeHandles.Add(edge.FromHandle)) queue.Enqueue(edge.FromHandle);
                }
            }
        }

        private void LoadCatchments()
        {
            _catchments.Clear();
            // With no boundaries or no analysed nodes, the catchment grid is still refreshed so
            // that it shows an empty list.
            if (_boundaryIds.Count == 0 || _selectedNodeHandles.Count == 0)
            {
                RefreshCatchmentGrid();
                return;
            }

            Database db = _document.Database;
            using (_document.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                int index = 1;
                foreach (ObjectId boundaryId in _boundaryIds)
                {
                    var poly = tr.GetObject(boundaryId, OpenMode.ForRead, false) as Polyline;
                    if (poly == null || !poly.Closed || poly.NumberOfVertices < 3) continue;
                    GridHydrologyBasin topographicBasin;
                    // A boundary that matches a topographic transfer basin takes that basin's
                    // LocalArea and id. Other boundaries use the polyline's own area.
                    _topoTransferBasins.TryGetValue(boundaryId, out topographicBasin);
                    double area;
                    if (topographicBasin != null)
                    {
                        area = topographicBasin.LocalArea;
                    }
                    else
                    {
                        try { area = Math.Abs(poly.Area); }
                        catch { continue; }
                    }
                    if (area <= 0.000001) continue;
                    // The curve is flattened to a point list, which is used for the containment
                    // test and the centroid.
                    List<Point2d> vertices = TessellatePolyline(poly);
                    if (vertices.Count < 3) continue;
                    // index counts only the boundaries that are kept, so the plain names run
                    // HVZ-1, HVZ-2 and so on with no gaps.
                    Point2d centroid = CalculateCentroid(vertices);
                    var catchment = new CatchmentInfo
                    {
                        BoundaryId = boundaryId,
                        Handle = NormalizeHandle(boundaryId.Handle.ToString()),
                        Name = topographicBasin == null ? "HVZ-" + index : "HVZ-" + topographicBasin.Id,
                        Area = area,
                        Vertices = vertices,
                        Centroid = centroid
                    };
                    if (topographicBasin == null) AutoAssignCatchment(catchment);
                    else AutoAssignTopographicCatchment(catchment, topographicBasin);
                    _catchments.Add(catchment);
                    index++;
                }
                tr.Commit();
            }
            RefreshCatchmentGrid();
        }

        /// <summary>
        /// A manhole inside the polygon is preferred. With several inside, the one nearest the
        /// centroid wins. With none inside, the nearest analysed manhole is used and the note asks
        /// for a check. The caller's guard ensures that candidates is never empty.
        /// </summary>
        private void AutoAssignCatchment(CatchmentInfo catchment)
        {
            List<NetworkNode> candidates = _selectedNodeHandles.Select(h => _nodes[h]).ToList();
            List<NetworkNode> inside = candidates.Where(n => IsPointInsidePolygon(n.Position, catchment.Vertices)).ToList();
            NetworkNode assigned;
            if (inside.Count == 1)
            {
                assigned = inside[0];
                catchment.Note = "Polygon içindeki baca";
            }
            else if (inside.Count > 1)
            {
                assigned = inside.OrderBy(n => n.Position.GetDistanceTo(catchment.Centroid)).First();
                catchment.Note = inside.Count + " baca içeriyor; merkeze en yakın baca atandı";
            }
            else
            {
                assigned = candidates.OrderBy(n => n.Position.GetDistanceTo(catchment.Centroid)).First();
                catchment.Note = "İçinde baca yok; merkeze en yakın baca atandı (kontrol edin)";
            }
            catchment.AssignedNodeHandle = assigned.Handle;
        }

        /// <summary>
        /// Works like AutoAssignCatchment, but containment comes from the topographic grid's basin
        /// id, and distances are measured to the basin's outlet cell rather than to the centroid.
        /// </summary>
        private void AutoAssignTopographicCatchment(CatchmentInfo catchment, GridHydrologyBasin basin)
        {
            List<NetworkNode> candidates = _selectedNodeHandles.Select(handle => _nodes[handle]).ToList();
            // If there are no candidates, the method returns and AssignedNodeHandle is left unset.
            // RecalculateAreasAndRefresh then ignores this catchment.
            if (candidates.Count == 0) return;

            List<NetworkNode> inside = candidates
                .Where(node => TopographicBasinAt(node.Position) == basin.Id)
                .ToList();
            var outlet = new Point2d(basin.Outlet.X, basin.Outlet.Y);
            NetworkNode assigned;
            if (inside.Count == 1)
            {
                assigned = inside[0];
                catchment.Note = "Topoğrafik alt havza içindeki baca";
            }
            else if (inside.Count > 1)
            {
                assigned = inside.OrderBy(node =>
                    node.Position.GetDistanceTo(outlet)).First();
                catchment.Note = inside.Count +
                    " baca içeriyor; çıkış hücresine en yakın baca atandı";
            }
            else
            {
                assigned = candidates.OrderBy(node =>
                    node.Position.GetDistanceTo(outlet)).First();
                catchment.Note = "Alt havzada baca yok; çıkış hücresine en yakın baca atandı (kontrol edin)";
            }
            catchment.AssignedNodeHandle = assigned.Handle;
        }

        /// <summary>
        /// Maps a point to the grid's row-major cell and returns that cell's basin id. For example,
        /// with MinX 100, CellSize 5 and X 112, the column is floor(12/5) = 2. The method returns 0
        /// when there is no model, the cell size is not positive, the point lies off the grid or
        /// the cell is invalid.
        /// </summary>
        private int TopographicBasinAt(Point2d point)
        {
            GridHydrologyModel model = _topographicGridResult;
            if (model == null || model.CellSize <= 0.0) return 0;
            int col = (int)Math.Floor((point.X - model.MinX) / model.CellSize);
            int row = (int)Math.Floor((point.Y - model.MinY) / model.CellSize);
            if (row < 0 || col < 0 || row >= model.Rows || col >= model.Columns) return 0;
            int index = row * model.Columns + col;
            return model.Valid[index] ? model.BasinByCell[index] : 0;
        }

        private void RecalculateAreasAndRefresh()
        {
            // Only the analysed nodes are reset. Their per-run values must start at zero before
            // the catchment areas are added back.
            foreach (string handle in _selectedNodeHandles)
            {
                NetworkNode node = _nodes[handle];
                node.PolygonArea = 0.0;
                node.CumulativeArea = 0.0;
                node.CumulativePipeLength = 0.0;
                node.InCycle = false;
            }

            // More than one catchment can add to the same node. A catchment counts only if its
            // assigned node is in the current upstream selection.
            foreach (CatchmentInfo catchment in _catchments)
            {
                NetworkNode node;
                if (!string.IsNullOrWhiteSpace(catchment.AssignedNodeHandle) &&
                    _nodes.TryGetValue(catchment.AssignedNodeHandle, out node) &&
                    _selectedNodeHandles.Contains(node.Handle))
                {
                    node.PolygonArea += catchment.Area;
                }
            }

            CalculateCumulativeValues();
            RefreshNodeGrid();
            RefreshSummary();
        }

        /// <summary>
        /// Accumulates totals downstream in topological order using indegree counting. Each node
        /// starts with its LocalArea. A node is queued only after all its selected incoming edges
        /// have been applied, so its totals are complete before they are passed on.
        /// </summary>
        private void CalculateCumulativeValues()
        {
            var indegree = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var outgoing = new Dictionary<string, List<NetworkEdge>>(StringComparer.OrdinalIgnoreCase);
            foreach (string handle in _selectedNodeHandles)
            {
                indegree[handle] = 0;
                outgoing[handle] = new List<NetworkEdge>();
                _nodes[handle].CumulativeArea = _nodes[handle].LocalArea;
            }

            // An edge counts only when both ends are selected, so that indegree matches the edges
            // actually processed.
            foreach (NetworkEdge edge in _selectedEdges)
            {
                if (!_selectedNodeHandles.Contains(edge.FromHandle) ||
                    !_selectedNodeHandles.Contains(edge.ToHandle))
                    continue;
                indegree[edge.ToHandle]++;
                outgoing[edge.FromHandle].Add(edge);
            }

            // Nodes with no selected incoming edges are the upstream ends where propagation
            // begins.
            var queue = new Queue<string>(indegree.Where(pair => pair.Value == 0).Select(pair => pair.Key));
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (queue.Count > 0)
            {
                string current = queue.Dequeue();
                visited.Add(current);
                NetworkNode currentNode = _nodes[current];
                foreach (NetworkEdge edge in outgoing[current])
                {
                    NetworkNode downstream = _nodes[edge.ToHandle];
                    // For example, take A with area 2 and B with area 3, both feeding C with area
                    // 1 through pipes of 40 and 30. C ends with an area of 6 and a pipe length of
                    // 70, because the length sums every upstream branch.
                    downstream.CumulativeArea += currentNode.CumulativeArea;
                    downstream.CumulativePipeLength += currentNode.CumulativePipeLength + edge.Length2D;
                    indegree[edge.ToHandle]--;
                    if (indegree[edge.ToHandle] == 0) queue.Enqueue(edge.ToHandle);
                }
            }

            // Nodes that were never dequeued are those on a cycle or fed through one, because
            // their indegree never reaches zero.
            _hasCycle = visited.Count != _selectedNodeHandles.Count;
            if (!_hasCycle) return;

            // Pipe lengths are looked up by handle, taking the first edge for each handle.
            Dictionary<string, NetworkEdge> edgeByHandle = _selectedEdges
                .GroupBy(e => e.PipeHandle, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            foreach (string handle in _selectedNodeHandles)
            {
                if (visited.Contains(handle)) continue;
                _nodes[handle].InCycle = true;
                HashSet<string> uniqueNodes, uniquePipes;
                // For nodes the sort never reached, the partial totals are discarded. They are
                // replaced by sums over the unique upstream node and pipe handles returned by
                // CollectUniqueUpstream, so nothing on the cycle is counted twice.
                CollectUniqueUpstream(handle, out uniqueNodes, out uniquePipes);
                _nodes[handle].CumulativeArea = uniqueNodes.Sum(h => _nodes[h].LocalArea);
                _nodes[handle].CumulativePipeLength = uniquePipes.Sum(h =>
                {
                    NetworkEdge edge;
                    edgeByHandle.TryGetValue(h, out edge);
                    return edge == null ? 0.0 : edge.Length2D;
                });
            }
        }
    }
}
