/*
 * Handles the analysis manager's report and delete buttons, zooms the editor to an analysis's
 * drawing objects, and erases analyses together with the in-memory state tied to them. It also
 * provides helpers that create layers and registered applications, build the tagged xdata buffers
 * attached to drawn objects, and map hierarchy levels to colors, layer names and labels. The
 * delete path runs from the confirmation prompt to EraseHydrologyAnalysis, then
 * EraseHydrologyObjects, then RemoveTransferredHydrologyBoundaries, and ends with a tree refresh.
 * Erasing reads and then clears the shared _topo* collections, _boundaryIds and the active
 * analysis, so other parts of the form see those values reset afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RuntimeException = Autodesk.AutoCAD.Runtime.Exception;

namespace _valmeTia
{
    internal sealed partial class HavzaAnaliziForm
    {
        /// <summary>
        /// Writes one CSV row per distinct analysis feature of the record selected in the manager
        /// tree, leaving out purely decorative or helper objects.
        /// </summary>
        private void BtnHydrologyManagerReport_Click(object sender, EventArgs e)
        {
            // The null check on the tree lets this run before the tree exists; in that case the
            // user only gets a status message.
            HydrologyAnalysisRecord record = HydrologyRecordFromNode(_treeHydrologyManager == null ? null : _treeHydrologyManager.SelectedNode);
            if (record == null)
            {
                SetTopographicStatus("Rapor için Analiz Yöneticisi'nden bir analiz seçin.", true);
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Havza analizi raporunu kaydet";
                dialog.Filter = "CSV dosyası (*.csv)|*.csv";
                dialog.DefaultExt = "csv";
                dialog.AddExtension = true;
                dialog.FileName = NormalizeFileName(record.Name) + "_Rapor.csv";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The false argument overwrites any existing file rather than appending, and
                // UTF8Encoding(true) writes a byte-order mark so the Turkish header characters
                // survive when the file is opened in other programs.
                using (StreamWriter writer = new StreamWriter(dialog.FileName, false, new UTF8Encoding(true)))
                {
                    // The header has 14 semicolon-separated columns, and their order must match
                    // the values joined below.
                    writer.WriteLine("Analiz;Tür;Sınıf;No;Havza;Akış Kolu;Yerel Alan (m2);Drenaj Alanı (m2);Hacim (m3);Maks Derinlik (m);Taşma Kotu;Strahler;Uzunluk (m);Handle");
                    // Items are filtered to exclude hatches, flow arrows, ponding helpers and
                    // infrastructure nodes, then grouped so that each feature appears once. For
                    // example, two polylines that both carry BasinId 7 get the key "BASIN|7", and
                    // only the first of them is written. Other types are keyed by handle, so all
                    // items of one type with a null ObjectId share the key "TYPE|" and collapse
                    // into a single row.
                    foreach (HydrologyDrawingItem item in record.Items
                        .Where(value => !string.Equals(value.Type, "HATCH", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(value.Type, "PONDING_FILL", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(value.Type, "FLOW_ARROW", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(value.Type, "PONDING_LOW", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(value.Type, "PONDING_SPILL", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(value.Type, "PONDING_PATH", StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(value.Type, "INFRA_NODE", StringComparison.OrdinalIgnoreCase))
                        .GroupBy(value =>
                        {
                            if (string.Equals(value.Type, "BASIN", StringComparison.OrdinalIgnoreCase))
                            {
                                return "BASIN|" + value.BasinId;
                            }

                            if (string.Equals(value.Type, "STREAM", StringComparison.OrdinalIgnoreCase))
                            {
                                return "STREAM|" + value.ReachId;
                            }

                            if (string.Equals(value.Type, "PONDING", StringComparison.OrdinalIgnoreCase))
                            {
                                return "PONDING|" + value.FeatureId;
                            }

                            if (string.Equals(value.Type, "INFRA_SUGGESTION", StringComparison.OrdinalIgnoreCase))
                            {
                                return "INFRA|" + value.FeatureId;
                            }

                            return value.Type + "|" + (value.ObjectId.IsNull ? "" : value.ObjectId.Handle.ToString());
                        })
                        .Select(group => group.First()))
                    {
                        // Intersections are labelled with the stream wording, for example "Su
                        // Yolu" rather than "Havza".
                        bool stream = string.Equals(item.Type, "STREAM", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(item.Type, "INTERSECTION", StringComparison.OrdinalIgnoreCase);
                        // Numbers use the invariant culture so decimals always print with '.',
                        // which cannot clash with the ';' separator. "0.###" keeps at most three
                        // decimals, so 1234.56789 becomes "1234.568" and 5.0 becomes "5". Only the
                        // name, type and class text pass through CsvEscape.
                        writer.WriteLine(string.Join(";", new[]
                        {
                            CsvEscape(record.Name),
                            CsvEscape(item.Type),
                            CsvEscape(HydrologyHierarchyText(item.Level, stream)),
                            item.FeatureId.ToString(CultureInfo.InvariantCulture),
                            item.BasinId.ToString(CultureInfo.InvariantCulture),
                            item.ReachId.ToString(CultureInfo.InvariantCulture),
                            item.LocalArea.ToString("0.###", CultureInfo.InvariantCulture),
                            item.DrainageArea.ToString("0.###", CultureInfo.InvariantCulture),
                            item.Volume.ToString("0.###", CultureInfo.InvariantCulture),
                            item.Depth.ToString("0.###", CultureInfo.InvariantCulture),
                            item.SpillElevation.ToString("0.###", CultureInfo.InvariantCulture),
                            item.StrahlerOrder.ToString(CultureInfo.InvariantCulture),
                            item.Length.ToString("0.###", CultureInfo.InvariantCulture),
                            item.ObjectId.IsNull ? "" : item.ObjectId.Handle.ToString()
                        }));
                    }
                }

                // The status message is set only after the writer has been disposed, which means
                // the file has been flushed and closed by then.
                SetTopographicStatus("Analiz yöneticisi CSV raporu kaydedildi.", false);
            }
        }

        /// <summary>
        /// Unlike the report button, this returns silently when no analysis is selected. Nothing is
        /// erased unless the user answers Yes.
        /// </summary>
        private void BtnHydrologyManagerDelete_Click(object sender, EventArgs e)
        {
            HydrologyAnalysisRecord record = HydrologyRecordFromNode(_treeHydrologyManager == null ? null : _treeHydrologyManager.SelectedNode);
            if (record == null)
            {
                return;
            }

            DialogResult result = MessageBox.Show(this,
                record.Name + " analizine ait DWG nesneleri silinsin mi?",
                "Havza Analizi",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result != DialogResult.Yes)
            {
                return;
            }

            EraseHydrologyAnalysis(record);
            SetTopographicStatus(record.Name + " analizi silindi.", false);
        }

        /// <summary>
        /// Sets the editor view to the combined extents of the items' live entities, with a 15%
        /// margin, and then selects those entities.
        /// </summary>
        private void ZoomToHydrologyItems(IEnumerable<HydrologyDrawingItem> items)
        {
            // Dead or null ids and duplicates are removed first; if none are left, the view is not
            // changed.
            ObjectId[] ids = items
                .Select(item => item.ObjectId)
                .Where(DbHandleUtils.IsLiveObjectId)
                .Distinct()
                .ToArray();
            if (ids.Length == 0)
            {
                return;
            }

            // Starts empty, takes the first entity's extents, and then widens them component by
            // component with each further entity.
            Extents3d? bounds = null;
            using (Transaction tr = _document.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    Entity entity = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                    if (entity == null)
                    {
                        continue;
                    }

                    // Reading GeometricExtents can throw for some entities; such entities are
                    // skipped and do not widen the bounds.
                    try
                    {
                        Extents3d current = entity.GeometricExtents;
                        if (!bounds.HasValue)
                        {
                            bounds = current;
                        }
                        else
                        {
                            Extents3d value = bounds.Value;
                            bounds = new Extents3d(
                                new Point3d(Math.Min(value.MinPoint.X, current.MinPoint.X), Math.Min(value.MinPoint.Y, current.MinPoint.Y), Math.Min(value.MinPoint.Z, current.MinPoint.Z)),
                                new Point3d(Math.Max(value.MaxPoint.X, current.MaxPoint.X), Math.Max(value.MaxPoint.Y, current.MaxPoint.Y), Math.Max(value.MaxPoint.Z, current.MaxPoint.Z)));
                        }
                    }
                    catch
                    {
                    }
                }

                // The transaction is committed even though nothing was opened for write.
                tr.Commit();
            }

            if (!bounds.HasValue)
            {
                return;
            }

            Extents3d e = bounds.Value;
            // Each size has a floor of 1 drawing unit, so a single point or a perfectly straight
            // horizontal or vertical line still gives a view with nonzero size.
            double width = Math.Max(1.0, e.MaxPoint.X - e.MinPoint.X);
            double height = Math.Max(1.0, e.MaxPoint.Y - e.MinPoint.Y);
            using (ViewTableRecord view = _document.Editor.GetCurrentView())
            {
                view.CenterPoint = new Point2d((e.MinPoint.X + e.MaxPoint.X) * 0.5, (e.MinPoint.Y + e.MaxPoint.Y) * 0.5);
                // Keeps the current view's aspect ratio while fitting the bounds. With 100x100
                // extents and a 200x100 view, the ratio is 2, so the width becomes max(115, 230) =
                // 230 and the height becomes max(115, 57.5) = 115.
                double viewRatio = view.Width / Math.Max(1e-6, view.Height);
                view.Width = Math.Max(width * 1.15, height * viewRatio * 1.15);
                view.Height = Math.Max(height * 1.15, width / viewRatio * 1.15);
                _document.Editor.SetCurrentView(view);
            }

            SelectInDrawing(ids);
        }

        /// <summary>
        /// Replaces every character that is invalid in file names with '_', so "Havza:1" becomes
        /// "Havza_1". A null, empty or whitespace-only name becomes "Havza".
        /// </summary>
        private static string NormalizeFileName(string value)
        {
            string text = value ?? "Havza";
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                text = text.Replace(c, '_');
            }

            return string.IsNullOrWhiteSpace(text) ? "Havza" : text;
        }

        /// <summary>
        /// Erases one analysis's objects, removes it from the list and refreshes the tree; a null
        /// record does nothing.
        /// </summary>
        private void EraseHydrologyAnalysis(HydrologyAnalysisRecord record)
        {
            if (record == null)
            {
                return;
            }

            // The ids are copied once, so erasing and pruning boundaries both work on the same set
            // even after the record is removed.
            ObjectId[] targets = record.LiveObjectIds.ToArray();
            EraseHydrologyObjects(targets);
            RemoveTransferredHydrologyBoundaries(targets);
            _hydrologyAnalyses.Remove(record);
            // The shared topographic result and its object collections are reset only when the
            // erased analysis is the active one; erasing any other analysis leaves them as they
            // are.
            if (ReferenceEquals(_activeHydrologyAnalysis, record))
            {
                _activeHydrologyAnalysis = null;
                _topographicGridResult = null;
                _topoBasinBoundaryIds.Clear();
                _topoBasinHatchIds.Clear();
                _topoStreamObjectIds.Clear();
                _topoDecorationObjectIds.Clear();
                _topoInfrastructureObjectIds.Clear();
                _topoTransferBasins.Clear();
                _topoReachesByObject.Clear();
            }

            RefreshHydrologyManagerTree();
        }

        /// <summary>
        /// Erases the objects of every analysis, plus the ids held in the topographic collections
        /// and the intersection markers, even those that belong to no record, and then resets all
        /// related state.
        /// </summary>
        private void EraseAllHydrologyAnalyses()
        {
            ObjectId[] targets = _hydrologyAnalyses
                .SelectMany(record => record.LiveObjectIds)
                .Concat(_topoBasinBoundaryIds)
                .Concat(_topoBasinHatchIds)
                .Concat(_topoStreamObjectIds)
                .Concat(_topoDecorationObjectIds)
                .Concat(_intersectionMarkerIds)
                .Distinct()
                .ToArray();
            EraseHydrologyObjects(targets);
            RemoveTransferredHydrologyBoundaries(targets);
            _hydrologyAnalyses.Clear();
            _activeHydrologyAnalysis = null;
            _topographicGridResult = null;
            _topoBasinBoundaryIds.Clear();
            _topoBasinHatchIds.Clear();
            _topoStreamObjectIds.Clear();
            _topoDecorationObjectIds.Clear();
            _topoInfrastructureObjectIds.Clear();
            _topoTransferBasins.Clear();
            _topoReachesByObject.Clear();
            _intersectionMarkerIds.Clear();
            _intersectionResults.Clear();
            RefreshHydrologyManagerTree();
        }

        /// <summary>
        /// Filters the ids down to live, distinct ones and erases them in a single write
        /// transaction, followed by a regen.
        /// </summary>
        private void EraseHydrologyObjects(IEnumerable<ObjectId> objectIds)
        {
            ObjectId[] targets = objectIds.Where(DbHandleUtils.IsLiveObjectId).Distinct().ToArray();
            // When there are no targets or no document, the method returns without locking,
            // opening a transaction or regenerating.
            if (targets.Length == 0 || _document == null)
            {
                return;
            }

            // The write transaction runs under a document lock, which is released after the
            // commit.
            using (_document.LockDocument())
            using (Transaction tr = _document.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in targets)
                {
                    DBObject obj = tr.GetObject(id, OpenMode.ForWrite, false);
                    // The IsErased check skips objects that are already erased.
                    if (obj != null && !obj.IsErased)
                    {
                        obj.Erase();
                    }
                }

                tr.Commit();
            }

            // The regen runs after the commit so the display no longer shows the erased entities.
            _document.Editor.Regen();
        }

        /// <summary>
        /// Drops erased ids from the user's boundary list. If any were removed, it updates the
        /// label, and when nodes are selected it also reloads the catchments and recalculates the
        /// areas.
        /// </summary>
        private void RemoveTransferredHydrologyBoundaries(IEnumerable<ObjectId> objectIds)
        {
            HashSet<ObjectId> ids = new HashSet<ObjectId>(objectIds);
            int removed = _boundaryIds.RemoveAll(id => ids.Contains(id));
            // Returning early when nothing matched avoids reloading the catchments without a
            // reason.
            if (removed <= 0)
            {
                return;
            }

            _lblBoundaries.Text = _boundaryIds.Count + " kapalı polyline";
            if (_selectedNodeHandles.Count > 0)
            {
                LoadCatchments();
                RecalculateAreasAndRefresh();
            }
        }

        /// <summary>
        /// Creates the named layer with default properties only when it is missing. The layer table
        /// is opened for write only in that case. The caller owns the transaction.
        /// </summary>
        private static void EnsureDrawingLayer(Transaction tr, Database db, string layerName)
        {
            LayerTable layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layers.Has(layerName))
            {
                return;
            }

            layers.UpgradeOpen();
            LayerTableRecord record = new LayerTableRecord { Name = layerName };
            layers.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// Registers an application name unless it is already present. AutoCAD rejects xdata whose
        /// 1001 application name is not registered, so this must run before any buffer below is
        /// attached.
        /// </summary>
        private static void EnsureRegisteredApplication(Transaction tr, Database db, string applicationName)
        {
            RegAppTable table = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (table.Has(applicationName))
            {
                return;
            }

            table.UpgradeOpen();
            RegAppTableRecord record = new RegAppTableRecord { Name = applicationName };
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// The xdata uses code 1001 for the application name, 1000 for tagged strings, 1071 for
        /// 32-bit integers and 1040 for reals. The untagged numbers are identified only by their
        /// position: basin Id, ReachId, NextReachId, local area, drainage area and then Strahler
        /// order. Any reader depends on this order.
        /// </summary>
        private static ResultBuffer CreateBasinXData(GridHydrologyBasin basin, string analysisKey, string analysisName)
        {
            return new ResultBuffer(
                new TypedValue(1001, "1E1_HYDROLOGY"),
                new TypedValue(1000, "TYPE=BASIN"),
                new TypedValue(1000, "ANALYSIS=" + analysisKey),
                new TypedValue(1000, "NAME=" + analysisName),
                new TypedValue(1000, "LEVEL=" + basin.Level),
                new TypedValue(1071, basin.Id),
                new TypedValue(1071, basin.ReachId),
                new TypedValue(1071, basin.NextReachId),
                new TypedValue(1040, basin.LocalArea),
                new TypedValue(1040, basin.DrainageArea),
                new TypedValue(1071, basin.StrahlerOrder));
        }

        /// <summary>
        /// Positional layout: reach Id, NextReachId, drainage area, Strahler order and then length.
        /// </summary>
        private static ResultBuffer CreateReachXData(GridHydrologyReach reach, string analysisKey, string analysisName)
        {
            return new ResultBuffer(
                new TypedValue(1001, "1E1_HYDROLOGY"),
                new TypedValue(1000, "TYPE=STREAM"),
                new TypedValue(1000, "ANALYSIS=" + analysisKey),
                new TypedValue(1000, "NAME=" + analysisName),
                new TypedValue(1000, "LEVEL=" + reach.Level),
                new TypedValue(1071, reach.Id),
                new TypedValue(1071, reach.NextReachId),
                new TypedValue(1040, reach.DrainageArea),
                new TypedValue(1071, reach.StrahlerOrder),
                new TypedValue(1040, reach.Length));
        }

        /// <summary>
        /// This buffer has the same layout as the stream buffer, so any reader can parse both the
        /// same way; only the TYPE tag differs.
        /// </summary>
        private static ResultBuffer CreateFlowArrowXData(GridHydrologyReach reach, string analysisKey, string analysisName)
        {
            return new ResultBuffer(
                new TypedValue(1001, "1E1_HYDROLOGY"),
                new TypedValue(1000, "TYPE=FLOW_ARROW"),
                new TypedValue(1000, "ANALYSIS=" + analysisKey),
                new TypedValue(1000, "NAME=" + analysisName),
                new TypedValue(1000, "LEVEL=" + reach.Level),
                new TypedValue(1071, reach.Id),
                new TypedValue(1071, reach.NextReachId),
                new TypedValue(1040, reach.DrainageArea),
                new TypedValue(1071, reach.StrahlerOrder),
                new TypedValue(1040, reach.Length));
        }

        /// <summary>
        /// LEVEL is always "Sub". objectType lets several ponding object types share one numeric
        /// layout: Id, BasinId, area, volume, maximum depth, average depth, minimum elevation and
        /// spill elevation.
        /// </summary>
        private static ResultBuffer CreatePondingXData(GridHydrologyDepression depression, string analysisKey, string analysisName, string objectType)
        {
            return new ResultBuffer(
                new TypedValue(1001, "1E1_HYDROLOGY"),
                new TypedValue(1000, "TYPE=" + objectType),
                new TypedValue(1000, "ANALYSIS=" + analysisKey),
                new TypedValue(1000, "NAME=" + analysisName),
                new TypedValue(1000, "LEVEL=Sub"),
                new TypedValue(1071, depression.Id),
                new TypedValue(1071, depression.BasinId),
                new TypedValue(1040, depression.Area),
                new TypedValue(1040, depression.Volume),
                new TypedValue(1040, depression.MaximumDepth),
                new TypedValue(1040, depression.AverageDepth),
                new TypedValue(1040, depression.MinimumElevation),
                new TypedValue(1040, depression.SpillElevation));
        }

        /// <summary>
        /// The extra KIND string comes before LEVEL, so the string entries in this buffer are
        /// offset by one compared with the other buffers. The numeric order is Id, BasinId,
        /// ReachId, drainage area, length, start elevation and end elevation.
        /// </summary>
        private static ResultBuffer CreateInfrastructureSuggestionXData(HydrologyInfrastructureSuggestion suggestion, string analysisKey, string analysisName, string objectType)
        {
            return new ResultBuffer(
                new TypedValue(1001, "1E1_HYDROLOGY"),
                new TypedValue(1000, "TYPE=" + objectType),
                new TypedValue(1000, "ANALYSIS=" + analysisKey),
                new TypedValue(1000, "NAME=" + analysisName),
                new TypedValue(1000, "KIND=" + suggestion.Kind),
                new TypedValue(1000, "LEVEL=Sub"),
                new TypedValue(1071, suggestion.Id),
                new TypedValue(1071, suggestion.BasinId),
                new TypedValue(1071, suggestion.ReachId),
                new TypedValue(1040, suggestion.DrainageArea),
                new TypedValue(1040, suggestion.Length),
                new TypedValue(1040, suggestion.StartElevation),
                new TypedValue(1040, suggestion.EndElevation));
        }

        /// <summary>
        /// The hatch boundary and hatch buffers carry only the basin Id after the tags.
        /// </summary>
        private static ResultBuffer CreateHatchBoundaryXData(GridHydrologyBasin basin, string analysisKey, string analysisName)
        {
            return new ResultBuffer(
                new TypedValue(1001, "1E1_HYDROLOGY"),
                new TypedValue(1000, "TYPE=HATCH_BOUNDARY"),
                new TypedValue(1000, "ANALYSIS=" + analysisKey),
                new TypedValue(1000, "NAME=" + analysisName),
                new TypedValue(1000, "LEVEL=" + basin.Level),
                new TypedValue(1071, basin.Id));
        }

        private static ResultBuffer CreateHatchXData(GridHydrologyBasin basin, string analysisKey, string analysisName)
        {
            return new ResultBuffer(
                new TypedValue(1001, "1E1_HYDROLOGY"),
                new TypedValue(1000, "TYPE=HATCH"),
                new TypedValue(1000, "ANALYSIS=" + analysisKey),
                new TypedValue(1000, "NAME=" + analysisName),
                new TypedValue(1000, "LEVEL=" + basin.Level),
                new TypedValue(1071, basin.Id));
        }

        /// <summary>
        /// Picks a color by taking the id modulo the level's palette length. For id 7, Main gives 7
        /// % 5 = 2, which is 32, and Sub gives 7 % 7 = 0, which is 130. Any level other than Main
        /// or Normal uses the seven-entry palette.
        /// </summary>
        private static short TopographicColorIndex(int id, HydrologyHierarchyLevel level)
        {
            int[] palette = level == HydrologyHierarchyLevel.Main
                ? new[] { 20, 30, 32, 34, 40 }
                : level == HydrologyHierarchyLevel.Normal
                    ? new[] { 50, 60, 70, 80, 90 }
                    : new[] { 130, 140, 150, 160, 170, 180, 190 };
            return (short)palette[Math.Abs(id) % palette.Length];
        }

        /// <summary>
        /// Any level other than Main or Normal is given the sub-level wording.
        /// </summary>
        private static string HydrologyHierarchyText(HydrologyHierarchyLevel level, bool stream)
        {
            if (level == HydrologyHierarchyLevel.Main)
            {
                return stream ? "Ana Su Yolu" : "Ana Havza";
            }

            if (level == HydrologyHierarchyLevel.Normal)
            {
                return stream ? "Su Yolu" : "Havza";
            }

            return stream ? "Alt Su Yolu" : "Alt Havza";
        }

        /// <summary>
        /// The layer name follows the same three-way choice, with every other level mapped to the
        /// sub layer.
        /// </summary>
        private static string HydrologyBasinLayer(HydrologyHierarchyLevel level)
        {
            if (level == HydrologyHierarchyLevel.Main)
            {
                return "1E1_ANA_HAVZA";
            }

            return level == HydrologyHierarchyLevel.Normal ? "1E1_HAVZA" : "1E1_ALT_HAVZA";
        }

        private static string HydrologyStreamLayer(HydrologyHierarchyLevel level)
        {
            if (level == HydrologyHierarchyLevel.Main)
            {
                return "1E1_ANA_SUYOLU";
            }

            return level == HydrologyHierarchyLevel.Normal ? "1E1_SUYOLU" : "1E1_ALT_SUYOLU";
        }

        /// <summary>
        /// These are AutoCAD Color Index values: 1 (red) for Main, 5 (blue) for Normal, and 4
        /// (cyan) for all other levels.
        /// </summary>
        private static short HydrologyStreamColor(HydrologyHierarchyLevel level)
        {
            return level == HydrologyHierarchyLevel.Main ? (short)1 : level == HydrologyHierarchyLevel.Normal ? (short)5 : (short)4;
        }
    }
}
