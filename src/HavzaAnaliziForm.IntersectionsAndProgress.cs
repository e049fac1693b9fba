/*
 * Shows waterway intersection results in a grid, zooms to their markers and exports them to CSV,
 * and clears them again together with their drawn markers. It also drives the full topographic
 * analysis: progress reporting with cancellation, button states, the basin and ponding grids with
 * a summary line, and drawing a GridHydrologyModel into model space. Drawing runs in one locked
 * document transaction and records every created object id in shared collections
 * (_topoBasinBoundaryIds, _topoStreamObjectIds, _topoDecorationObjectIds, _topoReachesByObject,
 * _topoTransferBasins), which later clearing, transfer and selection steps read. Basin fill
 * hatches are built from invisible closed boundary polylines grouped into outer loops with their
 * holes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ApplicationServices = Autodesk.AutoCAD.ApplicationServices;

namespace _valmeTia
{
    internal sealed partial class HavzaAnaliziForm : Form
    {
        /// <summary>
        /// Rebuilds the intersection grid from _intersectionResults, one row per result, and is the
        /// only place here that enables the export button from the result count.
        /// </summary>
        private void RefreshIntersectionGrid()
        {
            // Rows are cleared first so repeated calls never duplicate entries.
            _gridIntersections.Rows.Clear();
            // Sorts by the handle as text, not by number, so handle "1A" comes before "9"; rows
            // from the same source object are then ordered by distance along it.
            List<HydrologyIntersectionResult> ordered = _intersectionResults
                .OrderBy(item => item.SourceId.Handle.ToString())
                .ThenBy(item => item.SourceDistance)
                .ToList();
            foreach (HydrologyIntersectionResult result in ordered)
            {
                // Column order here must match the grid's column definitions. Every numeric value
                // goes through FormatNumber except the hectare column, which is area divided by
                // SquareMetresPerHectare, printed with up to four decimals in the current culture.
                int rowIndex = _gridIntersections.Rows.Add(
                    result.SourceId.Handle.ToString(),
                    FormatNumber(result.SourceDistance),
                    HydrologyHierarchyText(result.Level, true),
                    result.ReachId,
                    result.BasinId,
                    FormatNumber(result.Point.X),
                    FormatNumber(result.Point.Y),
                    FormatNumber(result.Point.Z),
                    FormatNumber(result.DrainageArea),
                    (result.DrainageArea / SquareMetresPerHectare).ToString(
                        "0.####", CultureInfo.CurrentCulture),
                    result.StrahlerOrder);
                // The row keeps its result object so the double-click handler can find the marker
                // without parsing cell text.
                _gridIntersections.Rows[rowIndex].Tag = result;
            }

            _btnExportIntersections.Enabled = _intersectionResults.Count > 0;
        }

        /// <summary>
        /// Zooms the drawing to the marker of the double-clicked intersection row.
        /// </summary>
        private void GridIntersections_CellDoubleClick(
            object sender,
            DataGridViewCellEventArgs e)
        {
            // Header clicks arrive with RowIndex -1, and this guard also rejects indexes past the
            // last row.
            if (e.RowIndex < 0 || e.RowIndex >= _gridIntersections.Rows.Count)
            {
                return;
            }

            // Does nothing when the tag is missing or the marker object is no longer live in the
            // database, for example after it was erased.
            if (_gridIntersections.Rows[e.RowIndex].Tag as HydrologyIntersectionResult
                is HydrologyIntersectionResult result
                && DbHandleUtils.IsLiveObjectId(result.MarkerId))
            {
                // Builds a throwaway HydrologyDrawingItem so the shared ZoomToHydrologyItems
                // routine can be reused for a single marker.
                ZoomToHydrologyItems(new[]
                {
                    new HydrologyDrawingItem
                    {
                        ObjectId = result.MarkerId,
                        Type = "INTERSECTION",
                        Level = result.Level,
                        ReachId = result.ReachId
                    }
                });
            }
        }

        /// <summary>
        /// Writes the intersection grid, as currently displayed and culture-formatted, to a
        /// user-chosen CSV file.
        /// </summary>
        private void BtnExportIntersections_Click(object sender, EventArgs e)
        {
            if (_intersectionResults.Count == 0)
            {
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Su yolu kesişimlerini kaydet";
                dialog.Filter = "CSV dosyası (*.csv)|*.csv";
                dialog.DefaultExt = "csv";
                dialog.AddExtension = true;
                // The default file name carries the current local time to the minute, so exports
                // made in different minutes do not collide.
                dialog.FileName = "Su_Yolu_Kesisimleri_"
                    + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Opened with append set to false, so an existing file is overwritten. The UTF-8
                // encoding emits a byte-order mark, which lets readers detect the encoding of the
                // non-ASCII text.
                using (StreamWriter writer = new StreamWriter(
                    dialog.FileName, false, new UTF8Encoding(true)))
                {
                    WriteGridAsCsv(writer, _gridIntersections);
                }
            }

            // The status message is only reached after the writer has closed; a cancelled dialog
            // returns earlier without a message.
            SetTopographicStatus("Su yolu kesişimleri CSV dosyasına kaydedildi.", false);
        }

        /// <summary>
        /// Clears both the results and the selected source objects, so the analyze button ends up
        /// disabled until new sources are picked.
        /// </summary>
        private void BtnClearIntersections_Click(object sender, EventArgs e)
        {
            ClearIntersectionResults(true);
            SetTopographicStatus("Kesişim seçimleri ve sonuçları temizlendi.", false);
        }

        /// <summary>
        /// Erases the intersection markers and forgets the results. When clearSources is false, the
        /// selected source objects stay so the analysis can be rerun on them.
        /// </summary>
        private void ClearIntersectionResults(bool clearSources)
        {
            // Copied to an array before erasing, because the id list is cleared further down and
            // the same ids are still needed to prune the analysis items.
            ObjectId[] markers = _intersectionMarkerIds.ToArray();
            EraseHydrologyObjects(markers);
            if (_activeHydrologyAnalysis != null)
            {
                // A hash set keeps RemoveAll at one lookup per item instead of one scan of the
                // marker list per item.
                HashSet<ObjectId> markerSet = new HashSet<ObjectId>(markers);
                _activeHydrologyAnalysis.Items.RemoveAll(
                    item => markerSet.Contains(item.ObjectId));
            }

            _intersectionMarkerIds.Clear();
            _intersectionResults.Clear();
            // Each control is null-checked, so this method tolerates being called when those
            // controls do not exist.
            if (_gridIntersections != null)
            {
                _gridIntersections.Rows.Clear();
            }

            if (_btnExportIntersections != null)
            {
                _btnExportIntersections.Enabled = false;
            }

            if (clearSources)
            {
                _intersectionSourceIds.Clear();
                if (_lblIntersectionObjects != null)
                {
                    _lblIntersectionObjects.Text = "Seçilmedi";
                }

                if (_btnAnalyzeIntersections != null)
                {
                    _btnAnalyzeIntersections.Enabled = false;
                }
            }

            // Runs last so the hydrology manager tree reflects the pruned analysis items.
            RefreshHydrologyManagerTree();
        }

        /// <summary>
        /// Reports progress of the full topographic analysis and tells the caller whether to go on:
        /// it returns false once cancellation has been requested.
        /// </summary>
        private bool UpdateTopographicFullProgress(int percent, string stage)
        {
            if (_topoFullProgress != null)
            {
                // Clamps to the progress bar range, so 130 shows as 100 and -5 as 0.
                _topoFullProgress.Value = Math.Max(0, Math.Min(100, percent));
            }

            if (_lblTopoFullProgress != null)
            {
                _lblTopoFullProgress.Text = stage ?? "";
            }

            // Pumps pending window messages so the form repaints and a click on the cancel button
            // can set _cancelTopographicFullAnalysis before the flag is read below.
            Application.DoEvents();
            return !_cancelTopographicFullAnalysis;
        }

        /// <summary>
        /// Sets button states for the busy and idle phases. Cancel is enabled only while busy, and
        /// every other action is disabled while busy.
        /// </summary>
        private void SetTopographicFullBusy(bool busy)
        {
            if (_btnTopoFullAnalyze != null) _btnTopoFullAnalyze.Enabled = !busy;
            if (_btnTopoFullCancel != null) _btnTopoFullCancel.Enabled = busy;
            // Export needs a finished grid result, and transfer needs at least one basin
            // registered by DrawTopographicFullResult.
            if (_btnTopoFullExport != null) _btnTopoFullExport.Enabled = !busy && _topographicGridResult != null;
            if (_btnTopoTransferToNetwork != null) _btnTopoTransferToNetwork.Enabled = !busy && _topoTransferBasins.Count > 0;
            // Infrastructure suggestions need a result that has at least one visible reach or one
            // depression.
            if (_btnTopoSuggestInfrastructure != null)
                _btnTopoSuggestInfrastructure.Enabled = !busy && _topographicGridResult != null && (_topographicGridResult.VisibleReaches.Count > 0 || _topographicGridResult.Depressions.Count > 0);
            // Clear is offered when there is a result or basin boundary objects are still in the
            // drawing.
            if (_btnTopoFullClear != null)
                _btnTopoFullClear.Enabled = !busy && (_topographicGridResult != null || _topoBasinBoundaryIds.Count > 0);
        }

        /// <summary>
        /// Fills the basin and ponding grids and the summary label from _topographicGridResult.
        /// </summary>
        private void RefreshTopographicBasinGrid()
        {
            // All three grids are cleared before the null check, so a missing result leaves them
            // empty. The infrastructure grid is only emptied here, not refilled.
            _gridTopoBasins.Rows.Clear();
            if (_gridTopoPonding != null) _gridTopoPonding.Rows.Clear();
            if (_gridTopoInfrastructure != null) _gridTopoInfrastructure.Rows.Clear();
            if (_topographicGridResult == null)
            {
                // This early return skips the SetTopographicFullBusy call at the end, so button
                // states are left as they were.
                return;
            }

            foreach (GridHydrologyBasin basin in _topographicGridResult.Basins
                .OrderBy(b => b.Id))
            {
                // Basins are listed by Id with an "HVZ-" prefix. A NextReachId of zero or less is
                // shown as "-", and the hectare column uses the same division as the intersection
                // grid.
                _gridTopoBasins.Rows.Add(
                    "HVZ-" + basin.Id.ToString(),
                    HydrologyHierarchyText(basin.Level, false),
                    basin.ReachId,
                    basin.NextReachId <= 0 ? "-"
                        : basin.NextReachId.ToString(CultureInfo.CurrentCulture),
                    FormatNumber(basin.LocalArea),
                    FormatNumber(basin.DrainageArea),
                    (basin.DrainageArea / SquareMetresPerHectare).ToString(
                        "0.####", CultureInfo.CurrentCulture),
                    FormatNumber(basin.Perimeter),
                    basin.StrahlerOrder,
                    FormatNumber(basin.StreamLength),
                    FormatNumber(basin.Outlet.X),
                    FormatNumber(basin.Outlet.Y),
                    FormatNumber(basin.Outlet.Z),
                    FormatNumber(basin.MinimumElevation),
                    FormatNumber(basin.MaximumElevation));
            }

            if (_gridTopoPonding != null)
            {
                foreach (GridHydrologyDepression depression in _topographicGridResult
                    .Depressions.OrderBy(item => item.Id))
                {
                    // Depressions get a "GOL-" prefix and point to their basin in the same "HVZ-"
                    // form, or "-" when BasinId is zero or less.
                    _gridTopoPonding.Rows.Add(
                        "GOL-" + depression.Id.ToString(),
                        depression.BasinId <= 0 ? "-" : "HVZ-" + depression.BasinId.ToString(),
                        FormatNumber(depression.Area),
                        FormatNumber(depression.Volume),
                        FormatNumber(depression.DisplayArea),
                        FormatNumber(depression.DisplayVolume),
                        FormatNumber(depression.DisplayWaterElevation),
                        FormatNumber(depression.MaximumDepth),
                        FormatNumber(depression.AverageDepth),
                        FormatNumber(depression.MinimumElevation),
                        FormatNumber(depression.SpillElevation),
                        FormatNumber(depression.LowPoint.X),
                        FormatNumber(depression.LowPoint.Y),
                        FormatNumber(depression.SpillPoint.X),
                        FormatNumber(depression.SpillPoint.Y));
                }
            }

            // The area total sums LocalArea rather than DrainageArea. Display area and volume are
            // reported separately from the potential volume, which sums the raw Volume values.
            double totalArea = _topographicGridResult.Basins.Sum(basin => basin.LocalArea);
            double totalVolume = _topographicGridResult.Depressions.Sum(
                depression => depression.Volume);
            double totalDisplayArea = _topographicGridResult.Depressions.Sum(
                depression => depression.DisplayArea);
            double totalDisplayVolume = _topographicGridResult.Depressions.Sum(
                depression => depression.DisplayVolume);
            // Summary fields are basin count, visible reach count, depression count, displayed
            // area and volume, potential volume, total area in hectares, and valid cell count.
            _lblTopoFullSummary.Text = string.Format(
                CultureInfo.CurrentCulture,
                "{0} havza | {1} kol | {2} göllenme | Gösterilen: {3:0.###} m²"
                + " / {4:0.###} m³ | Potansiyel: {5:0.###} m³ | Alan: {6:0.###} ha"
                + " | Hücre: {7:N0}",
                _topographicGridResult.Basins.Count,
                _topographicGridResult.VisibleReaches.Count,
                _topographicGridResult.Depressions.Count,
                totalDisplayArea,
                totalDisplayVolume,
                totalVolume,
                totalArea / SquareMetresPerHectare,
                _topographicGridResult.ValidCellCount);
            // Runs after a successful refresh and re-enables buttons according to the new result.
            SetTopographicFullBusy(false);
        }

        /// <summary>
        /// Draws the model into model space according to the drawing checkboxes, tags each entity
        /// with XData for analysisKey and analysisName, and records the created ids in the form's
        /// collections.
        /// </summary>
        private void DrawTopographicFullResult(
            GridHydrologyModel model,
            string analysisKey,
            string analysisName)
        {
            // The document lock is needed to change the database from a form, and all entities are
            // created in one transaction that is committed at the end.
            using (_document.LockDocument())
            using (Transaction transaction = _document.Database
                .TransactionManager.StartTransaction())
            {
                Database db = _document.Database;
                // Every layer used below is created up front, so layer assignments cannot refer to
                // a missing layer.
                EnsureDrawingLayer(transaction, db, "1E1_ANA_HAVZA");
                EnsureDrawingLayer(transaction, db, "1E1_HAVZA");
                EnsureDrawingLayer(transaction, db, "1E1_ALT_HAVZA");
                EnsureDrawingLayer(transaction, db, "1E1_ANA_SUYOLU");
                EnsureDrawingLayer(transaction, db, "1E1_SUYOLU");
                EnsureDrawingLayer(transaction, db, "1E1_ALT_SUYOLU");
                EnsureDrawingLayer(transaction, db, "1E1_AKIS_YON_OKU");
                EnsureDrawingLayer(transaction, db, "1E1_SUYOLU_KESISIM");
                EnsureDrawingLayer(transaction, db, "1E1_GOLLENME");
                EnsureDrawingLayer(transaction, db, "1E1_GOLLENME_DOLGU");
                EnsureDrawingLayer(transaction, db, "1E1_GOLLENME_DUSUK_NOKTA");
                EnsureDrawingLayer(transaction, db, "1E1_GOLLENME_TASMA");
                EnsureDrawingLayer(transaction, db, "1E1_GOLLENME_TASMA_YOLU");
                // The application name must be registered in the database before XData using it is
                // assigned to any entity.
                EnsureRegisteredApplication(transaction, db, "1E1_HYDROLOGY");
                // The arrow block definition is created only when both streams and arrows will be
                // drawn; otherwise the id stays Null and is never used.
                ObjectId arrowBlockId = ObjectId.Null;
                if (_chkTopoDrawStreams.Checked && _chkTopoDrawFlowArrows != null
                    && _chkTopoDrawFlowArrows.Checked)
                {
                    arrowBlockId = EnsureFlowDirectionArrowBlock(transaction, db);
                }

                BlockTable blockTable = (BlockTable)transaction.GetObject(
                    db.BlockTableId, OpenMode.ForRead);
                // Model space is opened for write because every entity below is appended to it.
                BlockTableRecord modelSpace = (BlockTableRecord)transaction.GetObject(
                    blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                if (_chkTopoDrawBasins.Checked)
                {
                    foreach (GridHydrologyBasin basin in model.Basins)
                    {
                        // One colour per basin, derived from its id and level, is shared by its
                        // hatch boundaries, visible outline and fill.
                        short colorIndex = TopographicColorIndex(basin.Id, basin.Level);
                        string basinLayer = HydrologyBasinLayer(basin.Level);
                        List<ObjectId> boundaryForHatch = new List<ObjectId>();

                        // When colouring is on, each raw boundary loop first gets an invisible
                        // zero-width closed polyline, used only as an associative boundary for the
                        // fill hatch.
                        if (_chkTopoColorBasins.Checked)
                        {
                            foreach (List<Point2d> loop in basin.BoundaryLoops)
                            {
                                // Fewer than three points cannot form a closed area, so such loops
                                // are skipped. The boundary id list then holds only the loops that
                                // were drawn.
                                if (loop == null || loop.Count < 3)
                                {
                                    continue;
                                }

                                Polyline hatch = new Polyline(loop.Count);
                                hatch.SetDatabaseDefaults();
                                hatch.Layer = basinLayer;
                                hatch.ColorIndex = colorIndex;
                                hatch.ConstantWidth = 0;
                                // Kept invisible so it does not double-draw over the visible
                                // outline created below.
                                hatch.Visible = false;
                                for (int index = 0; index < loop.Count; index++)
                                {
                                    hatch.AddVertexAt(index, loop[index], 0, 0, 0);
                                }

                                hatch.Closed = true;
                                modelSpace.AppendEntity(hatch);
                                transaction.AddNewlyCreatedDBObject(hatch, true);
                                using (ResultBuffer xdata = CreateHatchBoundaryXData(
                                    basin, analysisKey, analysisName))
                                {
                                    // Hatch boundaries get their own XData form, distinct from the
                                    // visible basin outline's XData.
                                    hatch.XData = xdata;
                                }

                                boundaryForHatch.Add(hatch.ObjectId);
                                // Recorded in _topoBasinBoundaryIds so clearing erases them too.
                                // They are not added to basin.BoundaryObjectIds, so they are never
                                // used as transfer keys.
                                _topoBasinBoundaryIds.Add(hatch.ObjectId);
                            }
                        }

                        // Display loops are used only when they pair one to one with the raw
                        // loops; with a null list or a different count the raw loops are drawn.
                        // For example, 3 raw loops and 2 display loops means the raw loops are
                        // drawn.
                        IList<List<Point2d>> basinCloneLoops =
                            basin.DisplayBoundaryLoops == null
                            || basin.DisplayBoundaryLoops.Count
                                != basin.BoundaryLoops.Count
                                ? basin.BoundaryLoops
                                : basin.DisplayBoundaryLoops;
                        foreach (List<Point2d> loop in basinCloneLoops)
                        {
                            if (loop == null || loop.Count < 3)
                            {
                                continue;
                            }

                            Polyline boundary = new Polyline(loop.Count);
                            boundary.SetDatabaseDefaults();
                            boundary.Layer = basinLayer;
                            boundary.ColorIndex = colorIndex;
                            // Outline width depends on the model and the basin's hierarchy level.
                            boundary.ConstantWidth = BasinBoundaryWidth(
                                model, basin.Level);
                            for (int index = 0; index < loop.Count; index++)
                            {
                                boundary.AddVertexAt(index, loop[index], 0, 0, 0);
                            }

                            boundary.Closed = true;
                            modelSpace.AppendEntity(boundary);
                            transaction.AddNewlyCreatedDBObject(boundary, true);
                            using (ResultBuffer xdata = CreateBasinXData(
                                basin, analysisKey, analysisName))
                            {
                                boundary.XData = xdata;
                            }

                            _topoBasinBoundaryIds.Add(boundary.ObjectId);
                            // basin.BoundaryObjectIds collects the visible outlines; the first one
                            // becomes the basin's key in _topoTransferBasins after commit.
                            basin.BoundaryObjectIds.Add(boundary.ObjectId);
                        }

                        // The fill is built from the raw loops paired by index with the invisible
                        // boundaries, so it follows the same geometry as those boundaries.
                        if (_chkTopoColorBasins.Checked && boundaryForHatch.Count > 0)
                        {
                            TryCreateTopographicHatch(
                                modelSpace,
                                transaction,
                                boundaryForHatch,
                                basin.BoundaryLoops,
                                basin,
                                analysisKey,
                                analysisName,
                                basinLayer,
                                colorIndex);
                        }
                    }
                }

                if (_chkTopoDrawStreams.Checked)
                {
                    foreach (GridHydrologyReach reach in model.VisibleReaches)
                    {
                        // Uses DisplayPath when it has at least two points; otherwise falls back
                        // to the centre of each path cell.
                        IList<Point2d> drawingPath = reach.DisplayPath != null
                            && reach.DisplayPath.Count >= 2
                            ? reach.DisplayPath
                            : reach.PathCells.Select(cell => model.CellCenter(cell)).ToList();
                        // A polyline needs two vertices, so a reach with a single cell is not
                        // drawn.
                        if (drawingPath.Count < 2)
                        {
                            continue;
                        }

                        Polyline polyline = new Polyline(drawingPath.Count);
                        polyline.SetDatabaseDefaults();
                        polyline.Layer = HydrologyStreamLayer(reach.Level);
                        polyline.ColorIndex = HydrologyStreamColor(reach.Level);
                        polyline.ConstantWidth = StreamDisplayWidth(model, reach);
                        for (int index = 0; index < drawingPath.Count; index++)
                        {
                            polyline.AddVertexAt(
                                index, drawingPath[index], 0, 0, 0);
                        }

                        modelSpace.AppendEntity(polyline);
                        transaction.AddNewlyCreatedDBObject(polyline, true);
                        using (ResultBuffer xdata = CreateReachXData(
                            reach, analysisKey, analysisName))
                        {
                            polyline.XData = xdata;
                        }

                        _topoStreamObjectIds.Add(polyline.ObjectId);
                        reach.DrawingObjectId = polyline.ObjectId;
                        // Maps the drawn polyline back to its reach so a later pick on the
                        // polyline can find the reach; reach.DrawingObjectId keeps the reverse
                        // link.
                        _topoReachesByObject[polyline.ObjectId] = reach;

                        // Arrows go on every non-Sub reach when arrows are on; Sub reaches also
                        // need the separate sub-stream arrow option. A Null id from the arrow
                        // helper means no arrow was placed.
                        if (_chkTopoDrawFlowArrows != null
                            && _chkTopoDrawFlowArrows.Checked
                            && (reach.Level != HydrologyHierarchyLevel.Sub
                                || (_chkTopoDrawSubStreamArrows != null
                                    && _chkTopoDrawSubStreamArrows.Checked)))
                        {
                            ObjectId arrowId = TryCreateFlowDirectionArrow(
                                modelSpace, transaction, model, reach, arrowBlockId,
                                analysisKey, analysisName);
                            if (!arrowId.IsNull)
                            {
                                _topoDecorationObjectIds.Add(arrowId);
                            }
                        }
                    }
                }

                // Each depression gets outline polylines, an optional fill, a low-point cross, a
                // spill diamond and an optional overflow path. Every id is added both to the
                // depression and to _topoDecorationObjectIds.
                if (_chkTopoDrawPonding != null && _chkTopoDrawPonding.Checked)
                {
                    foreach (GridHydrologyDepression depression in
                        model.Depressions)
                    {
                        List<ObjectId> boundaryIds = new List<ObjectId>();
                        foreach (List<Point2d> loop in
                            depression.DisplayBoundaryLoops)
                        {
                            if (loop == null || loop.Count < 3)
                            {
                                continue;
                            }

                            Polyline boundary = new Polyline(loop.Count);
                            boundary.SetDatabaseDefaults();
                            boundary.Layer = "1E1_GOLLENME";
                            boundary.ColorIndex = 151;
                            // Width scales with the cell size but has a floor: a cell size of 5
                            // gives 0.125, while 0.5 would give 0.0125 and is raised to 0.02.
                            boundary.ConstantWidth = Math.Max(
                                model.CellSize * 0.025d, 0.02d);
                            for (int index = 0; index < loop.Count; index++)
                            {
                                boundary.AddVertexAt(index, loop[index], 0, 0, 0);
                            }

                            boundary.Closed = true;
                            modelSpace.AppendEntity(boundary);
                            transaction.AddNewlyCreatedDBObject(boundary, true);
                            using (ResultBuffer xdata =
                                CreatePondingXData(
                                    depression, analysisKey, analysisName,
                                    "PONDING"))
                            {
                                boundary.XData = xdata;
                            }

                            depression.DrawingObjectIds.Add(
                                boundary.ObjectId);
                            _topoDecorationObjectIds.Add(boundary.ObjectId);
                            boundaryIds.Add(boundary.ObjectId);
                        }

                        // The fill needs at least one drawn outline to act as its boundary.
                        if (_chkTopoHatchPonding != null
                            && _chkTopoHatchPonding.Checked
                            && boundaryIds.Count > 0)
                        {
                            ObjectId hatchId = TryCreatePondingHatch(
                                modelSpace, transaction, boundaryIds,
                                depression.DisplayBoundaryLoops, depression,
                                analysisKey, analysisName);
                            if (!hatchId.IsNull)
                            {
                                depression.DrawingObjectIds.Add(hatchId);
                                _topoDecorationObjectIds.Add(hatchId);
                            }
                        }

                        // Marker size is 35% of the cell size with a floor of 0.25, so a cell size
                        // of 2 gives 0.7 and a cell size of 0.5 gives 0.25.
                        double markerSize = Math.Max(model.CellSize * 0.35, 0.25);
                        ObjectIdCollection cross = CreateCrossMarker(
                            modelSpace, transaction, depression.LowPoint,
                            markerSize, "1E1_GOLLENME_DUSUK_NOKTA", 1,
                            CreatePondingXData(
                                depression, analysisKey, analysisName,
                                "PONDING_LOW"));
                        foreach (ObjectId markerId in cross)
                        {
                            depression.DrawingObjectIds.Add(markerId);
                            _topoDecorationObjectIds.Add(markerId);
                        }

                        // The spill point becomes a closed diamond with its vertices above, right
                        // of, below and left of the point at markerSize, placed at the spill
                        // point's elevation.
                        Polyline spill = new Polyline(4);
                        spill.SetDatabaseDefaults();
                        spill.Layer = "1E1_GOLLENME_TASMA";
                        spill.ColorIndex = 2;
                        spill.Elevation = depression.SpillPoint.Z;
                        spill.AddVertexAt(
                            0,
                            new Point2d(
                                depression.SpillPoint.X,
                                depression.SpillPoint.Y + markerSize), 0, 0, 0);
                        spill.AddVertexAt(
                            1,
                            new Point2d(
                                depression.SpillPoint.X + markerSize,
                                depression.SpillPoint.Y), 0, 0, 0);
                        spill.AddVertexAt(
                            2,
                            new Point2d(
                                depression.SpillPoint.X,
                                depression.SpillPoint.Y - markerSize), 0, 0, 0);
                        spill.AddVertexAt(
                            3,
                            new Point2d(
                                depression.SpillPoint.X - markerSize,
                                depression.SpillPoint.Y), 0, 0, 0);
                        spill.Closed = true;
                        modelSpace.AppendEntity(spill);
                        transaction.AddNewlyCreatedDBObject(spill, true);
                        using (ResultBuffer xdata =
                            CreatePondingXData(
                                depression, analysisKey, analysisName,
                                "PONDING_SPILL"))
                        {
                            spill.XData = xdata;
                        }

                        depression.DrawingObjectIds.Add(spill.ObjectId);
                        _topoDecorationObjectIds.Add(spill.ObjectId);

                        // An overflow path needs at least two cells to form a polyline; each
                        // vertex is a cell centre, so the path follows the grid.
                        if (_chkTopoDrawSpillPaths != null
                            && _chkTopoDrawSpillPaths.Checked
                            && depression.OverflowPathCells.Count > 1)
                        {
                            Polyline path = new Polyline(
                                depression.OverflowPathCells.Count);
                            path.SetDatabaseDefaults();
                            path.Layer = "1E1_GOLLENME_TASMA_YOLU";
                            path.ColorIndex = 4;
                            path.ConstantWidth = Math.Max(
                                model.CellSize * 0.018d, 0.01d);
                            for (int index = 0;
                                 index < depression.OverflowPathCells.Count;
                                 index++)
                            {
                                path.AddVertexAt(
                                    index,
                                    model.CellCenter(
                                        depression.OverflowPathCells[index]),
                                    0, 0, 0);
                            }

                            modelSpace.AppendEntity(path);
                            transaction.AddNewlyCreatedDBObject(path, true);
                            using (ResultBuffer xdata =
                                CreatePondingXData(
                                    depression, analysisKey, analysisName,
                                    "PONDING_PATH"))
                            {
                                path.XData = xdata;
                            }

                            depression.DrawingObjectIds.Add(path.ObjectId);
                            _topoDecorationObjectIds.Add(path.ObjectId);
                        }
                    }
                }

                transaction.Commit();
            }

            // Rebuilt only after commit, so it holds ids of committed objects. Each basin is keyed
            // by the id of its first visible outline, and basins with no outline are left out,
            // which affects whether transfer is enabled.
            _topoTransferBasins.Clear();
            foreach (GridHydrologyBasin basin in model.Basins)
            {
                if (basin.BoundaryObjectIds.Count > 0)
                {
                    _topoTransferBasins[basin.BoundaryObjectIds[0]] = basin;
                }
            }

            // Regenerates the view so the new entities appear immediately.
            _document.Editor.Regen();
        }

        /// <summary>
        /// Builds fill hatches for one basin by grouping its loops into outer loops with their
        /// holes. boundaryIds[i] is expected to be the boundary entity for boundaryLoops[i].
        /// </summary>
        private void TryCreateTopographicHatch(
            BlockTableRecord modelSpace,
            Transaction tr,
            IList<ObjectId> boundaryIds,
            IList<List<Point2d>> boundaryLoops,
            GridHydrologyBasin basin,
            string analysisKey,
            string analysisName,
            string layerName,
            short colorIndex)
        {
            if (boundaryIds == null || boundaryLoops == null
                || boundaryIds.Count == 0 || boundaryLoops.Count == 0)
            {
                return;
            }

            // Only indexes present in both lists are used; extra loops or ids beyond the shorter
            // list are ignored.
            int count = Math.Min(boundaryIds.Count, boundaryLoops.Count);
            List<int> outers = new List<int>();
            List<int> inners = new List<int>();

            for (int index = 0; index < count; index++)
            {
                List<Point2d> loop = boundaryLoops[index];
                if (loop == null || loop.Count < 3)
                {
                    continue;
                }

                // The sign of the area decides the role: a positive signed area makes an outer
                // loop, and a zero or negative one is treated as a hole candidate.
                if (CalculateSignedPolygonArea(loop) > 0d)
                {
                    outers.Add(index);
                }
                else
                {
                    inners.Add(index);
                }
            }

            // If no loop has positive area, the loop with the largest absolute area is promoted to
            // outer so the basin still gets a fill.
            if (outers.Count == 0)
            {
                int largest = -1;
                double largestArea = -1d;
                for (int index = 0; index < count; index++)
                {
                    List<Point2d> loop = boundaryLoops[index];
                    if (loop == null || loop.Count < 3)
                    {
                        continue;
                    }

                    double area = Math.Abs(CalculateSignedPolygonArea(loop));
                    if (area > largestArea)
                    {
                        largestArea = area;
                        largest = index;
                    }
                }

                if (largest >= 0)
                {
                    outers.Add(largest);
                    // The promoted loop was in the hole list and is removed, so it cannot be
                    // matched as a hole inside itself.
                    inners.Remove(largest);
                }
            }

            // Each hole belongs to at most one outer loop, the first in order whose polygon
            // contains the hole's first vertex. Holes inside no outer loop are not used.
            HashSet<int> assignedHoles = new HashSet<int>();
            foreach (int outer in outers)
            {
                List<int> componentBoundaryIndexes = new List<int> { outer };
                List<Point2d> outerLoop = boundaryLoops[outer];

                foreach (int inner in inners)
                {
                    if (assignedHoles.Contains(inner))
                    {
                        continue;
                    }

                    List<Point2d> innerLoop = boundaryLoops[inner];
                    if (innerLoop == null || innerLoop.Count == 0)
                    {
                        continue;
                    }

                    // Tests only the first vertex, which is enough when the loops do not cross
                    // each other.
                    Point2d probe = innerLoop[0];
                    if (PointInPolygon2d(probe, outerLoop))
                    {
                        componentBoundaryIndexes.Add(inner);
                        assignedHoles.Add(inner);
                    }
                }

                // Each outer loop with its holes becomes one hatch component. If that fails, the
                // outer loop is retried alone, so the area is filled without its holes rather than
                // left unfilled.
                if (!TryCreateTopographicHatchComponent(
                    modelSpace,
                    tr,
                    boundaryIds,
                    componentBoundaryIndexes,
                    basin,
                    analysisKey,
                    analysisName,
                    layerName,
                    colorIndex))
                {
                    TryCreateTopographicHatchComponent(
                        modelSpace,
                        tr,
                        boundaryIds,
                        new List<int> { outer },
                        basin,
                        analysisKey,
                        analysisName,
                        layerName,
                        colorIndex);
                }
            }
        }
    }
}
