/*
 * Draws hydrology results into an AutoCAD model space and keeps track of what it drew. It creates
 * semi-transparent solid hatches for basin and ponding boundaries, cross markers, flow-direction
 * arrow block references, and line widths scaled from the grid cell size. Each entity is appended
 * to a caller-supplied BlockTableRecord inside the caller's Transaction and tagged with XData from
 * helper builders. Form-level id lists (_topoBasinBoundaryIds, _topoBasinHatchIds,
 * _topoStreamObjectIds, _topoDecorationObjectIds) collect the output of a run.
 * PrepareForNewHydrologyOutput clears these lists before drawing, RegisterHydrologyAnalysis later
 * reads the XData of the listed objects into a HydrologyAnalysisRecord, and
 * EraseTopographicFullOutput erases either the active record or the listed objects.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Xml.Linq;
namespace _valmeTia
{
    internal sealed partial class HavzaAnaliziForm : Form
    {
        /// <summary>
        /// Havza için verilen sınır döngülerinden yarı saydam, XDATA işaretli dolgu üretir.
        /// </summary>
        private bool TryCreateTopographicHatchComponent(
            BlockTableRecord modelSpace,
            Transaction tr,
            IList<ObjectId> boundaryIds,
            IList<int> loopIndices,
            GridHydrologyBasin basin,
            string analysisKey,
            string analysisName,
            string layerName,
            short colorIndex)
        {
            // Declared outside the try so the catch block can remove a partly built hatch.
            Hatch hatch = null;

            try
            {
                // A null or empty loop list returns false before any entity exists, so nothing is
                // added to the database.
                if (loopIndices == null || loopIndices.Count == 0)
                    return false;

                hatch = new Hatch();
                hatch.SetDatabaseDefaults();
                hatch.Layer = layerName;
                hatch.ColorIndex = colorIndex;
                // The Transparency constructor takes an alpha byte where 255 is opaque, so 80
                // leaves the basin fill mostly see-through.
                hatch.Transparency = new Autodesk.AutoCAD.Colors.Transparency(80);
                // Appending to model space and registering with the transaction happens before
                // XData and loops, so the hatch already has an ObjectId when its associative loops
                // reference the boundary entities.
                modelSpace.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);

                using (ResultBuffer xdata = CreateHatchXData(basin, analysisKey, analysisName))
                    hatch.XData = xdata;

                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                // Associative means the fill follows later edits to the boundary polylines it was
                // built from.
                hatch.Associative = true;

                // Dış sınır + iç sınırlar.
                for (int n = 0; n < loopIndices.Count; n++)
                {
                    // Entries in loopIndices point into boundaryIds; position 0 is treated as the
                    // outer boundary and later positions as holes. Indices outside the boundaryIds
                    // range are skipped.
                    int loopIndex = loopIndices[n];
                    if (loopIndex < 0 || loopIndex >= boundaryIds.Count)
                        continue;

                    ObjectIdCollection loop = new ObjectIdCollection();
                    loop.Add(boundaryIds[loopIndex]);
                    hatch.AppendLoop(n == 0 ? HatchLoopTypes.External : HatchLoopTypes.Default, loop);
                }

                // Computes the fill from the appended loops; a failure here, such as an open or
                // self-crossing boundary, lands in the catch block.
                hatch.EvaluateHatch(true);
                // The id is recorded only after a successful evaluation, so the erase and register
                // steps never see a failed hatch.
                _topoBasinHatchIds.Add(hatch.ObjectId);
                return true;
            }
            catch
            {
                // If AppendEntity never gave the hatch an id, the in-memory object is disposed.
                // Otherwise it is already owned by the transaction and is erased instead. Errors
                // during cleanup are swallowed so the method still returns false.
                try
                {
                    if (hatch != null)
                    {
                        if (hatch.ObjectId.IsNull) hatch.Dispose();
                        else if (!hatch.IsErased) hatch.Erase();
                    }
                }
                catch { }
                return false;
            }
        }
        /// <summary>
        /// Even-odd ray casting: every edge that straddles the horizontal line through the point
        /// and crosses it to the right of the point flips the result. For the square
        /// (0,0),(2,0),(2,2),(0,2) and point (1,1), only the edge from (2,0) to (2,2) crosses at x
        /// = 2 &gt; 1, so the result is true. Fewer than three vertices give false.
        /// </summary>
        private static bool PointInPolygon2d(Point2d point, IList<Point2d> polygon)
        {
            if (polygon == null || polygon.Count < 3) return false;
            bool inside = false;
            // j starts at the last vertex, so the first edge examined is the closing edge from the
            // last vertex back to the first.
            for (int i = 0, n = polygon.Count, j = n - 1; i < n; j = i++)
            {
                Point2d pi = polygon[i], pj = polygon[j];
                bool cross = (pi.Y > point.Y) != (pj.Y > point.Y) &&
                             point.X < (pj.X - pi.X) * (point.Y - pi.Y) / (pj.Y - pi.Y == 0 ? 1e-10 : (pj.Y - pi.Y)) + pi.X;
                if (cross) inside = !inside;
            }
            return inside;
        }


        /// <summary>
        /// Göllenme alanı için yarı saydam, XDATA işaretli dolgu üretir.
        /// </summary>
        private static ObjectId TryCreatePondingHatch(
            BlockTableRecord modelSpace,
            Transaction tr,
            IList<ObjectId> boundaryIds,
            IList<List<Point2d>> boundaryLoops,
            GridHydrologyDepression depression,
            string analysisKey,
            string analysisName)
        {
            Hatch hatch = null;
            try
            {
                // A null or empty boundary list returns ObjectId.Null without creating anything.
                if (boundaryIds == null || boundaryIds.Count == 0) return ObjectId.Null;
                hatch = new Hatch();
                hatch.SetDatabaseDefaults();
                hatch.Layer = "1E1_GOLLENME_DOLGU";
                hatch.ColorIndex = 151;
                // Alpha 145 makes the ponding fill more opaque than the basin fill, which uses 80.
                hatch.Transparency = new Autodesk.AutoCAD.Colors.Transparency(145);
                modelSpace.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);
                using (ResultBuffer xdata = CreatePondingXData(depression, analysisKey, analysisName, "PONDING_FILL"))
                    hatch.XData = xdata;
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                hatch.Associative = true;
                for (int i = 0; i < boundaryIds.Count; i++)
                {
                    ObjectIdCollection loop = new ObjectIdCollection();
                    loop.Add(boundaryIds[i]);
                    // The loop type comes from winding. A loop with positive signed area is
                    // External and any other loop is Default, which makes it a hole. For example,
                    // loops with areas +50 and -8 become External and Default. If boundaryLoops is
                    // missing or shorter than boundaryIds, the extra loops are treated as
                    // External.
                    bool external = boundaryLoops == null || i >= boundaryLoops.Count || CalculateSignedPolygonArea(boundaryLoops[i]) > 0;
                    hatch.AppendLoop(external ? HatchLoopTypes.External : HatchLoopTypes.Default, loop);
                }
                hatch.EvaluateHatch(true);
                // The id is returned rather than stored in a form list, so the caller decides
                // where to track it.
                return hatch.ObjectId;
            }
            catch
            {
                try
                {
                    if (hatch != null)
                    {
                        if (hatch.ObjectId.IsNull) hatch.Dispose();
                        else if (!hatch.IsErased) hatch.Erase();
                    }
                }
                catch { }
                return ObjectId.Null;
            }
        }


        /// <summary>
        /// Draws a plus-shaped marker: one horizontal and one vertical line of length 2 × size
        /// through the center at the center's Z. Both lines receive the same XData.
        /// </summary>
        private static ObjectIdCollection CreateCrossMarker(BlockTableRecord modelSpace, Transaction tr, Point3d center,
            double size, string layerName, short colorIndex, ResultBuffer xdata)
        {
            ObjectIdCollection ids = new ObjectIdCollection();
            // The using block disposes the caller's ResultBuffer when the method ends, so the
            // caller must not reuse xdata afterwards.
            using (xdata)
            {
                Line lineA = new Line(new Point3d(center.X - size, center.Y, center.Z), new Point3d(center.X + size, center.Y, center.Z));
                lineA.SetDatabaseDefaults();
                lineA.Layer = layerName;
                lineA.ColorIndex = colorIndex;
                modelSpace.AppendEntity(lineA);
                tr.AddNewlyCreatedDBObject(lineA, true);
                lineA.XData = xdata;
                ids.Add(lineA.ObjectId);

                Line lineB = new Line(new Point3d(center.X, center.Y - size, center.Z), new Point3d(center.X, center.Y + size, center.Z));
                lineB.SetDatabaseDefaults();
                lineB.Layer = layerName;
                lineB.ColorIndex = colorIndex;
                modelSpace.AppendEntity(lineB);
                tr.AddNewlyCreatedDBObject(lineB, true);
                lineB.XData = xdata;
                ids.Add(lineB.ObjectId);
            }
            return ids;
        }


        /// <summary>
        /// Hiyerarşi seviyesine göre havza sınırı çizgi kalınlığını verir.
        /// </summary>
        private static double BasinBoundaryWidth(GridHydrologyModel model, HydrologyHierarchyLevel level)
        {
            // The base width is CellSize × 0.008, clamped to the range 0.04–0.45. With CellSize 10
            // the base is 0.08, giving 0.144 for Main, 0.108 for Normal and 0.08 for any other
            // level. With CellSize 100 the base is capped at 0.45, so Main gets 0.81.
            double baseWidth = Math.Max(0.04d, Math.Min(0.45d, model.CellSize * 0.008d));
            if (level == HydrologyHierarchyLevel.Main) return baseWidth * 1.8d;
            if (level == HydrologyHierarchyLevel.Normal) return baseWidth * 1.35d;
            return baseWidth;
        }
        private static double StreamDisplayWidth(GridHydrologyModel model, GridHydrologyReach reach)
        {
            // A null reach or an order below 1 is treated as Strahler order 1.
            double order = Math.Max(1, reach == null ? 1 : reach.StrahlerOrder);
            double desired = Math.Max(0.03d, model.CellSize * (0.012d + 0.005d * order));
            double maximum = Math.Max(0.12d, Math.Min(1.2d, model.CellSize * 0.035d));
            // Example with CellSize 10: order 3 gives a desired width of 10 × 0.027 = 0.27 and a
            // maximum of 0.35, so the result is 0.27. Order 5 gives 0.37, which is capped to 0.35.
            return Math.Min(maximum, desired);
        }


        /// <summary>
        /// Dere yolu içindeki akış yönünü gösterir. Ok bloğu yolun orta segmentine,
        /// segment yönünde döndürülerek yerleştirilir.
        /// </summary>
        private static ObjectId TryCreateFlowDirectionArrow(BlockTableRecord modelSpace, Transaction tr, GridHydrologyModel model,
            GridHydrologyReach reach, ObjectId arrowBlockId, string analysisKey, string analysisName)
        {
            if (modelSpace == null || tr == null || model == null || reach == null || reach.PathCells == null || reach.PathCells.Count < 2 || arrowBlockId.IsNull)
                return ObjectId.Null;

            // DisplayPath is used when it has at least two points; otherwise the path falls back
            // to the centers of the path cells.
            IList<Point2d> path = reach.DisplayPath != null && reach.DisplayPath.Count >= 2
                ? reach.DisplayPath
                : reach.PathCells.Select(cell => model.CellCenter(cell)).ToList();
            if (path.Count < 2) return ObjectId.Null;

            // Picks the middle segment. Five points give (5−1)/2 = 2, which is the segment from
            // point 2 to point 3; two points give segment 0. The clamp keeps segmentIndex + 1
            // inside the list.
            int segmentIndex = Math.Max(0, Math.Min(path.Count - 2, (path.Count - 1) / 2));
            Point2d p1 = path[segmentIndex];
            Point2d p2 = path[segmentIndex + 1];
            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // Two coincident points give no direction to rotate toward, so no arrow is drawn.
            if (length <= 0.0000001d) return ObjectId.Null;

            double orderFactor = 1.0d + 0.12d * Math.Max(0, reach.StrahlerOrder - 1);
            // Example with CellSize 10 and order 3: orderFactor is 1.24 and the scale is 10 × 0.24
            // × 1.24 = 2.976. The Sub reduction is applied after the clamp, so a Sub reach becomes
            // 2.232 here and can drop to 1.125 in general.
            double scale = Math.Max(1.5d, Math.Min(24.0d, model.CellSize * 0.24d * orderFactor));
            if (reach.Level == HydrologyHierarchyLevel.Sub) scale *= 0.75d;

            // Seçilen segmentin orta noktası.
            double insertX = (p1.X + p2.X) * 0.5d;
            double insertY = (p1.Y + p2.Y) * 0.5d;

            // Blok yerel yönü +X; dönüş açısı segment yönünden alınır.
            double rotation = Math.Atan2(dy, dx);

            BlockReference arrow = new BlockReference(new Point3d(insertX, insertY, 0.0d), arrowBlockId);
            arrow.SetDatabaseDefaults();
            arrow.Layer = "1E1_AKIS_YON_OKU";
            // The block content uses ByBlock color, so this color set on the reference is the
            // color the arrow actually shows.
            arrow.ColorIndex = HydrologyStreamColor(reach.Level);
            arrow.Rotation = rotation;
            arrow.ScaleFactors = new Scale3d(scale);
            modelSpace.AppendEntity(arrow);
            tr.AddNewlyCreatedDBObject(arrow, true);
            using (ResultBuffer xdata = CreateFlowArrowXData(reach, analysisKey, analysisName))
                arrow.XData = xdata;
            return arrow.ObjectId;
        }

        /// <summary>
        /// Returns the existing arrow block definition by name, or creates it once in the given
        /// transaction. The shape spans x from −0.5 to 0.5, so a reference's scale factor equals
        /// the arrow's length in drawing units.
        /// </summary>
        private static ObjectId EnsureFlowDirectionArrowBlock(Transaction tr, Database db)
        {
            BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (blockTable.Has(FlowDirectionArrowBlockName))
                return blockTable[FlowDirectionArrowBlockName];

            // The block table was opened for read and must be upgraded to write before a new
            // record can be added.
            blockTable.UpgradeOpen();
            BlockTableRecord block = new BlockTableRecord();
            block.Name = FlowDirectionArrowBlockName;
            block.Origin = Point3d.Origin;
            ObjectId blockId = blockTable.Add(block);
            tr.AddNewlyCreatedDBObject(block, true);

            // Dolu, dar ok şekli; blok kendi içinde ByBlock kullanır.
            Polyline shape = new Polyline(7);
            shape.SetDatabaseDefaults();
            shape.Layer = "0";
            // Color index 0 is ByBlock and layer "0" inherits the reference's layer, so each arrow
            // takes the layer and color of its BlockReference.
            shape.ColorIndex = 0;
            shape.ConstantWidth = 0.025d;
            // The tip is at (0.5, 0), the head widens back to x = 0.05 with a half-width of 0.34,
            // and the shaft keeps a half-width of 0.13 down to the tail at x = −0.5.
            shape.AddVertexAt(0, new Point2d(0.50d, 0.00d), 0.0d, 0.0d, 0.0d);
            shape.AddVertexAt(1, new Point2d(0.05d, 0.34d), 0.0d, 0.0d, 0.0d);
            shape.AddVertexAt(2, new Point2d(0.05d, 0.13d), 0.0d, 0.0d, 0.0d);
            shape.AddVertexAt(3, new Point2d(-0.50d, 0.13d), 0.0d, 0.0d, 0.0d);
            shape.AddVertexAt(4, new Point2d(-0.50d, -0.13d), 0.0d, 0.0d, 0.0d);
            shape.AddVertexAt(5, new Point2d(0.05d, -0.13d), 0.0d, 0.0d, 0.0d);
            shape.AddVertexAt(6, new Point2d(0.05d, -0.34d), 0.0d, 0.0d, 0.0d);
            shape.Closed = true;
            block.AppendEntity(shape);
            tr.AddNewlyCreatedDBObject(shape, true);

            Hatch hatch = null;
            try
            {
                hatch = new Hatch();
                hatch.SetDatabaseDefaults();
                hatch.Layer = "0";
                hatch.ColorIndex = 0;
                hatch.Transparency = new Autodesk.AutoCAD.Colors.Transparency(150);
                block.AppendEntity(hatch);
                tr.AddNewlyCreatedDBObject(hatch, true);
                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                hatch.Associative = true;
                ObjectIdCollection loop = new ObjectIdCollection();
                loop.Add(shape.ObjectId);
                hatch.AppendLoop(HatchLoopTypes.External, loop);
                hatch.EvaluateHatch(true);
            }
            catch
            {
                // If the fill fails, it is removed but the block keeps its outline, and the block
                // id is still returned.
                if (hatch != null)
                {
                    try { if (hatch.ObjectId.IsNull) hatch.Dispose(); else if (!hatch.IsErased) hatch.Erase(); } catch { }
                }
            }
            return blockId;
        }
        private void EraseTopographicFullOutput()
        {
            // With an active registered analysis, erasing is delegated and the tracking lists here
            // are left untouched.
            if (_document == null) return;
            if (_activeHydrologyAnalysis != null)
            {
                EraseHydrologyAnalysis(_activeHydrologyAnalysis);
                return;
            }
            ObjectId[] knownIds = _topoBasinBoundaryIds
                .Concat(_topoBasinHatchIds)
                .Concat(_topoStreamObjectIds)
                .Concat(_topoDecorationObjectIds)
                .Distinct()
                .ToArray();
            // The boundary ids are copied before the lists are cleared, because they are needed
            // below to prune _boundaryIds.
            HashSet<ObjectId> generatedBoundaryIds = new HashSet<ObjectId>(_topoBasinBoundaryIds);
            if (knownIds.Length > 0)
            {
                try
                {
                    // The document is locked because this runs from the form rather than from a
                    // command, and writing to the database requires the lock.
                    using (_document.LockDocument())
                    using (Transaction tr = _document.Database.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in knownIds)
                        {
                            if (!DbHandleUtils.IsLiveObjectId(id)) continue;
                            DBObject obj = tr.GetObject(id, OpenMode.ForWrite, false);
                            if (obj != null && !obj.IsErased) obj.Erase();
                        }
                        tr.Commit();
                    }
                }
                catch { }
            }
            // The lists are cleared whether or not the erase transaction committed.
            _topoBasinBoundaryIds.Clear();
            _topoBasinHatchIds.Clear();
            _topoStreamObjectIds.Clear();
            _topoDecorationObjectIds.Clear();
            _topoInfrastructureObjectIds.Clear();
            _topoTransferBasins.Clear();
            _topoReachesByObject.Clear();

            // Silinen üretilmiş sınırlar havza sınır listesinden de çıkarılır.
            int removed = _boundaryIds.RemoveAll(id => generatedBoundaryIds.Contains(id));
            if (removed > 0)
            {
                _lblBoundaries.Text = _boundaryIds.Count.ToString() + " kapalı polyline";
                // Catchments are reloaded and the areas recalculated only when nodes are selected.
                if (_selectedNodeHandles.Count > 0)
                {
                    LoadCatchments();
                    RecalculateAreasAndRefresh();
                }
            }
            RefreshHydrologyManagerTree();
        }
        private static string NormalizeHydrologyAnalysisName(string value)
        {
            // A null value becomes empty, whitespace runs collapse to one space, and the result is
            // trimmed, so "  Ana   Havza " becomes "Ana Havza". After cutting to 80 characters it
            // is trimmed again, because the cut can end on a space.
            string name = Regex.Replace((value ?? "").Trim(), @"\s+", " ");
            if (name.Length > 80) name = name.Substring(0, 80).Trim();
            return name;
        }

        private string CreateUniqueHydrologyAnalysisKey(string analysisName)
        {
            // The name is uppercased and each run of characters outside A–Z, 0–9 and _ becomes one
            // underscore, with edge underscores trimmed. "Ana Havza 1" gives "ANA_HAVZA_1", and
            // "Çay" gives "AY". analysisName must not be null.
            string baseKey = Regex.Replace(analysisName.ToUpperInvariant(), @"[^A-Z0-9_]+", "_").Trim('_');
            if (string.IsNullOrWhiteSpace(baseKey)) baseKey = "HAVZA";
            // The key gets a timestamp to the second. If it matches an existing key, ignoring
            // case, suffixes _2, _3 and so on are added, with the timestamp re-read on each
            // attempt.
            string key = baseKey + "_" + System.DateTime.Now.ToString("yyyyMMddHHmmss");
            int attempt = 2;
            while (this._hydrologyAnalyses.Any(record => string.Equals(record.Key, key, StringComparison.OrdinalIgnoreCase)))
            {
                key = baseKey + "_" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + attempt.ToString(CultureInfo.InvariantCulture);
                attempt++;
            }
            return key;
        }

        private void PrepareForNewHydrologyOutput(bool keepPrevious)
        {
            // With keepPrevious set, earlier analyses stay in the drawing and in
            // _hydrologyAnalyses; only the per-run tracking lists and the active record are reset.
            if (!keepPrevious)
                EraseAllHydrologyAnalyses();
            _topoBasinBoundaryIds.Clear();
            _topoBasinHatchIds.Clear();
            _topoStreamObjectIds.Clear();
            _topoDecorationObjectIds.Clear();
            _topoInfrastructureObjectIds.Clear();
            _topoTransferBasins.Clear();
            _topoReachesByObject.Clear();
            _activeHydrologyAnalysis = null;
        }
        /// <summary>
        /// Must run after the drawing steps have filled the tracking lists. Each live tracked
        /// object whose XData TryReadHydrologyDrawingItem can parse becomes an item of the new
        /// record, and other objects are ignored.
        /// </summary>
        private void RegisterHydrologyAnalysis(string key, string name, string surfaceName, double cellSize,
            double streamThresholdArea, double basinThresholdArea, double mainBasinThresholdArea, GridHydrologyModel model)
        {
            HydrologyAnalysisRecord record = new HydrologyAnalysisRecord
            {
                Key = key,
                Name = name,
                SurfaceName = surfaceName,
                CreatedAt = System.DateTime.Now,
                CellSize = cellSize,
                StreamThresholdArea = streamThresholdArea,
                BasinThresholdArea = basinThresholdArea,
                MainBasinThresholdArea = mainBasinThresholdArea,
                Model = model
            };
            ObjectId[] ids = _topoBasinBoundaryIds
                .Concat(_topoBasinHatchIds)
                .Concat(_topoStreamObjectIds)
                .Concat(_topoDecorationObjectIds)
                .Distinct()
                .ToArray();
            using (Transaction tr = _document.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ids)
                {
                    if (!DbHandleUtils.IsLiveObjectId(id)) continue;
                    DBObject obj = tr.GetObject(id, OpenMode.ForRead, false);
                    string analysisKey; string analysisName; HydrologyDrawingItem item;
                    if (TryReadHydrologyDrawingItem(obj, out analysisKey, out analysisName, out item)) record.Items.Add(item);
                }
                tr.Commit();
            }
            // A record with the same key, ignoring case, is replaced rather than duplicated, and
            // the new record becomes the active analysis used by EraseTopographicFullOutput.
            _hydrologyAnalyses.RemoveAll(old => string.Equals(old.Key, key, StringComparison.OrdinalIgnoreCase));
            _hydrologyAnalyses.Add(record);
            _activeHydrologyAnalysis = record;
        }
    }
}
