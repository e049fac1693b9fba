/*
 * Turns a grid hydrology result into drawing objects and handles the form's buttons for clearing
 * results, showing help text and checking crossings between picked curves and drawn water courses.
 * Infrastructure drawing first erases the previous suggestion objects. It then draws each selected
 * suggestion path as a polyline, adds a square for pond-type paths and tags every object with
 * hydrology XData. Finally it reads those tags back into the active analysis record. Intersection
 * checking works in two clicks: picking fills `_intersectionSourceIds`, and analysing crosses
 * those curves against the active record's STREAM items, filling `_intersectionResults` with
 * circle markers. The form-level id lists link the handlers, so each handler clears or rebuilds
 * them in a set order.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace _valmeTia
{
    internal sealed partial class HavzaAnaliziForm
    {
        /// <summary>
        /// Draws the selected suggestions of `model` into model space inside one locked
        /// transaction. It then registers the new objects with the active analysis record. Only
        /// suggestions with `Selected` set and at least two path cells are drawn, because a
        /// polyline needs two vertices.
        /// </summary>
        private void DrawInfrastructureSuggestions(GridHydrologyModel model)
        {
            // Old suggestion objects are erased before the active-record check. If there is no
            // active record, the method throws, but the drawing and the id lists have already been
            // cleared.
            RemovePreviousInfrastructureSuggestions();
            HydrologyAnalysisRecord @record = _activeHydrologyAnalysis ?? throw new InvalidOperationException("Aktif havza analizi kaydı bulunamadı.");
            using (_document.LockDocument())
            using (Transaction transaction = _document.Database.TransactionManager.StartTransaction())
            {
                Database database = _document.Database;
                // All three layers and the XData application name must exist before entities use
                // them. Setting XData under an unregistered application name fails in AutoCAD.
                EnsureDrawingLayer(transaction, database, "1E1_ALTYAPI_ONERI_ANA");
                EnsureDrawingLayer(transaction, database, "1E1_ALTYAPI_ONERI_HAT");
                EnsureDrawingLayer(transaction, database, "1E1_ALTYAPI_ONERI_NOKTA");
                EnsureRegisteredApplication(transaction, database, "1E1_HYDROLOGY");
                BlockTable table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord space = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (HydrologyInfrastructureSuggestion suggestion in model.InfrastructureSuggestions.Where((HydrologyInfrastructureSuggestion item) => item.Selected && item.PathCells.Count > 1))
                {
                    Polyline line = new Polyline(suggestion.PathCells.Count);
                    line.SetDatabaseDefaults();
                    // The Kind prefix decides the style, and the comparisons ignore case. Kinds
                    // starting with "Ana" go on the main layer and every other kind goes on the
                    // line layer. Kinds starting with "Göllenme" get colour 4 instead of 30.
                    line.Layer = suggestion.Kind.StartsWith("Ana", StringComparison.OrdinalIgnoreCase) ? "1E1_ALTYAPI_ONERI_ANA" : "1E1_ALTYAPI_ONERI_HAT";
                    line.ColorIndex = suggestion.Kind.StartsWith("Göllenme", StringComparison.OrdinalIgnoreCase) ? 4 : 30;
                    // The width scales with the cell size and has a floor of 0.02. For example, a
                    // cell size of 10 gives 0.55 for main paths and 0.35 for the others. A cell
                    // size of 0.5 gives 0.0275 for main paths, but other paths would get 0.0175,
                    // which is raised to 0.02.
                    line.ConstantWidth = Math.Max(model.CellSize * (suggestion.Kind.StartsWith("Ana", StringComparison.OrdinalIgnoreCase) ? 0.055 : 0.035), 0.02);
                    for (int index = 0; index < suggestion.PathCells.Count; index++)
                    {
                        // Each path cell becomes one vertex at that cell's centre, with no bulge
                        // or width, so the path keeps its cell-to-cell turns.
                        Point2d point = model.CellCenter(suggestion.PathCells[index]);
                        line.AddVertexAt(index, point, 0, 0, 0);
                    }

                    // XData is set only after the entity is appended and added to the transaction.
                    // The ResultBuffer is disposed once it is assigned.
                    space.AppendEntity(line);
                    transaction.AddNewlyCreatedDBObject(line, true);
                    using (ResultBuffer buffer = CreateInfrastructureSuggestionXData(suggestion, @record.Key, @record.Name, "INFRA_SUGGESTION"))
                    {
                        line.XData = buffer;
                    }

                    // Each id goes into three lists. The suggestion list lets a suggestion find
                    // its own objects. The infrastructure list is what the next redraw erases. The
                    // decoration list holds the id alongside the other topographic output.
                    suggestion.DrawingObjectIds.Add(line.ObjectId);
                    _topoInfrastructureObjectIds.Add(line.ObjectId);
                    _topoDecorationObjectIds.Add(line.ObjectId);
                    // A pond-type suggestion also gets a closed square centred on its first path
                    // cell, and its XData type is INFRA_NODE instead of INFRA_SUGGESTION.
                    if (suggestion.Kind.StartsWith("Göllenme", StringComparison.OrdinalIgnoreCase))
                    {
                        Point2d center = model.CellCenter(suggestion.PathCells[0]);
                        // The half-size is 30% of a cell, with a floor of 0.2. For example, a cell
                        // size of 10 gives a square 6 units wide, and a cell size of 0.4 gives
                        // 0.12, which is raised to 0.2.
                        double half = Math.Max(model.CellSize * 0.3, 0.2);
                        Polyline marker = new Polyline(4);
                        marker.SetDatabaseDefaults();
                        marker.Layer = "1E1_ALTYAPI_ONERI_NOKTA";
                        marker.ColorIndex = 30;
                        // Only the square is raised to the suggestion's start elevation. The path
                        // polyline keeps its default elevation.
                        marker.Elevation = suggestion.StartElevation;
                        marker.AddVertexAt(0, new Point2d(center.X - half, center.Y - half), 0, 0, 0);
                        marker.AddVertexAt(1, new Point2d(center.X + half, center.Y - half), 0, 0, 0);
                        marker.AddVertexAt(2, new Point2d(center.X + half, center.Y + half), 0, 0, 0);
                        marker.AddVertexAt(3, new Point2d(center.X - half, center.Y + half), 0, 0, 0);
                        marker.Closed = true;
                        space.AppendEntity(marker);
                        transaction.AddNewlyCreatedDBObject(marker, true);
                        using (ResultBuffer buffer = CreateInfrastructureSuggestionXData(suggestion, @record.Key, @record.Name, "INFRA_NODE"))
                        {
                            marker.XData = buffer;
                        }

                        suggestion.DrawingObjectIds.Add(marker.ObjectId);
                        _topoInfrastructureObjectIds.Add(marker.ObjectId);
                        _topoDecorationObjectIds.Add(marker.ObjectId);
                    }
                }

                transaction.Commit();
            }

            // Items are read back only after the commit, in a new transaction.
            // `_topoInfrastructureObjectIds` was cleared at the start of this method, so it now
            // holds only the objects drawn in this pass.
            AppendHydrologyItemsToRecord(@record, _topoInfrastructureObjectIds);
            RefreshHydrologyManagerTree();
            _document.Editor.Regen();
        }

        /// <summary>
        /// Erases the infrastructure objects from the last draw and removes every trace of them
        /// from the active record, the decoration list and the current grid result's suggestions.
        /// </summary>
        private void RemovePreviousInfrastructureSuggestions()
        {
            // Ids of objects that are no longer live are dropped before erasing, and `Distinct`
            // stops the same id from being erased twice.
            ObjectId[] ids = _topoInfrastructureObjectIds
                .Where((ObjectId id) => DbHandleUtils.IsLiveObjectId(id))
                .Distinct()
                .ToArray();
            if (ids.Length > 0)
                EraseHydrologyObjects(ids);
            HashSet<ObjectId> idSet = new HashSet<ObjectId>(ids);
            if (_activeHydrologyAnalysis != null)
            {
                // Record items are removed either by id or by INFRA_SUGGESTION or INFRA_NODE type,
                // ignoring case. This also drops suggestion items whose objects were already
                // deleted by hand.
                _activeHydrologyAnalysis.Items.RemoveAll((HydrologyDrawingItem item) =>
                    idSet.Contains(item.ObjectId) ||
                    string.Equals(item.Type, "INFRA_SUGGESTION", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.Type, "INFRA_NODE", StringComparison.OrdinalIgnoreCase));
            }

            // Only the live ids that were just erased are taken out of the decoration list. The
            // infrastructure list is then emptied completely.
            _topoDecorationObjectIds.RemoveAll((ObjectId id) => idSet.Contains(id));
            _topoInfrastructureObjectIds.Clear();
            if (_topographicGridResult != null)
            {
                // The suggestions cleared here belong to `_topographicGridResult`, which can be a
                // different object from the model passed to the draw method.
                foreach (HydrologyInfrastructureSuggestion suggestion in _topographicGridResult.InfrastructureSuggestions)
                    suggestion.DrawingObjectIds.Clear();
            }
        }

        /// <summary>
        /// Reads the hydrology XData of each live object in `objectIds` and adds one item to
        /// `record` per object it can read. Duplicate ids are read once. Objects that
        /// TryReadHydrologyDrawingItem cannot parse are skipped without an error. A null record
        /// makes the call a no-op.
        /// </summary>
        private void AppendHydrologyItemsToRecord(HydrologyAnalysisRecord record, IEnumerable<ObjectId> objectIds)
        {
            if (record == null)
                return;
            using (Transaction transaction = _document.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in objectIds.Distinct())
                {
                    if (!DbHandleUtils.IsLiveObjectId(id))
                        continue;
                    DBObject entity = transaction.GetObject(id, OpenMode.ForRead, false);
                    if (TryReadHydrologyDrawingItem(entity, out _, out _, out HydrologyDrawingItem item))
                        record.Items.Add(item);
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Erases the full-surface output and resets the stored result, the tables, the summary
        /// text, the progress bar and the status line. Each control is touched only if it exists.
        /// </summary>
        private void BtnTopoFullClear_Click(object sender, EventArgs e)
        {
            EraseTopographicFullOutput();
            _topographicGridResult = null;
            if (_gridTopoBasins != null) _gridTopoBasins.Rows.Clear();
            if (_gridTopoPonding != null) _gridTopoPonding.Rows.Clear();
            if (_gridTopoInfrastructure != null) _gridTopoInfrastructure.Rows.Clear();
            if (_lblTopoFullSummary != null) _lblTopoFullSummary.Text = "Henüz tüm yüzey analizi yapılmadı.";
            UpdateTopographicFullProgress(0, "Hazır");
            SetTopographicStatus("Aktif tüm yüzey analiz sonucu temizlendi.", false);
        }

        /// <summary>
        /// Shows the help text for the full-surface drainage analysis settings in a modal
        /// information box owned by the form.
        /// </summary>
        private void BtnTopoFullInfo_Click(object sender, EventArgs e)
        {
            MessageBox.Show(this,
                "Otomatik varsayılanlar: TIN yüzeyi seçildiğinde yüzeyin XY geometrik sınırlarından yaklaşık plan alanı hesaplanır; karelaj, su yolu eşiği, minimum havza, ana havza ve minimum kol değerleri saha büyüklüğüne göre başlangıç değeri olarak ayarlanır. Kullanıcı bu değerleri analizden önce serbestçe değiştirebilir.\n\nKarelaj: TIN yüzeyinin örnekleneceği hücre boyudur. Küçük değer daha ayrıntılı fakat daha yavaştır.\n\nÇukur doldurma: Yüzeydeki küçük yapay çukurları belirtilen azami derinliğe kadar hidrolojik olarak doldurur.\n\nAkarsu eşiği: Bir hücrede bu kadar drenaj alanı biriktiğinde hücre akış ağına dahil edilir.\n\nMin. havza: Bu alandan küçük alt havzaları, akış yönünü izleyerek mansaptaki komşu havzaya birleştirir. Değer büyüdükçe daha az sayıda ve daha büyük havza poligonu oluşur.\n\nSınır yumuşatma: 0 ham grid sınırı, 1-3 giderek daha doğal vektör sınırı üretir. Varsayılan 2'dir.\n\nSınırı sırtlara oturt: Grid sınırını TIN üzerinde sınırın iki yanındaki yüksek kotları arayarak yerel topoğrafik sırtlara yaklaştırır.\n\nSu yollarını yumuşat: D8 hücre merkezlerinden gelen 45/90 derece kırıklı görünümü azaltır ve hattı yerel vadi tabanına yaklaştırır.\n\nTali kollarda ok: Kapalıyken oklar yalnız normal ve ana kollarda gösterilir; büyük alanlarda çizim kalabalığını ciddi biçimde azaltır.\n\nOtomatik Ayarları Yenile: Seçili TIN yüzeyinin yaklaşık plan alanını yeniden okuyup alan ölçeğine uygun varsayılanları tekrar uygular.\n\nAna havza eşiği: Drenaj alanına göre büyük akış kollarını ve bağlı havzaları ana sınıfa ayırır.\n\nMinimum kol boyu: Eşik alanı geçen fakat çok kısa kalan kolları yalnızca çizimde gizler; havza alanını artık sınıflandırma dışında bırakmaz.\n\nAkış yönü okları: Her akış kolunun membadan mansaba ilerleme yönünü planda gösterir. Oklar tek bir ortak blok tanımından üretilir; opak konturlu ve saydam SOLID dolgulu olduğu için havza taramasını kapatmadan okunur. Ana, normal ve tali kol rengine göre ölçeklenip döndürülür. Oklar kesişim hesabına katılmaz ve Analiz Yöneticisi'nden ayrı kapatılabilir.\n\nPotansiyel göllenme: Akış ağına uygulanan azami dolgu sınırından bağımsız bir su seviyesi yüzeyiyle gerçek TIN kotu arasındaki pozitif farktan alan, derinlik, hacim ve taşma kotu hesaplar. Minimum derinlik ve alan küçük yüzey düzensizliklerini eler.\n\nGöllenme görünümü: 'Girilen su derinliğine göre' seçeneği, her çukurun en düşük kotundan itibaren yazılan su derinliğindeki sınırı ve saydam dolguyu çizer. 'Taşma kotuna kadar' seçeneği tam topoğrafik depolama potansiyelini gösterir. Tablo hem tam potansiyel hem gösterilen alan ve hacmi verir.\n\nSemboller: Kırmızı artı düşük noktayı, sarı baklava taşma noktasını, turuncu kare altyapı giriş adayını gösterir. Taşma yolu düşük noktadan hesaplanan taşma noktasına ve mümkünse alıcı su yoluna giden topoğrafik yolu gösterir.\n\nGörünürlük: Analiz Yöneticisi'ndeki Akış Yönü Okları, Potansiyel Göllenme Alanları, Göllenme Saydam Dolguları, Düşük ve Taşma Noktaları, Taşma Yolları ve Altyapı Ön Güzergâhları grupları ayrı ayrı kapatılabilir. Aynı sonuçlar ilgili 1E1 katmanlarından da yönetilebilir.\n\nAltyapı güzergâhı önerisi: Akış kollarını ön kolektör güzergâhı, göllenme alanlarını ise giriş/bağlantı adayı olarak tablolaştırır ve ayrı katmanlarda çizer. Bu çıktı hidrolik çaplandırma değildir; yağış, yüzey akış katsayısı, boru tipi, eğim ve örtü kriterleri ayrıca tasarlanmalıdır.\n\nÖnceki analizleri koru: Yeni sonuçları ayrı bir analiz adıyla DWG'de bırakır ve Analiz Yöneticisi'nde listeler.\n\nHesap D8 akış yönü, öncelikli çukur doldurma, akış birikimi ve Strahler derecelendirmesi kullanır.",
                "Tüm Yüzey Drenaj Analizi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Hides the form so the user can select curves in AutoCAD, then keeps the selected Curve
        /// objects as the sources for the intersection check.
        /// </summary>
        private void BtnPickIntersectionObjects_Click(object sender, EventArgs e)
        {
            if (!EnsureDocument())
                return;
            HideForCadInput();
            try
            {
                // Objects from other spaces and repeated picks of the same object are refused at
                // selection time.
                PromptSelectionOptions options = new PromptSelectionOptions
                {
                    MessageForAdding = "\nSu yollarıyla kesişimi incelenecek yol/objeleri seçin: ",
                    RejectObjectsFromNonCurrentSpace = true,
                    AllowDuplicates = false
                };
                // The DXF type filter limits the pick to lines, arcs and 2D or 3D polylines and
                // splines. The `is Curve` test below checks the type again on the opened objects.
                SelectionFilter filter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "LINE,ARC,LWPOLYLINE,POLYLINE,SPLINE")
                });
                PromptSelectionResult selection = _document.Editor.GetSelection(options, filter);
                // On cancel the method returns before the old sources are cleared, so a cancelled
                // pick keeps the earlier selection. The finally block still runs.
                if (selection.Status != PromptStatus.OK)
                    return;
                _intersectionSourceIds.Clear();
                using (Transaction transaction = _document.Database.TransactionManager.StartTransaction())
                {
                    foreach (SelectedObject selected in selection.Value)
                    {
                        if (selected == null || selected.ObjectId.IsNull)
                            continue;
                        if (transaction.GetObject(selected.ObjectId, OpenMode.ForRead, false) is Curve)
                            _intersectionSourceIds.Add(selected.ObjectId);
                    }

                    transaction.Commit();
                }

                _lblIntersectionObjects.Text = _intersectionSourceIds.Count + " çizgisel obje";
                // The analyse button needs at least one source and at least one analysis record
                // with a STREAM item. It checks all records, not just the active one.
                _btnAnalyzeIntersections.Enabled = _intersectionSourceIds.Count > 0 && _hydrologyAnalyses.Any((HydrologyAnalysisRecord record) => record.Items.Any((HydrologyDrawingItem item) => string.Equals(item.Type, "STREAM", StringComparison.OrdinalIgnoreCase)));
                // Earlier results and their markers are cleared because they belong to the
                // previous pick; the new pick is kept.
                ClearIntersectionResults(clearSources: false);
                SetTopographicStatus(_intersectionSourceIds.Count + " kesişim objesi seçildi.", false);
            }
            catch (System.Exception ex)
            {
                SetTopographicStatus("Kesişim objeleri seçilemedi: " + ex.Message, true);
            }
            finally
            {
                RestoreAfterCadInput();
                // The form is restored on every path, including cancel and errors. It then
                // switches to tab 1 and sub-tab 2 so the intersection controls are visible.
                if (_analysisModeTabs != null) _analysisModeTabs.SelectedIndex = 1;
                if (_topoMethodTabs != null) _topoMethodTabs.SelectedIndex = 2;
            }
        }

        /// <summary>
        /// Finds where each picked curve crosses the drawn water courses of one analysis. At each
        /// crossing it draws a marker circle, stores a result row and adds an INTERSECTION item to
        /// the record.
        /// </summary>
        private void BtnAnalyzeIntersections_Click(object sender, EventArgs e)
        {
            if (_intersectionSourceIds.Count == 0)
            {
                SetTopographicStatus("Önce yol veya çizgisel objeleri seçin.", true);
                return;
            }

            // The active analysis is used first, and the most recently added record is the
            // fallback. The chosen record is then made active.
            HydrologyAnalysisRecord record = _activeHydrologyAnalysis ?? _hydrologyAnalyses.LastOrDefault();
            if (record == null)
            {
                SetTopographicStatus("Önce tüm yüzey drenaj analizi oluşturun.", true);
                return;
            }

            ActivateHydrologyAnalysis(record);
            // Only STREAM items whose level is enabled by the checkboxes and whose objects are
            // still live are tested. Duplicate object ids are removed.
            ObjectId[] streamIds = record.Items
                .Where(item => string.Equals(item.Type, "STREAM", StringComparison.OrdinalIgnoreCase) && IsIntersectionStreamLevelEnabled(item.Level) && DbHandleUtils.IsLiveObjectId(item.ObjectId))
                .Select(item => item.ObjectId)
                .Distinct()
                .ToArray();
            if (streamIds.Length == 0)
            {
                SetTopographicStatus("Aktif analizde seçilen sınıflara ait çizilmiş su yolu bulunamadı.", true);
                return;
            }

            // Earlier results and their markers are cleared, but the picked sources are kept, so
            // the check can be run again with different stream levels.
            ClearIntersectionResults(clearSources: false);
            try
            {
                using (_document.LockDocument())
                using (Transaction transaction = _document.Database.TransactionManager.StartTransaction())
                {
                    Database database = _document.Database;
                    EnsureDrawingLayer(transaction, database, "1E1_SUYOLU_KESISIM");
                    EnsureRegisteredApplication(transaction, database, "1E1_HYDROLOGY");
                    BlockTable table = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord space = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    foreach (ObjectId sourceId in _intersectionSourceIds.Where((id) => DbHandleUtils.IsLiveObjectId(id)))
                    {
                        if (!(transaction.GetObject(sourceId, OpenMode.ForRead, false) is Curve sourceCurve))
                            continue;
                        foreach (ObjectId streamId in streamIds)
                        {
                            if (!(transaction.GetObject(streamId, OpenMode.ForRead, false) is Curve streamCurve))
                                continue;
                            Point3dCollection rawPoints = new Point3dCollection();
                            try
                            {
                                // `OnBothOperands` returns only points that lie on both curves,
                                // not on their extensions. If one pair fails to intersect, only
                                // that pair is skipped.
                                sourceCurve.IntersectWith(streamCurve, Intersect.OnBothOperands, rawPoints, IntPtr.Zero, IntPtr.Zero);
                            }
                            catch
                            {
                                continue;
                            }

                            // A stream without an entry in `_topoReachesByObject` gives no
                            // results, because every result and marker needs its reach data.
                            if (!_topoReachesByObject.TryGetValue(streamId, out GridHydrologyReach reach))
                                continue;
                            foreach (Point3d rawPoint in rawPoints)
                            {
                                // A point within 0.001 in plan of an earlier result for the same
                                // source and stream pair is skipped. This removes repeated points
                                // that IntersectWith can return for one crossing.
                                if (_intersectionResults.Any((old) => old.SourceId == sourceId && old.StreamId == streamId && Distance2d(old.Point, rawPoint) < 0.001))
                                    continue;
                                Point3d closest = sourceCurve.GetClosestPointTo(rawPoint, false);
                                double distance;
                                // The distance along the source curve is measured at the closest
                                // point on the source. If the curve cannot report a distance, 0 is
                                // stored.
                                try { distance = sourceCurve.GetDistAtPoint(closest); } catch { distance = 0.0; }
                                // The elevation is sampled from the analysis grid, not from the
                                // curves. The marker is still drawn at Z 0, and only the stored
                                // point carries the elevation.
                                double elevation = HydrologyElevationAt(rawPoint.X, rawPoint.Y, record.Model);
                                Point3d point = new Point3d(rawPoint.X, rawPoint.Y, elevation);
                                // The marker radius is 35% of the record's cell size, with a
                                // minimum of 0.5. If the cell size is not positive, 1.0 is used.
                                // For example, a cell size of 10 gives 3.5, a cell size of 1 gives
                                // 0.35, which becomes 0.5, and a cell size of 0 gives 1.0.
                                double markerRadius = Math.Max(0.5, record.CellSize > 0.0 ? record.CellSize * 0.35 : 1.0);
                                Circle marker = new Circle(new Point3d(point.X, point.Y, 0.0), Vector3d.ZAxis, markerRadius);
                                marker.SetDatabaseDefaults();
                                marker.Layer = "1E1_SUYOLU_KESISIM";
                                marker.ColorIndex = 1;
                                space.AppendEntity(marker);
                                transaction.AddNewlyCreatedDBObject(marker, true);
                                using (ResultBuffer buffer = CreateIntersectionXData(record, reach))
                                {
                                    marker.XData = buffer;
                                }

                                HydrologyIntersectionResult result = new HydrologyIntersectionResult
                                {
                                    SourceId = sourceId,
                                    StreamId = streamId,
                                    MarkerId = marker.ObjectId,
                                    ReachId = reach.Id,
                                    BasinId = reach.Id,
                                    Level = reach.Level,
                                    SourceDistance = distance,
                                    Point = point,
                                    DrainageArea = reach.DrainageArea,
                                    StrahlerOrder = reach.StrahlerOrder
                                };
                                // Each crossing is recorded in three places: the result list for
                                // the grid, the marker list for later erasing, and the record's
                                // items, so the analysis manager tree lists the marker.
                                _intersectionResults.Add(result);
                                _intersectionMarkerIds.Add(marker.ObjectId);
                                record.Items.Add(new HydrologyDrawingItem
                                {
                                    ObjectId = marker.ObjectId,
                                    Type = "INTERSECTION",
                                    Level = reach.Level,
                                    BasinId = reach.Id,
                                    ReachId = reach.Id,
                                    DrainageArea = reach.DrainageArea,
                                    StrahlerOrder = reach.StrahlerOrder
                                });
                            }
                        }
                    }

                    transaction.Commit();
                }

                RefreshIntersectionGrid();
                RefreshHydrologyManagerTree();
                _document.Editor.Regen();
                // The status is shown as an error when no crossing was found.
                SetTopographicStatus(_intersectionResults.Count + " su yolu kesişimi bulundu. Sonuçlar olası menfez noktalarıdır.", _intersectionResults.Count == 0);
            }
            catch (System.Exception ex)
            {
                SetTopographicStatus("Kesişim analizi tamamlanamadı: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Maps a stream level to its checkbox. Main and Normal have their own checkboxes, and any
        /// other level uses the sub-stream checkbox. A checkbox that was never created counts as
        /// checked, so that level is included.
        /// </summary>
        private bool IsIntersectionStreamLevelEnabled(HydrologyHierarchyLevel level)
        {
            if (level == HydrologyHierarchyLevel.Main)
                return _chkIntersectMainStreams == null || _chkIntersectMainStreams.Checked;
            if (level == HydrologyHierarchyLevel.Normal)
                return _chkIntersectNormalStreams == null || _chkIntersectNormalStreams.Checked;
            return _chkIntersectSubStreams == null || _chkIntersectSubStreams.Checked;
        }

        /// <summary>
        /// Builds the XData for an intersection marker. The 1001 group must come first and name the
        /// application that was registered earlier. Four key=value strings follow. After them come
        /// three untagged values in a fixed order: reach id as an integer, drainage area as a real
        /// and Strahler order as an integer. A reader can tell these apart only by their position.
        /// </summary>
        private static ResultBuffer CreateIntersectionXData(HydrologyAnalysisRecord record, GridHydrologyReach reach)
        {
            return new ResultBuffer(
                new TypedValue(1001, "1E1_HYDROLOGY"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "TYPE=INTERSECTION"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "ANALYSIS=" + record.Key),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "NAME=" + record.Name),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "LEVEL=" + reach.Level.ToString()),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, reach.Id),
                new TypedValue((int)DxfCode.ExtendedDataReal, reach.DrainageArea),
                new TypedValue((int)DxfCode.ExtendedDataInteger32, reach.StrahlerOrder));
        }

        /// <summary>
        /// Returns the elevation of the grid cell that contains the point (x, y). It returns 0 for
        /// a null model, a non-positive cell size, a point outside the grid or a cell marked
        /// invalid.
        /// </summary>
        private static double HydrologyElevationAt(double x, double y, GridHydrologyModel model)
        {
            if (model == null || model.CellSize <= 0.0)
                return 0.0;
            // `Math.Floor` is needed because a point just left of or below the grid gives a
            // negative fraction. For example, an offset of -0.4 floors to -1 and is rejected,
            // while a plain cast would give 0 and wrongly accept it.
            int column = (int)Math.Floor((x - model.MinX) / model.CellSize);
            int row = (int)Math.Floor((y - model.MinY) / model.CellSize);
            if (row < 0 || column < 0 || row >= model.Rows || column >= model.Columns)
                return 0.0;
            // Cells are stored row by row. For example, with MinX 100, MinY 200, a cell size of 5
            // and 40 columns, the point (112, 207) falls in column 2 and row 1, which is index 42.
            int index = row * model.Columns + column;
            return model.Valid[index] ? model.Elevation[index] : 0.0;
        }

        /// <summary>
        /// Returns the plan distance between two points and ignores Z, so points at different
        /// elevations still count as matching when they are close in plan.
        /// </summary>
        private static double Distance2d(Point3d first, Point3d second)
        {
            double dx = first.X - second.X;
            double dy = first.Y - second.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
