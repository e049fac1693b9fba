/*
 * Drives the topographic catchment tab of the analysis form and builds the catchment assignment
 * grid. A TIN surface chosen in the combo box feeds ApplyAutomaticTopographicDefaults, which sizes
 * grid spacing and flow thresholds from the surface's plan extents and writes them into the
 * numeric and check controls. The user then picks an outlet point, which is dropped onto the
 * surface and kept in _topoOutletPoint. The waterdrop and catchment buttons both need a surface
 * and that point. Waterdrop paths are created directly through the surface analysis API, while the
 * catchment runs as a Civil 3D command sent to the command line, with the form hidden until a
 * document command event brings it back.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;

namespace _valmeTia
{
    internal sealed partial class HavzaAnaliziForm : Form
    {
        // ------------------------------------------------------------
        // Topoğrafik havza
        // ------------------------------------------------------------
        private DataGridView CreateCatchmentGrid()
        {
            // Starts from the shared look of CreateBaseGrid, then switches to EditOnEnter so a
            // single click on the node cell opens its drop-down instead of first selecting the
            // row.
            DataGridView grid = CreateBaseGrid();
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            // The handle column stays hidden; it carries per-row data alongside the visible name
            // and area columns without showing it to the user.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "BoundaryHandle", HeaderText = "Handle", Visible = false });
            grid.Columns.Add(CreateTextColumn("BoundaryName", "Havza", 100, true));
            grid.Columns.Add(CreateTextColumn("BoundaryArea", "Alan (m²)", 125, true));
            // Only this combo box column is left editable; every text column here is created
            // read-only, so node assignment is the single user edit in the grid.
            grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "AssignedNode",
                HeaderText = "Bağlı Baca",
                Width = 260,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton
            });
            grid.Columns.Add(CreateTextColumn("AssignmentNote", "Atama Notu", 430, true));
            grid.CellValueChanged += GridCatchments_CellValueChanged;
            // A combo box change normally stays uncommitted until the cell loses focus; committing
            // as soon as the cell turns dirty makes CellValueChanged fire the moment an item is
            // picked, so the handler sees the new node at once.
            grid.CurrentCellDirtyStateChanged += (a, b) =>
            {
                if (grid.IsCurrentCellDirty)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.CellDoubleClick += GridCatchments_CellDoubleClick;
            // An empty handler marks DataError as handled, so a value the combo box cannot show,
            // such as a node no longer in its item list, does not raise the default error dialog.
            grid.DataError += (a, b) => { };
            return grid;
        }

        private static DataGridView CreateBaseGrid()
        {
            // Shared setup: full-row single selection, no user-added or deleted rows, no row
            // headers, and a fixed 48-pixel header height with wrapping so long header text can
            // span two lines.
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = true,
                AllowUserToResizeColumns = true,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 48,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    Alignment = DataGridViewContentAlignment.MiddleCenter,
                    WrapMode = DataGridViewTriState.True
                },
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.Fixed3D
            };
        }

        /// <summary>
        /// Automatic sort mode lets a header click sort by this column; readOnly decides whether
        /// the user can type into its cells.
        /// </summary>
        private static DataGridViewTextBoxColumn CreateTextColumn(string name, string header, int width, bool readOnly)
        {
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.Automatic
            };
        }

        /// <summary>
        /// Two-state check box column that stays editable, with the same header-click sorting as
        /// the text columns.
        /// </summary>
        private static DataGridViewCheckBoxColumn CreateCheckColumn(string name, string header, int width)
        {
            return new DataGridViewCheckBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                ReadOnly = false,
                SortMode = DataGridViewColumnSortMode.Automatic,
                ThreeState = false
            };
        }

        /// <summary>
        /// Null when the combo box is not built yet or its selection is not a
        /// TopographicSurfaceChoice, so callers check for null before using the id.
        /// </summary>
        private TopographicSurfaceChoice SelectedTopographicSurface =>
            _cmbTopoSurface == null ? null : _cmbTopoSurface.SelectedItem as TopographicSurfaceChoice;

        private void ApplyAutomaticTopographicDefaults(bool showInformationDialog)
        {
            // The flag is raised while defaults are being written, so a re-entrant call, for
            // example from a control change event raised by those writes, returns here instead of
            // recursing.
            if (_applyingTopographicAutoDefaults || _document == null)
                return;

            TopographicSurfaceChoice choice = SelectedTopographicSurface;
            if (choice == null || choice.Id.IsNull)
                return;

            try
            {
                _applyingTopographicAutoDefaults = true;
                TopographicAutomaticDefaults defaults;
                // The surface is only read; a missing or non-TIN object returns early, the finally
                // block still clears the flag, and the controls stay unchanged.
                using (Transaction transaction = _document.Database.TransactionManager.StartTransaction())
                {
                    TinSurface surface = transaction.GetObject(choice.Id, OpenMode.ForRead) as TinSurface;
                    if (surface == null)
                        return;

                    Extents3d extents = surface.GeometricExtents;
                    defaults = CreateAutomaticTopographicDefaults(extents);
                    transaction.Commit();
                }

                // SetNumericValue clamps each value into the control's own Minimum and Maximum, so
                // a computed default outside a control's range is shown at the nearest bound
                // rather than throwing.
                SetNumericValue(_numTopoGridSize, defaults.GridSize);
                SetNumericValue(_numTopoFillDepth, defaults.FillDepth);
                SetNumericValue(_numTopoStreamThresholdHa, defaults.StreamThresholdHectares);
                SetNumericValue(_numTopoBasinThresholdHa, defaults.MinimumBasinHectares);
                SetNumericValue(_numTopoMainBasinThresholdHa, defaults.MainBasinHectares);
                SetNumericValue(_numTopoMinimumStreamLength, defaults.MinimumStreamLength);
                SetNumericValue(_numTopoBoundarySmoothing, defaults.BoundarySmoothing);

                // Filling, drawing, colouring, ridge snapping and stream smoothing are always
                // switched on; only flow arrows and the three ponding options depend on the size
                // of the surface.
                if (_chkTopoFillDepressions != null) _chkTopoFillDepressions.Checked = true;
                if (_chkTopoDrawBasins != null) _chkTopoDrawBasins.Checked = true;
                if (_chkTopoDrawStreams != null) _chkTopoDrawStreams.Checked = true;
                if (_chkTopoColorBasins != null) _chkTopoColorBasins.Checked = true;
                if (_chkTopoSnapBasinRidges != null) _chkTopoSnapBasinRidges.Checked = true;
                if (_chkTopoSmoothStreams != null) _chkTopoSmoothStreams.Checked = true;
                if (_chkTopoDrawFlowArrows != null) _chkTopoDrawFlowArrows.Checked = defaults.DrawFlowArrows;

                // Sub-stream arrows are always reset to off. Ponding, its hatch and spill paths
                // share the single DrawPonding flag, which is true below 1000 ha.
                if (_chkTopoDrawSubStreamArrows != null) _chkTopoDrawSubStreamArrows.Checked = false;
                if (_chkTopoDrawPonding != null) _chkTopoDrawPonding.Checked = defaults.DrawPonding;
                if (_chkTopoHatchPonding != null) _chkTopoHatchPonding.Checked = defaults.DrawPonding;
                if (_chkTopoDrawSpillPaths != null) _chkTopoDrawSpillPaths.Checked = defaults.DrawPonding;

                // The estimated cell count comes from the plan width, height and chosen grid size,
                // and is only shown in the information dialog.
                long requestedCells = CalculateRequestedGridCellCount(defaults.Width, defaults.Height, defaults.GridSize);
                string areaText = FormatAutomaticArea(defaults.ApproximateAreaSquareMetres);
                string automaticMessage = string.Format(CultureInfo.CurrentCulture,
                    "Yüzeye göre otomatik varsayılanlar: {0} ({1}) | Karelaj {2:0.###} m | Alt su yolu {3:0.###} ha | Min. havza {4:0.###} ha | Ana havza {5:0.###} ha | Min. kol {6:0.###} m.",
                    areaText,
                    defaults.ScaleName,
                    defaults.GridSize,
                    defaults.StreamThresholdHectares,
                    defaults.MinimumBasinHectares,
                    defaults.MainBasinHectares,
                    defaults.MinimumStreamLength);
                // Kept so LoadTopographicSurfaces can show this text instead of its plain count
                // message after a reload.
                _lastTopographicAutoDefaultsMessage = automaticMessage;
                if (_lblTopoAutoDefaults != null) _lblTopoAutoDefaults.Text = automaticMessage;
                SetTopographicStatus(automaticMessage, false);

                // The label and status are updated on every successful call; the modal dialog
                // appears only when the caller asks for it.
                if (showInformationDialog)
                {
                    string message = string.Format(CultureInfo.CurrentCulture,
                        "Seçilen TIN yüzeyi için alan büyüklüğüne göre varsayılanlar otomatik ayarlandı.\n\n" +
                        "Yaklaşık plan alanı: {0}\n" +
                        "Yüzey boyutu: {1:0.###} m × {2:0.###} m\n" +
                        "Ölçek sınıfı: {3}\n\n" +
                        "Karelaj: {4:0.###} m\n" +
                        "Azami dolgu: {5:0.###} m\n" +
                        "Alt su yolu: {6:0.###} ha\n" +
                        "Minimum havza: {7:0.###} ha\n" +
                        "Ana havza: {8:0.###} ha\n" +
                        "Minimum kol: {9:0.###} m\n" +
                        "Sınır yumuşatma: {10}\n" +
                        "Tahmini grid hücresi: {11:N0}\n\n" +
                        "Bunlar başlangıç değerleridir; analizden önce istediğiniz parametreyi değiştirebilirsiniz.",
                        areaText,
                        defaults.Width,
                        defaults.Height,
                        defaults.ScaleName,
                        defaults.GridSize,
                        defaults.FillDepth,
                        defaults.StreamThresholdHectares,
                        defaults.MinimumBasinHectares,
                        defaults.MainBasinHectares,
                        defaults.MinimumStreamLength,
                        defaults.BoundarySmoothing,
                        requestedCells);

                    MessageBox.Show(this, message,
                        "Yüzeye Göre Otomatik Havza Ayarları",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure, from reading the surface to showing the dialog, clears the stored
                // message and shows a warning, while numeric controls keep whatever values were
                // already written before the exception.
                string warningMessage = "Yüzeye göre otomatik varsayılanlar hesaplanamadı: " + ex.Message;
                _lastTopographicAutoDefaultsMessage = string.Empty;
                if (_lblTopoAutoDefaults != null) _lblTopoAutoDefaults.Text = warningMessage;
                SetTopographicStatus(warningMessage, true);
            }
            finally
            {
                // Runs on the early return as well, so the guard never stays raised.
                _applyingTopographicAutoDefaults = false;
            }
        }

        private static TopographicAutomaticDefaults CreateAutomaticTopographicDefaults(Extents3d extents)
        {
            // Each side is floored at 1 m so a degenerate or single-point extent still yields a
            // positive area, and the square roots below never see zero.
            double width = Math.Max(1.0, extents.MaxPoint.X - extents.MinPoint.X);
            double height = Math.Max(1.0, extents.MaxPoint.Y - extents.MinPoint.Y);
            double areaSquareMetres = Math.Max(1.0, width * height);
            double areaHectares = areaSquareMetres / SquareMetresPerHectare;

            // Yüzey alanının karekökü, küçük ve büyük sahaları aynı ölçek
            // düzenine almak için temel referans büyüklüktür. Hedef grid sayısı
            // yaklaşık 1.600.000 hücre olarak seçilir.
            double rawGrid = Math.Sqrt(areaSquareMetres / 1600000.0);
            // Worked example: 400,000,000 m² gives √250 ≈ 15.81 m, which NiceGridSize rounds up to
            // 20 m; 1,000,000 m² gives about 0.79 m, raised to the 1 m floor.
            double gridSize = NiceGridSize(Math.Max(1.0, rawGrid));

            // Akış eşikleri katı değer değil, başlangıç öneridir.
            double streamThreshold = Math.Max(0.05, areaHectares * 0.01);
            // Each threshold is the larger of four times the one below it and a fixed share of the
            // whole area. For 100 ha: stream max(0.05, 1) = 1 ha, minimum basin max(4, 5) = 5 ha,
            // main basin max(20, 25) = 25 ha.
            double minimumBasin = Math.Max(streamThreshold * 4.0, areaHectares * 0.05);
            double mainBasin = Math.Max(minimumBasin * 4.0, areaHectares * 0.25);
            // The 85 % cap applies only above 0.1 ha. For 0.2 ha the main basin would be 0.8 ha,
            // the cap gives 0.17 ha, which is not above the 0.2 ha minimum basin, so it becomes
            // 0.3 ha. At or below 0.1 ha no cap is used and the main basin can exceed the whole
            // surface.
            if (areaHectares > 0.1)
            {
                mainBasin = Math.Min(mainBasin, areaHectares * 0.85);
                if (mainBasin <= minimumBasin) mainBasin = minimumBasin * 1.5;
            }
            // Rounding is always upward; the re-applied ratios (minimum basin at least twice the
            // stream threshold, main basin at least 1.5 times the minimum) keep the three values
            // ordered after rounding.
            streamThreshold = RoundHydrologyHectares(streamThreshold);
            minimumBasin = RoundHydrologyHectares(Math.Max(minimumBasin, streamThreshold * 2.0));
            mainBasin = RoundHydrologyHectares(Math.Max(mainBasin, minimumBasin * 1.5));

            // Two percent of the square root of the area, kept between 5 m and 1000 m and rounded
            // up to a multiple of 5. For 90,000 m²: √ = 300, 300 × 0.02 = 6, rounded up to 10 m.
            double minimumStreamLength = Math.Sqrt(areaSquareMetres) * 0.02;
            minimumStreamLength = Math.Max(5.0, Math.Min(1000.0, minimumStreamLength));
            minimumStreamLength = Math.Ceiling(minimumStreamLength / 5.0) * 5.0;

            string scaleName;
            // Bands are half-open: exactly 50 ha falls into the second band, and 25000 ha or more
            // is the largest class.
            if (areaHectares < 50.0) scaleName = "Çok küçük / detaylı saha";
            else if (areaHectares < 250.0) scaleName = "Küçük saha";
            else if (areaHectares < 2500.0) scaleName = "Orta saha";
            else if (areaHectares < 25000.0) scaleName = "Büyük saha";
            else scaleName = "Çok büyük / bölgesel saha";

            // Besides the scale name, the size thresholds pick a 1 m fill depth from 25000 ha up,
            // smoothing level 1 under 50 ha, flow arrows under 2500 ha and ponding under 1000 ha.
            return new TopographicAutomaticDefaults
            {
                ScaleName = scaleName,
                ApproximateAreaSquareMetres = areaSquareMetres,
                ApproximateAreaHectares = areaHectares,
                Width = width,
                Height = height,
                GridSize = gridSize,
                FillDepth = areaHectares >= 25000.0 ? 1.0 : 0.5,
                StreamThresholdHectares = streamThreshold,
                MinimumBasinHectares = minimumBasin,
                MainBasinHectares = mainBasin,
                MinimumStreamLength = minimumStreamLength,
                BoundarySmoothing = areaHectares < 50.0 ? 1 : 2,
                DrawFlowArrows = areaHectares < 2500.0,
                DrawPonding = areaHectares < 1000.0
            };
        }

        /// <summary>
        /// Returns the first step not smaller than the raw size, so the result rounds up. For 15.81
        /// the first step reaching it is 20.
        /// </summary>
        private static double NiceGridSize(double rawGrid)
        {
            // Temiz, şantiye/mühendislik formlarında okunaklı grid dizisi.
            double[] steps = new double[]
            {
                1, 2, 2.5, 5, 7.5, 10, 15, 20, 25, 30, 40, 50,
                75, 100, 150, 200, 250, 300, 400, 500, 750, 1000,
                1500, 2000, 5000
            };

            for (int i = 0; i < steps.Length; i++)
            {
                // The small tolerance lets a value that is a step plus floating-point noise, such
                // as 2.5000000001, still land on that step instead of the next one.
                if (rawGrid <= steps[i] + 1e-7)
                    return steps[i];
            }

            // Values above 2000 and up to 5000 map to 5000 in the loop; anything larger also falls
            // back to 5000, the coarsest size offered.
            return 5000.0;
        }

        private static double RoundHydrologyHectares(double value)
        {
            // Rounds up with a precision that grows coarser as the value grows: 0.123 → 0.13, 3.21
            // → 3.3, 42.1 → 43, 512 → 515, 1010 → 1025.
            if (value < 1.0) return Math.Ceiling(value * 100.0) / 100.0;
            if (value < 10.0) return Math.Ceiling(value * 10.0) / 10.0;
            if (value < 100.0) return Math.Ceiling(value);
            if (value < 1000.0) return Math.Ceiling(value / 5.0) * 5.0;
            return Math.Ceiling(value / 25.0) * 25.0;
        }

        private static void SetNumericValue(NumericUpDown control, double value)
        {
            if (control == null) return;
            decimal converted;
            try
            {
                // Convert.ToDecimal throws for NaN, infinities and doubles beyond the decimal
                // range; those fall back to the control's minimum.
                converted = Convert.ToDecimal(value);
            }
            catch
            {
                converted = control.Minimum;
            }

            // Clamping before assignment matters because NumericUpDown.Value throws when given a
            // value outside Minimum to Maximum.
            if (converted < control.Minimum) converted = control.Minimum;
            if (converted > control.Maximum) converted = control.Maximum;
            control.Value = converted;
        }

        /// <summary>
        /// Picks the largest unit the value reaches: from 1,000,000 m² up as km², then hectares
        /// from SquareMetresPerHectare upward, otherwise m², each with up to three decimals.
        /// </summary>
        private static string FormatAutomaticArea(double squareMetres)
        {
            if (squareMetres >= 1000000.0)
            {
                return (squareMetres / 1000000.0).ToString("0.###", CultureInfo.CurrentCulture) + " km²";
            }

            if (squareMetres >= SquareMetresPerHectare)
            {
                return (squareMetres / SquareMetresPerHectare).ToString("0.###", CultureInfo.CurrentCulture) + " ha";
            }

            return squareMetres.ToString("0.###", CultureInfo.CurrentCulture) + " m²";
        }

        private void LoadTopographicSurfaces()
        {
            if (_cmbTopoSurface == null || _document == null) return;
            // The previous selection is remembered by name, not id, and matched case-insensitively
            // after the list is rebuilt.
            string previousName = SelectedTopographicSurface == null ? "" : SelectedTopographicSurface.Name;
            // The flag stays raised until the finally block, covering the moment SelectedIndex is
            // set below.
            _loadingTopographicSurfaces = true;
            // Cleared before the reload so that only a message written during this reload, such as
            // one from ApplyAutomaticTopographicDefaults, is shown afterwards instead of the
            // surface count.
            _lastTopographicAutoDefaultsMessage = string.Empty;
            // BeginUpdate suppresses repainting while items are cleared and re-added; every return
            // inside the try still reaches EndUpdate in the finally block.
            _cmbTopoSurface.BeginUpdate();
            try
            {
                _cmbTopoSurface.Items.Clear();
                CivilDocument civilDocument = CivilApplication.ActiveDocument;
                if (civilDocument == null)
                {
                    SetTopographicStatus("Aktif Civil 3D belgesi bulunamadı.", true);
                    return;
                }

                using (Transaction transaction = _document.Database.TransactionManager.StartTransaction())
                {
                    // Every surface id is opened, but only TIN surfaces become choices; other
                    // surface types are skipped.
                    foreach (ObjectId id in civilDocument.GetSurfaceIds())
                    {
                        TinSurface surface = transaction.GetObject(id, OpenMode.ForRead) as TinSurface;
                        if (surface == null) continue; // yalnızca TIN yüzeyleri
                        _cmbTopoSurface.Items.Add(new TopographicSurfaceChoice
                        {
                            Id = id,
                            Name = surface.Name
                        });
                    }
                    transaction.Commit();
                }

                if (_cmbTopoSurface.Items.Count == 0)
                {
                    SetTopographicStatus("Çizimde kullanılabilir TIN yüzeyi bulunamadı.", true);
                    return;
                }

                int selectedIndex = -1;
                for (int i = 0; i < _cmbTopoSurface.Items.Count; i++)
                {
                    TopographicSurfaceChoice item = _cmbTopoSurface.Items[i] as TopographicSurfaceChoice;
                    if (item != null && string.Equals(item.Name, previousName, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }

                // Falls back to the first surface when the earlier name is gone or nothing was
                // selected before.
                _cmbTopoSurface.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
                if (string.IsNullOrWhiteSpace(_lastTopographicAutoDefaultsMessage))
                {
                    SetTopographicStatus(_cmbTopoSurface.Items.Count + " TIN yüzeyi bulundu. Çıkış noktasını seçin.", false);
                }
                else
                {
                    SetTopographicStatus(_lastTopographicAutoDefaultsMessage, false);
                }
            }
            catch (Exception ex)
            {
                // On failure the list may be partly filled; the finally block still ends the
                // update, lowers the flag and rebuilds the info grid.
                SetTopographicStatus("TIN yüzeyleri okunamadı: " + ex.Message, true);
            }
            finally
            {
                _cmbTopoSurface.EndUpdate();
                _loadingTopographicSurfaces = false;
                RefreshTopographicInfo();
            }
        }

        private void BtnTopoRefresh_Click(object sender, EventArgs e)
        {
            // The outlet is dropped on refresh because it was checked against a surface that may
            // no longer be listed or selected.
            _topoOutletPoint = null;
            if (_lblTopoOutlet != null) _lblTopoOutlet.Text = "Seçilmedi";
            LoadTopographicSurfaces();
        }

        private void BtnTopoPickOutlet_Click(object sender, EventArgs e)
        {
            if (!EnsureDocument()) return;
            TopographicSurfaceChoice choice = SelectedTopographicSurface;
            if (choice == null || choice.Id.IsNull)
            {
                SetTopographicStatus("Önce bir TIN yüzeyi seçin.", true);
                return;
            }

            // The form is hidden while the user picks in the drawing and restored in the finally
            // block, whether the pick succeeds, is cancelled or throws.
            HideForCadInput();
            try
            {
                PromptPointOptions options = new PromptPointOptions("\nTopoğrafik havzanın çıkış noktasını yüzey üzerinde seçin: ");
                PromptPointResult result = _document.Editor.GetPoint(options);
                // Cancel or any non-OK status leaves an earlier outlet untouched; the finally
                // block still runs.
                if (result.Status != PromptStatus.OK) return;
                // GetPoint returns coordinates in the current UCS; transforming by the UCS matrix
                // gives world coordinates, which the surface queries use.
                Point3d picked = result.Value.TransformBy(_document.Editor.CurrentUserCoordinateSystem);

                double elevation;
                using (Transaction transaction = _document.Database.TransactionManager.StartTransaction())
                {
                    TinSurface surface = transaction.GetObject(choice.Id, OpenMode.ForRead) as TinSurface;
                    if (surface == null) throw new InvalidOperationException("Seçilen TIN yüzeyi artık mevcut değil.");
                    // A point outside the TIN makes this lookup throw, which lands in the catch
                    // and clears the outlet.
                    elevation = surface.FindElevationAtXY(picked.X, picked.Y);
                    transaction.Commit();
                }

                // The stored Z is the surface elevation, not the picked Z, so the outlet sits on
                // the TIN.
                _topoOutletPoint = new Point3d(picked.X, picked.Y, elevation);
                _lblTopoOutlet.Text = string.Format(CultureInfo.CurrentCulture,
                    "X={0:0.###}  Y={1:0.###}  Z={2:0.###}", picked.X, picked.Y, elevation);
                SetTopographicStatus("Çıkış noktası yüzey üzerinde doğrulandı. Önce su akış yolunu kontrol edebilirsiniz.", false);
            }
            catch (Exception ex)
            {
                _topoOutletPoint = null;
                _lblTopoOutlet.Text = "Seçilmedi";
                SetTopographicStatus("Nokta seçilen TIN yüzeyinin dışında veya yüzey okunamadı: " + ex.Message, true);
            }
            finally
            {
                RestoreAfterCadInput();
                // Tab index 1 is reselected on every outcome, the same tab
                // FinishTopographicNativeCommand returns to.
                if (_analysisModeTabs != null) _analysisModeTabs.SelectedIndex = 1;
                RefreshTopographicInfo();
            }
        }

        private void BtnTopoWaterdrop_Click(object sender, EventArgs e)
        {
            // EnsureTopographicInputs guarantees a surface choice and an outlet, so the Value read
            // below cannot throw.
            if (!EnsureTopographicInputs()) return;
            TopographicSurfaceChoice choice = SelectedTopographicSurface;
            Point3d outlet = _topoOutletPoint.Value;
            try
            {
                int created = 0;
                // Writing new entities from the form needs the document lock; the lock and
                // transaction are released in reverse order of acquisition.
                using (_document.LockDocument())
                using (Transaction transaction = _document.Database.TransactionManager.StartTransaction())
                {
                    TinSurface surface = transaction.GetObject(choice.Id, OpenMode.ForRead) as TinSurface;
                    if (surface == null) throw new InvalidOperationException("Seçilen TIN yüzeyi artık mevcut değil.");
                    // The waterdrop is traced from the outlet's plan position only; Z is not
                    // passed. The returned ids name new 3D polylines in the drawing.
                    ObjectIdCollection ids = surface.Analysis.CreateWaterdrop(new Point2d(outlet.X, outlet.Y), WaterdropObjectType.Polyline3D);
                    foreach (ObjectId id in ids)
                    {
                        if (id.IsNull) continue;
                        // Ids accumulate across clicks, so the count shown in the info grid is the
                        // running total, not the number from this click.
                        _topoWaterdropIds.Add(id);
                        created++;
                    }
                    transaction.Commit();
                }

                if (created == 0)
                {
                    SetTopographicStatus("Akış yolu üretilemedi. Nokta düz/kapalı bir bölgede olabilir; farklı bir nokta deneyin.", true);
                }
                else
                {
                    _document.Editor.Regen();
                    // The whole accumulated collection is selected, including paths from earlier
                    // clicks.
                    SelectInDrawing(_topoWaterdropIds);
                    SetTopographicStatus(created + " adet 3B su akış yolu oluşturuldu ve çizimde seçildi.", false);
                }
                RefreshTopographicInfo();
            }
            catch (Exception ex)
            {
                SetTopographicStatus("Su akış yolu oluşturulamadı: " + ex.Message, true);
            }
        }

        private void BtnTopoCatchment_Click(object sender, EventArgs e)
        {
            if (!EnsureTopographicInputs()) return;
            Point3d outlet = _topoOutletPoint.Value;
            // Invariant culture keeps the dot as the decimal separator, since the comma here
            // separates X and Y on the command line; a culture with comma decimals would split the
            // coordinates wrongly.
            string outletText = string.Format(CultureInfo.InvariantCulture, "{0:0.########},{1:0.########}", outlet.X, outlet.Y);
            SetTopographicStatus("Civil 3D topoğrafik havza komutu başlatılıyor. Açılan pencerede seçili TIN yüzeyini kullanın.", false);
            // The trailing space acts as Enter for the point input. Only X and Y are sent; the
            // command runs asynchronously and reports back through the document command events.
            BeginTopographicNativeCommand("_.CreateCatchmentFromSurface " + outletText + " ");
        }

        /// <summary>
        /// Checks document, surface and outlet in that order, showing the first missing item as a
        /// warning and returning false.
        /// </summary>
        private bool EnsureTopographicInputs()
        {
            if (!EnsureDocument()) return false;
            if (SelectedTopographicSurface == null)
            {
                SetTopographicStatus("Önce bir TIN yüzeyi seçin.", true);
                return false;
            }
            if (_topoOutletPoint == null)
            {
                SetTopographicStatus("Önce yüzey üzerindeki çıkış noktasını seçin.", true);
                return false;
            }
            return true;
        }

        private void RefreshTopographicInfo()
        {
            if (_gridTopoInfo == null) return;
            // The grid is rebuilt from scratch on each call, so rows never duplicate.
            _gridTopoInfo.Rows.Clear();
            TopographicSurfaceChoice choice = SelectedTopographicSurface;
            _gridTopoInfo.Rows.Add("TIN yüzeyi", choice == null ? "Seçilmedi" : choice.Name);
            _gridTopoInfo.Rows.Add("Oluşturulan su akış yolu", _topoWaterdropIds.Count.ToString(CultureInfo.CurrentCulture));

            if (choice != null && _document != null)
            {
                try
                {
                    // Area here is the bounding box of the extents, not the triangulated surface
                    // area. Widths are floored at 0, unlike the 1 m floor in
                    // CreateAutomaticTopographicDefaults.
                    using (Transaction transaction = _document.Database.TransactionManager.StartTransaction())
                    {
                        TinSurface surface = transaction.GetObject(choice.Id, OpenMode.ForRead) as TinSurface;
                        if (surface != null)
                        {
                            Extents3d extents = surface.GeometricExtents;
                            double width = Math.Max(0.0, extents.MaxPoint.X - extents.MinPoint.X);
                            double height = Math.Max(0.0, extents.MaxPoint.Y - extents.MinPoint.Y);
                            double approximateArea = width * height;
                            _gridTopoInfo.Rows.Add("Yaklaşık plan alanı", FormatAutomaticArea(approximateArea));
                            _gridTopoInfo.Rows.Add("Yüzey boyutu", width.ToString("0.###", CultureInfo.CurrentCulture) + " × " + height.ToString("0.###", CultureInfo.CurrentCulture) + " m");
                        }
                        transaction.Commit();
                    }
                }
                catch
                {
                    // A read failure shows a placeholder row so the rest of the grid still fills.
                    _gridTopoInfo.Rows.Add("Yaklaşık plan alanı", "Okunamadı");
                }
            }

            // Outlet rows appear only with both a surface and an outlet; an outlet without a
            // selected surface is reported as not chosen.
            if (_topoOutletPoint == null || choice == null)
            {
                _gridTopoInfo.Rows.Add("Çıkış noktası", "Seçilmedi");
            }
            else
            {
                Point3d p = _topoOutletPoint.Value;
                _gridTopoInfo.Rows.Add("Çıkış X", FormatNumber(p.X));
                _gridTopoInfo.Rows.Add("Çıkış Y", FormatNumber(p.Y));
                _gridTopoInfo.Rows.Add("Yüzey kotu", FormatNumber(p.Z) + " m");
                try
                {
                    using (Transaction transaction = _document.Database.TransactionManager.StartTransaction())
                    {
                        TinSurface surface = transaction.GetObject(choice.Id, OpenMode.ForRead) as TinSurface;
                        if (surface != null)
                        {
                            // FindSlopeAtXY returns a ratio, multiplied by 100 for percent: 0.035
                            // becomes 3.5 %.
                            double slope = surface.FindSlopeAtXY(p.X, p.Y);
                            int triangleCount;
                            // Passing false leaves hidden triangles out of the count. The
                            // collection is disposed right after it is counted.
                            using (TinSurfaceTriangleCollection triangles = surface.GetTriangles(false))
                            {
                                triangleCount = triangles.Count;
                            }
                            _gridTopoInfo.Rows.Add("Noktadaki yüzey eğimi", (slope * 100.0).ToString("0.###", CultureInfo.CurrentCulture) + " %");
                            _gridTopoInfo.Rows.Add("Görünür TIN üçgeni", triangleCount.ToString("N0", CultureInfo.CurrentCulture));
                        }
                        transaction.Commit();
                    }
                }
                catch
                {
                    _gridTopoInfo.Rows.Add("Yüzey ayrıntıları", "Okunamadı");
                }
            }
        }

        private void BeginTopographicNativeCommand(string commandText)
        {
            // The flag blocks a second launch while one command is pending, which also avoids
            // subscribing the handlers twice.
            if (_waitingForTopographicCommand || _document == null) return;
            _waitingForTopographicCommand = true;
            _document.CommandEnded += TopographicCommandEnded;
            _document.CommandCancelled += TopographicCommandCancelled;
            _document.CommandFailed += TopographicCommandFailed;
            // The form is hidden and focus moved to the drawing view so the command line receives
            // the string and the command's own window is not covered.
            Hide();
            Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
            // Queued with activation and no echo; the call returns before the command runs, which
            // is why completion is tracked through the three events.
            _document.SendStringToExecute(commandText, true, false, false);
        }

        /// <summary>
        /// The three handlers differ only in message and warning colour; whichever fires first ends
        /// the wait.
        /// </summary>
        private void TopographicCommandEnded(object sender, CommandEventArgs e)
        {
            FinishTopographicNativeCommand("Topoğrafik havza komutu tamamlandı. Oluşturulan sınırı ve akış yolunu çizimde kontrol edin.", false);
        }

        private void TopographicCommandCancelled(object sender, CommandEventArgs e)
        {
            FinishTopographicNativeCommand("Topoğrafik havza komutu iptal edildi.", true);
        }

        private void TopographicCommandFailed(object sender, CommandEventArgs e)
        {
            FinishTopographicNativeCommand("Topoğrafik havza komutu çalıştırılamadı. Civil 3D komutunu ve yüzey verisini kontrol edin.", true);
        }

        private void FinishTopographicNativeCommand(string message, bool warning)
        {
            // Only the first event after launch is acted on; later command events find the flag
            // cleared and return, and the handlers are detached right away.
            if (!_waitingForTopographicCommand) return;
            _waitingForTopographicCommand = false;
            DetachTopographicCommandEvents();
            // Showing and activating the form is deferred through BeginInvoke so it runs on the
            // form's UI thread after the document event returns; without a window handle it runs
            // directly.
            Action restoreForm = () =>
            {
                // The form may be closed while the command ran; a disposed form is left alone.
                if (IsDisposed) return;
                Show();
                if (_analysisModeTabs != null) _analysisModeTabs.SelectedIndex = 1;
                BringToFront();
                Activate();
                SetTopographicStatus(message, warning);
            };
            if (IsHandleCreated) BeginInvoke(restoreForm);
            else restoreForm();
        }

        private void DetachTopographicCommandEvents()
        {
            // Removing handlers that are not attached has no effect, so this can run even if no
            // command was started.
            if (_document == null) return;
            _document.CommandEnded -= TopographicCommandEnded;
            _document.CommandCancelled -= TopographicCommandCancelled;
            _document.CommandFailed -= TopographicCommandFailed;
        }

        private void SetTopographicStatus(string message, bool warning)
        {
            if (_lblTopoStatus == null) return;
            // A null message is shown as empty text.
            _lblTopoStatus.Text = message ?? "";
            // Warnings use a pale amber background with brown text; normal status uses a pale
            // blue-grey with dark blue text.
            _lblTopoStatus.BackColor = warning ? Color.FromArgb(255, 244, 220) : Color.FromArgb(245, 248, 252);
            _lblTopoStatus.ForeColor = warning ? Color.FromArgb(145, 80, 0) : Color.FromArgb(35, 70, 110);
        }
    }
}
