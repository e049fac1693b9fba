/*
 * Runs a whole-surface drainage analysis on a Civil 3D TIN surface, draws the result and turns its
 * data into grid rows, CSV output, network boundaries and drafted infrastructure routes. The
 * full-analysis handler reads the form's settings and checks that they are consistent. It samples
 * the surface inside a locked document transaction and stores the model in _topographicGridResult.
 * The export, transfer and suggestion handlers all work from that stored model or from the grids
 * filled from it. Suggestions are built once per model, then kept in step with the grid's Selected
 * checkboxes, which relies on rows and list entries sharing the same Id order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    internal sealed partial class HavzaAnaliziForm : Form
    {
        /// <summary>
        /// Reads every setting up front and checks it before locking the document, so invalid input
        /// never reaches the engine. The run goes through grid sizing, analysis, a check on how
        /// many features would be drawn, drawing, registration and a status summary, with any
        /// failure reported through the status line and a message box.
        /// </summary>
        private void BtnTopoFullAnalyze_Click(object sender, EventArgs e)
        {
            if (!EnsureDocument()) return;
            TopographicSurfaceChoice selectedSurface = SelectedTopographicSurface;
            if (selectedSurface == null || selectedSurface.Id.IsNull)
            {
                SetTopographicStatus("Tüm yüzey analizi için önce bir TIN yüzeyi seçin.", true);
                return;
            }
            // Optional controls may be null; each fallback below supplies a fixed default instead,
            // for example two smoothing passes or a 0.05 ponding depth.
            double requestedGridSize = (double)_numTopoGridSize.Value;
            bool detectPonding = _chkTopoDrawPonding != null && _chkTopoDrawPonding.Checked;
            // A fill depth of zero is passed whenever filling is switched off, even though
            // FillDepressions also carries the checkbox state.
            double fillDepth = _chkTopoFillDepressions.Checked
                ? (double)_numTopoFillDepth.Value : 0.0;
            // The hectare inputs are converted to square metres with SquareMetresPerHectare, so
            // all three thresholds are compared and passed in the same unit.
            double streamArea = (double)_numTopoStreamThresholdHa.Value * SquareMetresPerHectare;
            double basinArea = (double)_numTopoBasinThresholdHa.Value * SquareMetresPerHectare;
            double mainBasinArea = (double)_numTopoMainBasinThresholdHa.Value * SquareMetresPerHectare;
            double minimumReachLength = (double)_numTopoMinimumStreamLength.Value;
            int smoothingPasses = _numTopoBoundarySmoothing == null
                ? 2 : (int)_numTopoBoundarySmoothing.Value;
            bool snapBoundaries = _chkTopoSnapBasinRidges == null
                || _chkTopoSnapBasinRidges.Checked;
            bool smoothStreams = _chkTopoSmoothStreams == null
                || _chkTopoSmoothStreams.Checked;
            double pondingMinimumDepth = _numTopoPondingMinimumDepth == null
                ? 0.05 : (double)_numTopoPondingMinimumDepth.Value;
            double pondingMinimumArea = _numTopoPondingMinimumArea == null
                ? 0.0 : (double)_numTopoPondingMinimumArea.Value;
            bool fullPondingExtent = _cmbTopoPondingDisplayMode != null
                && _cmbTopoPondingDisplayMode.SelectedIndex == 1;
            double pondingDisplayDepth = _numTopoPondingDisplayDepth == null
                ? 0.10 : (double)_numTopoPondingDisplayDepth.Value;
            // The thresholds must rise strictly: stream 1 ha, basin 5 ha, main 50 ha passes, but a
            // basin threshold equal to the stream threshold fails because the test uses <=.
            if (basinArea <= streamArea || mainBasinArea <= basinArea)
            {
                SetTopographicStatus("Eşik sırası Alt su yolu < Min. havza < Ana havza olmalıdır.", true);
                return;
            }
            string analysisName = NormalizeHydrologyAnalysisName(
                _txtTopoAnalysisName == null ? "" : _txtTopoAnalysisName.Text);
            if (string.IsNullOrWhiteSpace(analysisName))
            {
                SetTopographicStatus("Analiz adı boş bırakılamaz.", true);
                return;
            }
            // The key is derived after the name has been normalised and checked, so an empty name
            // never reaches key creation.
            string analysisKey = CreateUniqueHydrologyAnalysisKey(analysisName);

            // The cancel flag is reset before each run; BtnTopoFullCancel_Click only sets it, and
            // this handler checks it once the engine returns.
            _cancelTopographicFullAnalysis = false;
            SetTopographicFullBusy(true);
            UpdateTopographicFullProgress(0, "Yüzey hazırlanıyor");
            double effectiveGridSize = requestedGridSize;
            long requestedCells = 0;
            long effectiveCells = 0;
            bool gridWasReduced = false;
            try
            {
                GridHydrologyModel model;
                using (_document.LockDocument())
                using (Transaction transaction = _document.Database.TransactionManager.StartTransaction())
                {
                    TinSurface surface = transaction.GetObject(
                        selectedSurface.Id, OpenMode.ForRead, false) as TinSurface;
                    if (surface == null)
                        throw new InvalidOperationException("Seçilen TIN yüzeyi artık mevcut değil.");
                    Extents3d extents = surface.GeometricExtents;
                    double surfaceWidth = extents.MaxPoint.X - extents.MinPoint.X;
                    double surfaceHeight = extents.MaxPoint.Y - extents.MinPoint.Y;
                    // Cell counts come from the surface's bounding box, not the triangulated area,
                    // so an irregular surface can exceed the budget even when its real area is
                    // small.
                    requestedCells = CalculateRequestedGridCellCount(
                        surfaceWidth, surfaceHeight, requestedGridSize);
                    effectiveGridSize = requestedGridSize;
                    effectiveCells = requestedCells;
                    // An oversized request is re-sized toward TopographicTargetCells, starting
                    // from the requested size. gridWasReduced turns true only when the size
                    // actually grew by more than 0.0001, so the summary mentions the change only
                    // when there was one.
                    if (requestedCells > TopographicMaximumCells)
                    {
                        effectiveGridSize = ComputeGridSizeForCellBudget(
                            surfaceWidth, surfaceHeight, TopographicTargetCells,
                            requestedGridSize);
                        effectiveCells = CalculateRequestedGridCellCount(
                            surfaceWidth, surfaceHeight, effectiveGridSize);
                        gridWasReduced = effectiveGridSize - requestedGridSize > 0.0001;
                    }
                    // If the adjusted grid still exceeds TopographicMaximumCells, the run stops,
                    // and the message suggests the grid size that would fit exactly within that
                    // maximum.
                    if (effectiveCells > TopographicMaximumCells)
                    {
                        double safeGridSize = ComputeGridSizeForCellBudget(
                            surfaceWidth, surfaceHeight, TopographicMaximumCells, effectiveGridSize);
                        throw new InvalidOperationException(string.Format(
                            CultureInfo.CurrentCulture,
                            "Yüzey alanı bu ayarlar için çok büyük. Karelajı en az {0:0.###} m yapın veya yüzeyi sınırlandırın.",
                            safeGridSize));
                    }
                    GridHydrologyOptions options = new GridHydrologyOptions
                    {
                        MinX = extents.MinPoint.X,
                        MinY = extents.MinPoint.Y,
                        MaxX = extents.MaxPoint.X,
                        MaxY = extents.MaxPoint.Y,
                        CellSize = effectiveGridSize,
                        FillDepressions = _chkTopoFillDepressions.Checked,
                        MaximumFillDepth = fillDepth,
                        DetectPonding = detectPonding,
                        MinimumPondingDepth = pondingMinimumDepth,
                        MinimumPondingArea = pondingMinimumArea,
                        UseFullPondingExtent = fullPondingExtent,
                        PondingDisplayDepth = pondingDisplayDepth,
                        StreamThresholdArea = streamArea,
                        BasinThresholdArea = basinArea,
                        MainBasinThresholdArea = mainBasinArea,
                        MinimumStreamLength = minimumReachLength,
                        BoundarySmoothingPasses = smoothingPasses,
                        SnapBasinBoundariesToRidges = snapBoundaries,
                        SmoothStreamGeometry = smoothStreams
                    };
                    // The sampler turns any exception from FindElevationAtXY into null, so points
                    // off the surface become missing cells instead of ending the run. Progress
                    // reports are forwarded to the form's progress display.
                    model = GridHydrologyEngine.Analyze(options, (x, y) =>
                    {
                        try { return surface.FindElevationAtXY(x, y); }
                        catch { return (double?)null; }
                    }, (percent, stage) => UpdateTopographicFullProgress(percent, stage));
                    // The surface is only read here; the commit just closes the transaction
                    // normally before the results are checked and drawn.
                    transaction.Commit();
                }

                // A cancel request is honoured only at this point, so a cancelled run still
                // completes the analysis but draws and registers nothing.
                if (_cancelTopographicFullAnalysis) throw new OperationCanceledException();
                if (model == null || model.ValidCellCount == 0)
                    throw new InvalidOperationException("TIN yüzeyinden geçerli analiz hücresi üretilemedi.");
                if (model.Basins.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Akarsu eşiğini geçen bir drenaj kolu bulunamadı. Akarsu eşiğini veya minimum kol boyunu azaltın.");
                }
                // The count is an estimate of the drawing objects to be created. It counts one
                // object per basin boundary loop, one per visible reach, and one arrow per non-Sub
                // reach (or per Sub reach too when sub-stream arrows are on). Each depression adds
                // its display loops plus 3, plus one for a hatch and one for a spill path longer
                // than one cell. For example, 2 loops with hatch and a 5-cell spill path give
                // 2+3+1+1 = 7.
                int featureEstimate =
                    (_chkTopoDrawBasins.Checked ? model.Basins.Sum(basin => basin.BoundaryLoops.Count) : 0) +
                    (_chkTopoDrawStreams.Checked ? model.VisibleReaches.Count : 0) +
                    (_chkTopoDrawStreams.Checked && _chkTopoDrawFlowArrows.Checked
                        ? model.VisibleReaches.Where(reach => reach.Level != HydrologyHierarchyLevel.Sub
                            || (_chkTopoDrawSubStreamArrows != null && _chkTopoDrawSubStreamArrows.Checked)).Count() : 0) +
                    (detectPonding ? model.Depressions.Sum(depression =>
                        depression.DisplayBoundaryLoops.Count + 3
                        + ((_chkTopoHatchPonding != null && _chkTopoHatchPonding.Checked) ? 1 : 0)
                        + ((_chkTopoDrawSpillPaths != null && _chkTopoDrawSpillPaths.Checked)
                           && depression.OverflowPathCells.Count > 1 ? 1 : 0)) : 0);
                // The check runs before PrepareForNewHydrologyOutput, so an over-limit result
                // leaves any earlier output untouched.
                if (featureEstimate > TopographicMaximumDrawingFeatures)
                {
                    throw new InvalidOperationException(
                        featureEstimate.ToString("N0", CultureInfo.CurrentCulture) +
                        " çizim nesnesi oluşacaktı. DWG performansını korumak için akarsu eşiğini veya karelaj boyunu artırın.");
                }

                PrepareForNewHydrologyOutput(_chkTopoKeepPrevious.Checked);
                DrawTopographicFullResult(model, analysisKey, analysisName);
                // The model is stored only after drawing succeeds; export and infrastructure
                // suggestions read this field.
                _topographicGridResult = model;
                RegisterHydrologyAnalysis(
                    analysisKey,
                    analysisName,
                    selectedSurface.Name,
                    effectiveGridSize,
                    streamArea,
                    basinArea,
                    mainBasinArea,
                    model);
                RefreshTopographicBasinGrid();
                RefreshHydrologyManagerTree();
                // Intersection analysis becomes available only when there are both intersection
                // sources and drawn stream objects.
                if (_btnAnalyzeIntersections != null) _btnAnalyzeIntersections.Enabled = _intersectionSourceIds.Count > 0 && _topoStreamObjectIds.Count > 0;
                UpdateTopographicFullProgress(100, "Tamamlandı");
                string applicationSummary =
                    analysisName + ": " + model.Basins.Count + " havza ve " +
                    model.VisibleReaches.Count + " akış kolu; " + model.Depressions.Count +
                    " potansiyel göllenme alanı oluşturuldu.";
                if (model.MergedBasinCount > 0)
                    applicationSummary += string.Format(
                        CultureInfo.CurrentCulture,
                        " {0} ham alt havzadan {1} adedi mansaba birleştirildi; sonuç {2} havza.",
                        model.RawBasinCount, model.MergedBasinCount, model.Basins.Count);
                // Coverage is covered cells over valid cells, for example 9,500 of 10,000 gives
                // 95.00%; the zero guard avoids dividing by zero.
                double coverage = model.ValidCellCount <= 0 ? 0
                    : 100.0 * model.CoveredCellCount / model.ValidCellCount;
                applicationSummary += string.Format(
                    CultureInfo.CurrentCulture,
                    " TIN kapsaması %{0:0.00} ({1:N0}/{2:N0} hücre).",
                    coverage, model.CoveredCellCount, model.ValidCellCount);
                if (model.RepairedCellCount > 0 || model.SyntheticBasinCount > 0)
                {
                    applicationSummary += string.Format(
                        CultureInfo.CurrentCulture,
                        " {0:N0} sahipsiz hücre tamamlandı; {1} terminal havza tohumu üretildi.",
                        model.RepairedCellCount, model.SyntheticBasinCount);
                }
                if (model.UnassignedCellCountAfterRepair > 0)
                {
                    applicationSummary += string.Format(
                        CultureInfo.CurrentCulture,
                        " UYARI: {0:N0} geçerli hücre hâlâ sınıflandırılamadı.",
                        model.UnassignedCellCountAfterRepair);
                }
                if (gridWasReduced)
                {
                    applicationSummary += string.Format(
                        CultureInfo.CurrentCulture,
                        " Büyük alan nedeniyle karelaj otomatik olarak {0:0.###} m → {1:0.###} m ayarlandı ({2:N0} hücre).",
                        requestedGridSize, effectiveGridSize, effectiveCells);
                }
                SetTopographicStatus(applicationSummary, false);
                // After a successful run the name box gets a fresh HAVZA_ timestamp one second
                // ahead of now, ready for the next analysis.
                if (_txtTopoAnalysisName != null)
                    _txtTopoAnalysisName.Text = "HAVZA_" + DateTime.Now.AddSeconds(1).ToString("yyyyMMdd_HHmmss");
            }
            catch (OperationCanceledException)
            {
                UpdateTopographicFullProgress(0, "İptal edildi");
                SetTopographicStatus("Tüm yüzey drenaj analizi kullanıcı tarafından iptal edildi.", true);
            }
            catch (System.Exception ex)
            {
                UpdateTopographicFullProgress(0, "Hata");
                SetTopographicStatus("Tüm yüzey analizi tamamlanamadı: " + ex.Message, true);
                MessageBox.Show(this, ex.Message, "Tüm Yüzey Drenaj Analizi",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on success, cancel and error alike, so the form always leaves its busy
                // state.
                SetTopographicFullBusy(false);
            }
        }

        private void BtnTopoFullCancel_Click(object sender, EventArgs e)
        {
            // Only raises the flag and updates the label; the running handler decides when to
            // stop.
            _cancelTopographicFullAnalysis = true;
            if (_lblTopoFullProgress != null)
                _lblTopoFullProgress.Text = "İptal ediliyor...";
        }

        private void BtnTopoFullExport_Click(object sender, EventArgs e)
        {
            // Does nothing, without a message, when there is no stored model or no basin rows to
            // write.
            if (_topographicGridResult == null || _gridTopoBasins.Rows.Count == 0)
                return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Topoğrafik havza sonuçlarını kaydet";
                dialog.Filter = "CSV dosyası (*.csv)|*.csv";
                dialog.DefaultExt = "csv";
                dialog.AddExtension = true;
                dialog.FileName = "Topografik_Havza_" +
                    DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The file is overwritten rather than appended, and written as UTF-8 with a
                    // byte-order mark so the Turkish characters keep their encoding.
                    using (StreamWriter writer = new StreamWriter(
                        dialog.FileName, false, new UTF8Encoding(true)))
                    {
                        // The basin, ponding and infrastructure grids are written as three titled
                        // sections with blank lines between them, in that order.
                        writer.WriteLine("TOPOĞRAFİK ALT HAVZALAR");
                        WriteGridAsCsv(writer, _gridTopoBasins);
                        writer.WriteLine();
                        writer.WriteLine("POTANSİYEL GÖLLENME ALANLARI");
                        WriteGridAsCsv(writer, _gridTopoPonding);
                        writer.WriteLine();
                        writer.WriteLine("ALTYAPI ÖN GÜZERGÂHLARI");
                        WriteGridAsCsv(writer, _gridTopoInfrastructure);
                    }
                    SetTopographicStatus("Topoğrafik sonuçlar CSV dosyasına kaydedildi.", false);
                }
                catch (System.Exception ex)
                {
                    SetTopographicStatus("CSV kaydedilemedi: " + ex.Message, true);
                }
            }
        }

        private void BtnTopoTransferToNetwork_Click(object sender, EventArgs e)
        {
            // Only boundary objects still alive in the drawing are taken, ordered by their basin
            // Id, so erased outlines are skipped and the resulting order does not depend on
            // dictionary order.
            ObjectId[] candidateIds = _topoTransferBasins
                .Where(pair => DbHandleUtils.IsLiveObjectId(pair.Key))
                .OrderBy(pair => pair.Value.Id)
                .Select(pair => pair.Key)
                .ToArray();
            if (candidateIds.Length == 0)
            {
                SetTopographicStatus("Şebekeye aktarılabilecek alt havza sınırı bulunamadı.", true);
                return;
            }

            // The transferred outlines replace the existing boundary selection instead of being
            // added to it.
            _boundaryIds.Clear();
            _boundaryIds.AddRange(candidateIds);
            _lblBoundaries.Text = candidateIds.Length + " topoğrafik alt havza";
            // Catchments and areas are recalculated only when nodes are already selected;
            // otherwise the boundaries just wait for a node selection.
            if (_selectedNodeHandles.Count > 0)
            {
                LoadCatchments();
                RecalculateAreasAndRefresh();
            }
            if (_analysisModeTabs != null)
                _analysisModeTabs.SelectedIndex = 0;
            SetStatus(candidateIds.Length + " topoğrafik alt havza şebeke analizine aktarıldı. Bağlı bacaları Havza Sınırları sekmesinden kontrol edin.", false);
        }

        private void BtnTopoSuggestInfrastructure_Click(object sender, EventArgs e)
        {
            if (!EnsureDocument()) return;
            if (_topographicGridResult == null) return;
            try
            {
                // The first call builds suggestions from the model and fills the grid. Later calls
                // keep the existing list and only copy the user's checkbox choices back into it.
                if (_topographicGridResult.InfrastructureSuggestions.Count == 0)
                {
                    BuildInfrastructureSuggestions(_topographicGridResult);
                    RefreshInfrastructureSuggestionGrid();
                }
                else
                {
                    ReadInfrastructureSuggestionSelections();
                }
                // Only selected items with at least two path cells are counted; ponding links
                // count as two objects and the other kinds as one.
                int estimatedFeatures = _topographicGridResult.InfrastructureSuggestions
                    .Where(item => item.Selected && item.PathCells.Count > 1)
                    .Sum(item => item.Kind.StartsWith("Göllenme", StringComparison.OrdinalIgnoreCase) ? 2 : 1);
                if (estimatedFeatures > 25000)
                {
                    throw new InvalidOperationException(
                        estimatedFeatures.ToString("N0", CultureInfo.CurrentCulture) +
                        " öneri nesnesi oluşacaktı. DWG performansı için eşik alanlarını artırın.");
                }
                DrawInfrastructureSuggestions(_topographicGridResult);
                // The grid sits on a TabPage inside a TabControl, so its parent's parent is used
                // to bring the suggestion tab into view.
                TabControl suggestionTabs = _gridTopoInfrastructure != null && _gridTopoInfrastructure.Parent != null
                    ? _gridTopoInfrastructure.Parent.Parent as TabControl : null;
                if (suggestionTabs != null)
                    suggestionTabs.SelectedTab = _gridTopoInfrastructure.Parent as TabPage;
                int selectedCount = _topographicGridResult.InfrastructureSuggestions.Count(item => item.Selected);
                SetTopographicStatus(selectedCount + " altyapı ön güzergâhı ayrı öneri katmanlarında çizildi. Boru çapı ve akar kotu için hidrolik tasarım yapılmalıdır.", false);
            }
            catch (System.Exception ex)
            {
                SetTopographicStatus("Altyapı ön güzergâhı oluşturulamadı: " + ex.Message, true);
                MessageBox.Show(this, ex.Message, "Havzaya Uygun Altyapı Önerisi",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Rebuilds the suggestion list from scratch: reaches first, then depression overflow
        /// paths, numbered 1, 2, 3… across both groups. Skipped paths use no number, so Ids stay
        /// without gaps.
        /// </summary>
        private static void BuildInfrastructureSuggestions(GridHydrologyModel model)
        {
            model.InfrastructureSuggestions.Clear();
            int nextId = 1;
            // The hierarchy level picks the wording: Main becomes a main-collector candidate,
            // Normal a collector, and anything else a secondary line.
            foreach (GridHydrologyReach reach in model.VisibleReaches.OrderBy(item => item.Id))
            {
                // A path needs at least two cells to have a length and a start and end elevation.
                if (reach.PathCells.Count < 2) continue;
                HydrologyInfrastructureSuggestion suggestion = new HydrologyInfrastructureSuggestion
                {
                    Id = nextId++,
                    Kind = reach.Level == HydrologyHierarchyLevel.Main
                        ? "Ana kolektör adayı"
                        : (reach.Level == HydrologyHierarchyLevel.Normal ? "Toplayıcı hat adayı" : "Tali hat adayı"),
                    Source = "KOL-" + reach.Id,
                    Target = reach.NextReachId > 0 ? "KOL-" + reach.NextReachId : "Yüzey çıkışı",
                    BasinId = reach.Id,
                    ReachId = reach.Id,
                    DrainageArea = reach.DrainageArea,
                    Length = CalculateGridPathLength(model, reach.PathCells),
                    StartElevation = model.Elevation[reach.PathCells[0]],
                    EndElevation = model.Elevation[reach.PathCells[reach.PathCells.Count - 1]],
                    Note = "Doğal akış omurgasına göre ön güzergâh; baca aralığı, örtü ve akar kotu ayrıca tasarlanır."
                };
                suggestion.PathCells.AddRange(reach.PathCells);
                model.InfrastructureSuggestions.Add(suggestion);
            }
            foreach (GridHydrologyDepression depression in model.Depressions.OrderBy(item => item.Id))
            {
                if (depression.OverflowPathCells.Count < 2) continue;
                int targetReachId = 0;
                foreach (int cell in depression.OverflowPathCells)
                {
                    if (cell >= 0 && cell < model.ReachByCell.Length && model.ReachByCell[cell] > 0)
                    {
                        targetReachId = model.ReachByCell[cell];
                        break;
                    }
                }
                int start = depression.OverflowPathCells[0];
                int end = depression.OverflowPathCells[depression.OverflowPathCells.Count - 1];
                // With a 0.01 tolerance, start 102.40 and end 102.45 count as rising toward the
                // target, while an end of 102.41 does not; a rising path gets the note about deep
                // excavation or pumping.
                bool upstream = model.Elevation[end] > model.Elevation[start] + 0.01;
                HydrologyInfrastructureSuggestion suggestion = new HydrologyInfrastructureSuggestion
                {
                    Id = nextId++,
                    Kind = "Göllenme bağlantısı",
                    Source = "GOL-" + depression.Id,
                    Target = targetReachId > 0 ? "KOL-" + targetReachId : "Taşma noktası",
                    BasinId = depression.BasinId,
                    ReachId = targetReachId,
                    DrainageArea = FindBasinDrainageArea(model, depression.BasinId),
                    Length = CalculateGridPathLength(model, depression.OverflowPathCells),
                    StartElevation = model.Elevation[start],
                    EndElevation = model.Elevation[end],
                    Note = upstream
                        ? "Yüzey kotu hedefe doğru yükseliyor; cazibeli hat için derin kazı veya terfi gereksinimi kontrol edilmelidir."
                        : "Düşük noktadan alıcı kola ön bağlantı; giriş yapısı ve kapasite ayrıca tasarlanır."
                };
                suggestion.PathCells.AddRange(depression.OverflowPathCells);
                model.InfrastructureSuggestions.Add(suggestion);
            }
        }

        /// <summary>
        /// Returns 0 when no basin has the given Id, so suggestions for unmatched depressions show
        /// zero drainage area.
        /// </summary>
        private static double FindBasinDrainageArea(GridHydrologyModel model, int basinId)
        {
            GridHydrologyBasin basin = model.Basins.FirstOrDefault(item => item.Id == basinId);
            return basin == null ? 0.0 : basin.DrainageArea;
        }

        /// <summary>
        /// Adds the straight distances between consecutive cell centres, for example centres (0,0),
        /// (5,0), (10,5) give 5 + 7.07 = 12.07. A null path or a single cell gives 0.
        /// </summary>
        private static double CalculateGridPathLength(GridHydrologyModel model, IList<int> pathCells)
        {
            double length = 0.0;
            if (pathCells == null) return length;
            for (int index = 1; index < pathCells.Count; index++)
            {
                Point2d previous = model.CellCenter(pathCells[index - 1]);
                Point2d current = model.CellCenter(pathCells[index]);
                length += previous.GetDistanceTo(current);
            }
            return length;
        }

        /// <summary>
        /// Rows are cleared even when there is no model, so the grid never shows suggestions from
        /// an earlier analysis.
        /// </summary>
        private void RefreshInfrastructureSuggestionGrid()
        {
            if (_gridTopoInfrastructure == null) return;
            _gridTopoInfrastructure.Rows.Clear();
            if (_topographicGridResult == null) return;
            // Rows are added in Id order, which is also the list order made by
            // BuildInfrastructureSuggestions; ReadInfrastructureSuggestionSelections depends on
            // that match.
            foreach (HydrologyInfrastructureSuggestion item in _topographicGridResult.InfrastructureSuggestions.OrderBy(value => value.Id))
            {
                _gridTopoInfrastructure.Rows.Add(
                    item.Selected, "ONR-" + item.Id, item.Kind, item.Source, item.Target,
                    FormatNumber(item.DrainageArea), FormatNumber(item.Length),
                    FormatNumber(item.StartElevation), FormatNumber(item.EndElevation), item.Note);
            }
        }

        private void ReadInfrastructureSuggestionSelections()
        {
            if (_gridTopoInfrastructure == null || _topographicGridResult == null) return;
            // EndEdit commits a checkbox that is still being edited, so the last click is read.
            _gridTopoInfrastructure.EndEdit();
            // Rows and suggestions are paired by position, and the smaller count keeps a shorter
            // grid or list from causing an out-of-range index.
            int count = Math.Min(_gridTopoInfrastructure.Rows.Count,
                _topographicGridResult.InfrastructureSuggestions.Count);
            for (int index = 0; index < count; index++)
            {
                var value = _gridTopoInfrastructure.Rows[index].Cells["Selected"].Value;
                bool selected;
                // A null value converts to false, while a value that cannot be converted leaves
                // the suggestion selected.
                try { selected = Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
                catch { selected = true; }
                _topographicGridResult.InfrastructureSuggestions[index].Selected = selected;
            }
        }
    }
}
