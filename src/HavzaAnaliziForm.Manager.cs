/*
 * Keeps the window's status line and action buttons in step, and hides the window while the user
 * picks in the drawing and brings it back afterwards. It also rebuilds a list of hydrology
 * analyses from model-space objects that carry 1E1_HYDROLOGY XData, grouping them by analysis key
 * into `_hydrologyAnalyses`. A tree view shows that list. Checking a node shows or hides its
 * objects, selecting a node makes its analysis the active one, and zooming selects the node's
 * objects. `_updatingHydrologyTree` is raised whenever the code itself changes check states, so
 * that `TreeHydrologyManager_AfterCheck` does not treat those changes as user toggles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace _valmeTia
{
    /// <summary>Status/input helpers of the window and the hydrology manager: analyses read back from their 1E1_HYDROLOGY XData.</summary>
    internal sealed partial class HavzaAnaliziForm
    {
        /// <summary>
        /// Callers stop when this returns false; the user sees a warning instead of an exception.
        /// </summary>
        private bool EnsureDocument()
        {
            if (_document != null) return true;
            SetStatus("Aktif çizim bulunamadı.", true);
            return false;
        }

        /// <summary>
        /// A missing label is tolerated and a null message is shown as empty text; warnings get
        /// amber colours, other messages blue-grey.
        /// </summary>
        private void SetStatus(string message, bool warning)
        {
            if (_lblStatus == null) return;
            _lblStatus.Text = message ?? "";
            _lblStatus.BackColor = warning ? System.Drawing.Color.FromArgb(255, 244, 220) : System.Drawing.Color.FromArgb(245, 248, 252);
            _lblStatus.ForeColor = warning ? System.Drawing.Color.FromArgb(145, 80, 0) : System.Drawing.Color.FromArgb(35, 70, 110);
        }

        /// <summary>
        /// Reports the error twice: on the status line, and in a modal box owned by this form.
        /// </summary>
        private void ShowError(string title, System.Exception ex)
        {
            SetStatus(title + ": " + ex.Message, true);
            MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Null entries are skipped, so buttons that were never created do not throw.
        /// </summary>
        private void SetActionButtonsEnabled(bool enabled)
        {
            foreach (Button b in new[] { _btnOutlet, _btnBoundaries, _btnAnalyze, _btnHighlight, _btnExport, _btnClear })
                if (b != null) b.Enabled = enabled;
        }

        private void HideForCadInput() => Hide();

        /// <summary>
        /// Pairs with `HideForCadInput`; it returns early on a disposed form because calling `Show`
        /// on a disposed form throws.
        /// </summary>
        private void RestoreAfterCadInput()
        {
            if (IsDisposed) return;
            Show();
            Activate();
        }

        /// <summary>
        /// Shoelace formula: the result is positive for counterclockwise rings and negative for
        /// clockwise ones. For the square (0,0),(1,0),(1,1),(0,1) the terms are 0, 1, 1, 0, so the
        /// area is 2/2 = 1. An empty ring gives 0.
        /// </summary>
        private static double CalculateSignedPolygonArea(IList<Point2d> ring)
        {
            double a = 0;
            for (int i = 0; i < ring.Count; i++)
            {
                Point2d p = ring[i], q = ring[(i + 1) % ring.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2.0;
        }

        /// <summary>
        /// Even-odd ray casting to the right of `p`. The first test ensures the two Y values
        /// differ, so the division never divides by zero. A point exactly on an edge may land on
        /// either side.
        /// </summary>
        private static bool IsPointInsidePolygon(Point2d p, IList<Point2d> ring)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y) &&
                    p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// Reads an object's 1E1_HYDROLOGY XData: TYPE/ANALYSIS/NAME/(KIND)/LEVEL texts, then the numbers in the order the
        /// writer of that TYPE puts them.
        /// </summary>
        private static bool TryReadHydrologyDrawingItem(DBObject obj, out string analysisKey, out string analysisName, out HydrologyDrawingItem item)
        {
            // The outputs are cleared first, so every false return leaves them null.
            analysisKey = analysisName = null;
            item = null;
            TypedValue[] xd = obj?.GetXDataForApplication("1E1_HYDROLOGY")?.AsArray();
            if (xd == null) return false;
            var text = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var numbers = new List<double>();
            // The first entry holds the application name and is skipped. A string is split at its
            // first '=', and one without '=' or starting with '=' is ignored; a repeated key keeps
            // its last value. Every other value becomes the next number, in order.
            foreach (TypedValue tv in xd.Skip(1))
            {
                if (tv.Value is string s)
                {
                    int eq = s.IndexOf('=');
                    if (eq > 0) text[s.Substring(0, eq)] = s.Substring(eq + 1);
                }
                else numbers.Add(Convert.ToDouble(tv.Value, CultureInfo.InvariantCulture));
            }
            // Both TYPE and ANALYSIS are required; NAME, KIND and LEVEL are optional.
            if (!text.TryGetValue("TYPE", out string type) || !text.TryGetValue("ANALYSIS", out analysisKey)) return false;
            text.TryGetValue("NAME", out analysisName);
            // Missing positions read as 0, so short XData gives zero fields rather than an index
            // exception.
            double N(int i) => i < numbers.Count ? numbers[i] : 0.0;
            item = new HydrologyDrawingItem { ObjectId = obj.ObjectId, Type = type, FeatureId = (int)N(0) };
            // The level is set only when the text parses as a member name of the enum.
            if (text.TryGetValue("LEVEL", out string level) && Enum.TryParse(level, out HydrologyHierarchyLevel lv)) item.Level = lv;
            // Each type reads its numbers from fixed positions. For example, BASIN numbers [7, 3,
            // x, 1.5, 12, 2] give BasinId 7, ReachId 3, LocalArea 1.5, DrainageArea 12 and
            // StrahlerOrder 2; position 2 is not read.
            switch (type.ToUpperInvariant())
            {
                case "BASIN":
                    item.BasinId = (int)N(0); item.ReachId = (int)N(1); item.LocalArea = N(3); item.DrainageArea = N(4); item.StrahlerOrder = (int)N(5);
                    break;
                case "STREAM":
                case "FLOW_ARROW":
                    // For these types the first number serves as both the reach and the basin id;
                    // position 1 is not read.
                    item.ReachId = (int)N(0); item.BasinId = (int)N(0); item.DrainageArea = N(2); item.StrahlerOrder = (int)N(3); item.Length = N(4);
                    break;
                case "INTERSECTION":
                    item.ReachId = (int)N(0); item.BasinId = (int)N(0); item.DrainageArea = N(1); item.StrahlerOrder = (int)N(2);
                    break;
                case "INFRA_SUGGESTION":
                case "INFRA_NODE":
                    item.BasinId = (int)N(1); item.ReachId = (int)N(2); item.DrainageArea = N(3); item.Length = N(4);
                    break;
                case "HATCH":
                case "HATCH_BOUNDARY":
                    item.BasinId = (int)N(0);
                    break;
                default:
                    // Any other type still returns true, carrying only FeatureId and Level unless
                    // its name starts with PONDING.
                    if (type.StartsWith("PONDING", StringComparison.OrdinalIgnoreCase))
                    {
                        item.BasinId = (int)N(1); item.LocalArea = N(2); item.Volume = N(3); item.Depth = N(4); item.SpillElevation = N(7);
                    }
                    break;
            }
            return true;
        }

        /// <summary>Builds the manager's list from the tagged objects in model space, one record per analysis key.</summary>
        private void LoadHydrologyAnalysesFromDrawing()
        {
            // Does nothing without a drawing, leaving the current list and tree as they are.
            if (_document == null) return;
            using (Transaction tr = _document.Database.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(_document.Database), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                    if (!TryReadHydrologyDrawingItem(obj, out string key, out string name, out HydrologyDrawingItem item)) continue;
                    // Keys match case-insensitively. The first object found names the record, and
                    // the key is used as the name when NAME is blank.
                    HydrologyAnalysisRecord record = _hydrologyAnalyses.FirstOrDefault(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase));
                    if (record == null)
                    {
                        record = new HydrologyAnalysisRecord { Key = key, Name = string.IsNullOrWhiteSpace(name) ? key : name };
                        _hydrologyAnalyses.Add(record);
                    }
                    // Skips ids the record already holds, so repeated loads add only newly tagged
                    // objects.
                    if (record.Items.Any(i => i.ObjectId == id)) continue;
                    record.Items.Add(item);
                    record.LiveObjectIds.Add(id);
                }
                tr.Commit();
            }
            // The tree is rebuilt after the transaction is committed.
            RefreshHydrologyManagerTree();
        }

        /// <summary>One node per analysis (checked while its objects are visible) with a child per object type and its count.</summary>
        private void RefreshHydrologyManagerTree()
        {
            if (_treeHydrologyManager == null) return;
            // While this flag is set, `TreeHydrologyManager_AfterCheck` returns early, so
            // rebuilding the tree never changes object visibility.
            _updatingHydrologyTree = true;
            try
            {
                _treeHydrologyManager.Nodes.Clear();
                foreach (HydrologyAnalysisRecord record in _hydrologyAnalyses)
                {
                    // Erased objects drop out of counts and groups here but stay in `record.Items`
                    // until the Refresh button removes them.
                    var live = record.Items.Where(i => DbHandleUtils.IsLiveObjectId(i.ObjectId)).ToList();
                    // The Tag holds the record on analysis nodes and the type text on child nodes;
                    // `HydrologyRecordFromNode` and `NodeObjects` rely on this. A node is checked
                    // when at least one of its objects is visible.
                    var node = new TreeNode(record.Name + " (" + live.Count + ")") { Tag = record, Checked = live.Any(i => IsVisible(i.ObjectId)) };
                    foreach (var group in live.GroupBy(i => i.Type, StringComparer.OrdinalIgnoreCase))
                        node.Nodes.Add(new TreeNode(group.Key + " (" + group.Count() + ")") { Tag = group.Key, Checked = group.Any(i => IsVisible(i.ObjectId)) });
                    _treeHydrologyManager.Nodes.Add(node);
                    // Keeps the active analysis selected across rebuilds.
                    if (ReferenceEquals(record, _activeHydrologyAnalysis)) _treeHydrologyManager.SelectedNode = node;
                }
            }
            finally { _updatingHydrologyTree = false; }
        }

        /// <summary>
        /// Opens its own read transaction for each id; an object that is not an entity counts as
        /// not visible.
        /// </summary>
        private bool IsVisible(ObjectId id)
        {
            using (Transaction tr = _document.Database.TransactionManager.StartTransaction())
                return tr.GetObject(id, OpenMode.ForRead) is Entity e && e.Visible;
        }

        private static HydrologyAnalysisRecord HydrologyRecordFromNode(TreeNode node)
        {
            while (node != null && !(node.Tag is HydrologyAnalysisRecord)) node = node.Parent;
            return node?.Tag as HydrologyAnalysisRecord;
        }

        /// <summary>
        /// A record without a stored model leaves the current `_topographicGridResult` in place.
        /// </summary>
        private void ActivateHydrologyAnalysis(HydrologyAnalysisRecord record)
        {
            if (record == null) return;
            _activeHydrologyAnalysis = record;
            if (record.Model != null) _topographicGridResult = record.Model;
        }

        /// <summary>The objects a node stands for: the whole analysis, or one type of it.</summary>
        private IEnumerable<ObjectId> NodeObjects(TreeNode node)
        {
            HydrologyAnalysisRecord record = HydrologyRecordFromNode(node);
            if (record == null) return Enumerable.Empty<ObjectId>();
            // An analysis node has no type text, so it covers all of its items; a child node
            // covers only its own type. The result is lazy and skips erased ids.
            string type = node.Tag as string;
            return record.Items.Where(i => type == null || string.Equals(i.Type, type, StringComparison.OrdinalIgnoreCase))
                .Select(i => i.ObjectId).Where(DbHandleUtils.IsLiveObjectId);
        }

        private void SetObjectsVisible(IEnumerable<ObjectId> ids, bool visible)
        {
            // The document is locked because the form writes to the database outside a command.
            // Objects that are not entities are skipped.
            using (_document.LockDocument())
            using (Transaction tr = _document.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                    if (tr.GetObject(id, OpenMode.ForWrite) is Entity e) e.Visible = visible;
                tr.Commit();
            }
        }

        private void BtnHydrologyManagerRefresh_Click(object sender, EventArgs e)
        {
            // Removes erased objects first, then reloads, so new tagged objects are added and
            // existing ones are not duplicated.
            if (!EnsureDocument()) return;
            foreach (HydrologyAnalysisRecord record in _hydrologyAnalyses)
                record.Items.RemoveAll(i => !DbHandleUtils.IsLiveObjectId(i.ObjectId));
            LoadHydrologyAnalysesFromDrawing();
            SetTopographicStatus(_hydrologyAnalyses.Count + " analiz listelendi.", false);
        }

        private void BtnHydrologyManagerZoom_Click(object sender, EventArgs e)
        {
            TreeNode node = _treeHydrologyManager?.SelectedNode;
            // With no selection the id array is empty and the warning path below runs.
            ObjectId[] ids = node == null ? new ObjectId[0] : NodeObjects(node).ToArray();
            if (ids.Length == 0) { SetTopographicStatus("Yaklaşmak için Analiz Yöneticisi'nden bir analiz seçin.", true); return; }
            // Makes the node's objects the drawing's current selection before zooming.
            _document.Editor.SetImpliedSelection(ids);
            _document.Editor.ZoomExtents();
            SetTopographicStatus(ids.Length + " obje seçildi.", false);
        }

        private void BtnHydrologyManagerVisibility_Click(object sender, EventArgs e)
        {
            TreeNode node = _treeHydrologyManager?.SelectedNode;
            if (node == null) { SetTopographicStatus("Önce bir analiz seçin.", true); return; }
            // Only flips the check mark; the resulting AfterCheck event does the showing or
            // hiding.
            node.Checked = !node.Checked;
        }

        private void TreeHydrologyManager_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // Ignores check changes the code makes itself.
            if (_updatingHydrologyTree || e.Node == null) return;
            // An analysis node already covers its children's objects, so this one call handles the
            // whole subtree.
            SetObjectsVisible(NodeObjects(e.Node).ToList(), e.Node.Checked);
            // Children follow the parent with the flag raised so their own AfterCheck does not
            // repeat the work. A parent is not updated when one of its children changes.
            _updatingHydrologyTree = true;
            try { foreach (TreeNode child in e.Node.Nodes) child.Checked = e.Node.Checked; }
            finally { _updatingHydrologyTree = false; }
        }

        private void TreeHydrologyManager_AfterSelect(object sender, TreeViewEventArgs e)
            => ActivateHydrologyAnalysis(HydrologyRecordFromNode(e.Node));

        private void TreeHydrologyManager_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Setting SelectedNode raises AfterSelect, which activates the analysis before the
            // zoom runs.
            if (e.Node != null) _treeHydrologyManager.SelectedNode = e.Node;
            BtnHydrologyManagerZoom_Click(sender, EventArgs.Empty);
        }
    }
}
