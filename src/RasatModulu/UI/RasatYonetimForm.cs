/*
 * A WinForms window, built entirely in code, that holds one RasatDatabase in memory and edits it
 * in place; nothing reaches storage until Save hands it to the repository. An import runs file
 * detection, format-specific reading and reduction, then RasatImportService. It then attaches
 * per-station audit rows to the sets that exist afterwards and recalculates the summaries. Most
 * actions end by rebuilding the set list or the grids from the database, so the grids keep no
 * state of their own. The selected set's id links the grids, the ignore toggle and the child forms
 * it opens.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using _valmeTia.RasatModulu.AgDengeleme.UI;
using _valmeTia.RasatModulu.Models;
using _valmeTia.RasatModulu.Services;
using _valmeTia.RasatModulu.Storage;
using _valmeTia.RasatModulu.TrigNivelman;

namespace _valmeTia.RasatModulu.UI
{
    /// <summary>
    /// "Rasat Yönetimi": the hub of the survey-observation module. It owns the RasatDatabase of
    /// the drawing, imports observation files (sets, periods, YA/YM measurements and import
    /// audits), shows the measurements as a matrix or a detail list, lets a reading be ignored,
    /// keeps the per-point summaries current and opens the network adjustment, the trigonometric
    /// levelling and the control-point editor with the database and the selected set.
    /// </summary>
    public sealed class RasatYonetimForm : Form
    {
        /// <summary>
        /// The same instance is passed to the child forms, so any edits they make to it show here
        /// without reloading.
        /// </summary>
        private readonly RasatDatabase _database;
        /// <summary>
        /// This may be null; Save then does nothing.
        /// </summary>
        private readonly IRasatRepository _repository;
        private ComboBox cmbSets;
        private ComboBox cmbViewMode;
        private TextBox txtSiteName;
        private DataGridView dgvMeasurements;
        private DataGridView dgvSummaries;
        private DataGridView dgvAudits;
        private Label lblStatus;

        public RasatYonetimForm(RasatDatabase database, IRasatRepository repository)
        {
            // The repair runs before any list is used, so the grid and import code can rely on
            // non-null lists.
            _database = database ?? new RasatDatabase();
            _repository = repository;
            RasatPayloadSerializer.EnsureDatabaseIntegrity(_database);
            // The window falls back to a fixed title when the loaded text list has fewer than
            // three entries.
            List<string> texts = new Dil().loadLanguage()[15];
            Text = texts.Count > 2 ? texts[2] : "Rasat Yönetimi";
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1200, 720);

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(6), WrapContents = true };
            top.Controls.Add(new Label { Text = "Saha:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            txtSiteName = new TextBox { Name = "txtSiteName", Width = 120 };
            top.Controls.Add(txtSiteName);
            top.Controls.Add(new Label { Text = "Set:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            cmbSets = new ComboBox { Name = "cmbSets", Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            top.Controls.Add(cmbSets);
            cmbViewMode = new ComboBox { Name = "cmbViewMode", Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
            cmbViewMode.Items.AddRange(new object[] { RasatViewMode.YatayMatris, RasatViewMode.DikeyDetay });
            cmbViewMode.SelectedIndex = 0;
            top.Controls.Add(cmbViewMode);
            top.Controls.Add(CreateButton("btnImport", "Dosya İçe Aktar", ImportFromDialog));
            top.Controls.Add(CreateButton("btnIgnore", "Yoksay / Geri Al", ToggleIgnoreSelected));
            top.Controls.Add(CreateButton("btnNetwork", "Ağ Dengeleme", OpenNetworkAdjustment));
            top.Controls.Add(CreateButton("btnTrig", "Trigonometrik Nivelman", OpenTrigLevelling));
            top.Controls.Add(CreateButton("btnControlPoints", "Sabit-Yaklaşık Noktalar", OpenControlPoints));
            top.Controls.Add(CreateButton("btnSave", "Kaydet", Save));

            var tabs = new TabControl { Name = "tabMain", Dock = DockStyle.Fill };
            dgvMeasurements = CreateGrid("dgvMeasurements");
            dgvSummaries = CreateGrid("dgvSummaries");
            dgvAudits = CreateGrid("dgvAudits");
            tabs.TabPages.Add(CreatePage("Ölçüler", dgvMeasurements));
            tabs.TabPages.Add(CreatePage("Özetler", dgvSummaries));
            tabs.TabPages.Add(CreatePage("İçe Aktarımlar", dgvAudits));
            lblStatus = new Label { Name = "lblStatus", Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };

            // Docking is laid out from the last-added control back to the first. The bottom status
            // label and the top panel take their strips first, and the Fill tab control, added
            // first, gets the space left between them.
            Controls.Add(tabs);
            Controls.Add(top);
            Controls.Add(lblStatus);

            // Changing either list rebuilds the grids. RefreshSets also changes the selection, so
            // it can trigger this as well as calling RefreshGrids itself.
            cmbSets.SelectedIndexChanged += delegate { RefreshGrids(); };
            cmbViewMode.SelectedIndexChanged += delegate { RefreshGrids(); };
            RefreshSets(0);
        }

        public RasatDatabase Database { get { return _database; } }

        /// <summary>The id of the set chosen in the list, 0 when there is none.</summary>
        public int SelectedSetId
        {
            get
            {
                var set = cmbSets.SelectedItem as SetItem;
                return set == null ? 0 : set.Set.Id;
            }
        }

        private static Button CreateButton(string name, string text, Action action)
        {
            var button = new Button { Name = name, Text = text, AutoSize = true, Height = 28 };
            button.Click += delegate { action(); };
            return button;
        }

        private static DataGridView CreateGrid(string name)
        {
            // The grids are read-only with whole-row selection. ToggleIgnoreSelected reads ids
            // from the current row instead of editing cells.
            return new DataGridView
            {
                Name = name,
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells
            };
        }

        private static TabPage CreatePage(string text, Control content)
        {
            var page = new TabPage(text);
            page.Controls.Add(content);
            return page;
        }

        // ---------------------------------------------------------------- import

        private void ImportFromDialog()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Rasat ölçü dosyası";
                dialog.Filter = "Ölçü dosyaları|*.yde;*.ymk;*.htm;*.html;*.jxl;*.job|Tüm dosyalar|*.*";
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var messages = new List<string>();
                // Each chosen file is imported on its own, in dialog order, with the same site
                // name. The message box then lists one line per file, with up to ten error lines
                // each.
                foreach (string path in dialog.FileNames)
                {
                    RasatImportResult result = ImportFile(path, txtSiteName.Text);
                    messages.Add(Path.GetFileName(path) + ": " + DescribeResult(result));
                }
                MessageBox.Show(this, string.Join(Environment.NewLine, messages.ToArray()), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private static string DescribeResult(RasatImportResult result)
        {
            string text = result.AddedSetCount + " set, " + result.AddedPeriodCount + " periyot, " + result.AddedMeasurementCount +
                " yeni ölçü, " + result.UpdatedMeasurementCount + " güncellenen, " + result.SkippedRowCount + " atlanan satır";
            if (result.Errors.Count > 0) text += Environment.NewLine + string.Join(Environment.NewLine, result.Errors.Take(10).ToArray());
            return text;
        }

        /// <summary>
        /// Detects the file's format, reads and reduces its rows, imports them (one set per
        /// station, one period per date) and keeps the file's rows as an import audit for each
        /// set, then recalculates the summaries. Selects the first imported set.
        /// </summary>
        public RasatImportResult ImportFile(string path, string siteName)
        {
            // The method returns early with only errors when the format is unsupported, a JOB file
            // has no resolvable companion, or a reader reports an error. In each of those cases
            // the database is unchanged.
            var result = new RasatImportResult();
            RasatObservationFileDetectResult detected = new RasatObservationFileRouter().Detect(path);
            if (!detected.IsSupported)
            {
                result.Errors.Add(string.IsNullOrEmpty(detected.Error) ? detected.Reason : detected.Error);
                return result;
            }
            siteName = (siteName ?? "").Trim();
            RasatObservationFileFormat format = detected.Format;
            // A Trimble JOB is not read directly. The resolver supplies another file path and
            // format, and the rest of the method works on those.
            if (format == RasatObservationFileFormat.TrimbleJob)
            {
                RasatTrimbleJobSidecarResolveResult resolved = new RasatTrimbleJobSidecarResolver().Resolve(path);
                if (!resolved.Success)
                {
                    result.Errors.Add(resolved.Error);
                    return result;
                }
                path = resolved.ResolvedFilePath;
                format = resolved.ResolvedFormat;
            }

            // Audits are built alongside the rows but attached only after the import, once the
            // sets they belong to exist and have ids.
            var audits = new List<PendingAudit>();
            List<RasatReducedObservationRow> reduced;
            DateTime date;
            // Leica rows are raw face readings and go through the reduction service. Their audit
            // rows come from reading the file's lines again.
            if (format == RasatObservationFileFormat.LeicaYde || format == RasatObservationFileFormat.LeicaYmk)
            {
                RasatLeicaYdeYmkReadResult read = new RasatLeicaYdeYmkReader().ReadFile(path, format);
                if (read.HasError) { result.Errors.AddRange(read.Errors); return result; }
                result.Warnings.AddRange(read.Warnings);
                date = read.Date;
                reduced = Reduce(read.Rows, result);
                audits.AddRange(LeicaAudits(path, read));
            }
            else if (format == RasatObservationFileFormat.TrimbleHtml)
            {
                RasatTrimbleHtmlReadResult read = new RasatTrimbleHtmlReader().ReadFile(path);
                if (read.HasError) { result.Errors.AddRange(read.Errors); return result; }
                result.Warnings.AddRange(read.Warnings);
                // A missing file date falls back to today, and rows without their own date take
                // the file date, so every period gets a real date.
                date = read.Date == DateTime.MinValue ? DateTime.Today : read.Date;
                // Trimble HTML rows arrive already reduced and skip Reduce.
                reduced = read.Rows.Where(x => x != null).ToList();
                foreach (RasatReducedObservationRow row in reduced) if (row.Date == DateTime.MinValue) row.Date = date;
                audits.AddRange(TrimbleAudits(path, "Trimble HTML", reduced.Select(r => new RasatImportAuditRow
                {
                    SetupNo = r.SetupNo,
                    Station = r.DN,
                    Target = r.BN,
                    VAMean = ToText(r.VA),
                    DistanceMean = ToText(r.OrtalamaEgikMesafe)
                }), read));
            }
            else if (format == RasatObservationFileFormat.TrimbleJxl)
            {
                RasatTrimbleJxlReadResult read = new RasatTrimbleJxlReader().ReadFile(path);
                if (read.HasError) { result.Errors.AddRange(read.Errors); return result; }
                result.Warnings.AddRange(read.Warnings);
                // A JobXML file without a common date is imported under today's date.
                date = read.CommonInfo == null || read.CommonInfo.Date == DateTime.MinValue ? DateTime.Today : read.CommonInfo.Date;
                reduced = Reduce(JxlRawRows(read, date), result);
                audits.AddRange(TrimbleAudits(path, "Trimble JXL", read.RoundRows.Where(x => x != null).Select(r => new RasatImportAuditRow
                {
                    SetupNo = r.SetupNo,
                    Station = r.Station,
                    Target = r.Target,
                    VAFace1 = r.VAFace1,
                    VAFace2 = r.VAFace2,
                    DistanceFace1 = r.DistanceFace1,
                    DistanceFace2 = r.DistanceFace2
                }), read.CommonInfo));
            }
            else
            {
                result.Errors.Add(detected.FormatName + ": bu biçim için okuyucu yok.");
                return result;
            }

            // Each reduced row is turned into an import row carrying the site name and its own
            // station (DN). This is how one file yields one set per station.
            List<RasatImportRow> rows = reduced.Select(r => r.ToImportRow(siteName, r.DN)).ToList();
            RasatImportResult imported = new RasatImportService().ImportRows(_database, rows, RasatImportOptions.CreateDefault());
            // Reader and reduction messages are placed ahead of the import service's own, keeping
            // them in processing order.
            imported.Warnings.InsertRange(0, result.Warnings);
            imported.Errors.InsertRange(0, result.Errors);
            int firstSetId = 0;
            foreach (PendingAudit pending in audits)
            {
                // A pending audit is matched to a set by site name and station name, both compared
                // case-insensitively. A station with no matching set gets no audit.
                RasatSet set = _database.Sets.FirstOrDefault(x => string.Equals(x.SiteName ?? "", siteName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.Name, pending.Station, StringComparison.OrdinalIgnoreCase));
                if (set == null) continue;
                // The period is the one of that set on the file's date; when none exists, PeriodId
                // is 0.
                RasatPeriod period = _database.Periods.FirstOrDefault(x => x.SetId == set.Id && x.Date.Date == date.Date);
                // Each id is the highest existing id plus one, taken inside the loop. With audits
                // 1, 2 and 5 the next two get 6 and 7, and an empty list starts at 1.
                pending.Audit.Id = _database.ImportAudits.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1;
                pending.Audit.SetId = set.Id;
                pending.Audit.PeriodId = period == null ? 0 : period.Id;
                _database.ImportAudits.Add(pending.Audit);
                // The first station that matched decides which set is selected afterwards. When
                // none matched, 0 is passed and the current selection is kept.
                if (firstSetId == 0) firstSetId = set.Id;
            }
            RecalculateSummaries(_database);
            RefreshSets(firstSetId);
            // Only the first line of the description goes to the status bar; the error lines are
            // left out.
            lblStatus.Text = Path.GetFileName(path) + ": " + DescribeResult(imported).Split('\n')[0];
            return imported;
        }

        private static List<RasatReducedObservationRow> Reduce(List<RasatRawObservationRow> rawRows, RasatImportResult result)
        {
            RasatReductionResult reduction = new RasatReductionService().Reduce(rawRows);
            result.Warnings.AddRange(reduction.Warnings);
            result.Errors.AddRange(reduction.Errors);
            return reduction.Rows;
        }

        /// <summary>Two raw rows (face I and face II) per JobXML round row, for the face/round reduction.</summary>
        private static List<RasatRawObservationRow> JxlRawRows(RasatTrimbleJxlReadResult read, DateTime date)
        {
            // Rounds are taken in OrderNo order, and LineNumber counts up across every emitted
            // face, so numbering has no gaps between rounds.
            var rows = new List<RasatRawObservationRow>();
            int line = 0;
            foreach (RasatTrimbleJxlRoundRow r in read.RoundRows.Where(x => x != null).OrderBy(x => x.OrderNo))
            {
                foreach (var face in new[] { new[] { r.HAFace1, r.VAFace1, r.DistanceFace1 }, new[] { r.HAFace2, r.VAFace2, r.DistanceFace2 } })
                {
                    double? hz = Number(face[0]);
                    // A face without a horizontal angle is skipped entirely, even when it has a
                    // vertical angle or a distance. A round can therefore yield one row or none.
                    if (!hz.HasValue) continue;
                    double? va = Number(face[1]);
                    double? slope = Number(face[2]);
                    // The horizontal distance is |slope·sin(V)| with V in gon (200 gon = π). With
                    // slope 50 m, V = 100 gon gives 50 m and V = 90 gon gives about 49.38 m; it
                    // stays null when either value is missing.
                    rows.Add(new RasatRawObservationRow
                    {
                        LineNumber = ++line,
                        SetupNo = r.SetupNo,
                        StationId = r.Station,
                        PointId = r.Target,
                        Date = date,
                        HzAngleGon = hz,
                        VAngleGon = va,
                        SlopeDistance = slope,
                        HorizontalDistance = va.HasValue && slope.HasValue ? Math.Abs(slope.Value * Math.Sin(va.Value * Math.PI / 200.0)) : (double?)null,
                        Source = "Trimble JXL"
                    });
                }
            }
            return rows;
        }

        /// <summary>The file's lines per station block (station line first), as the Leica P1..P5 columns.</summary>
        private static IEnumerable<PendingAudit> LeicaAudits(string path, RasatLeicaYdeYmkReadResult read)
        {
            var byStation = new Dictionary<string, PendingAudit>(StringComparer.OrdinalIgnoreCase);
            string station = null;
            // order runs across the whole file, not per station, so the first row of the second
            // station continues the first station's count.
            int order = 0;
            foreach (string line in File.ReadAllLines(path, System.Text.Encoding.Default))
            {
                string[] parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than five tokens, and every line before the first station line,
                // are skipped.
                if (parts.Length < 5) continue;
                // A line starts a new station block when its first token is a known station name
                // and tokens two to four are numerically zero. Number gives null for non-numbers,
                // and null == 0.0 is false, so "0" and "0,000" qualify but text does not.
                if (read.StationNames.Contains(parts[0], StringComparer.OrdinalIgnoreCase) && parts.Skip(1).Take(3).All(x => Number(x) == 0.0))
                    station = parts[0];
                if (station == null) continue;
                PendingAudit pending;
                if (!byStation.TryGetValue(station, out pending))
                {
                    pending = new PendingAudit(station, new RasatImportAudit { FileName = Path.GetFileName(path), FormatName = read.FormatName, PreviewKind = read.FormatName });
                    byStation[station] = pending;
                }
                pending.Audit.Rows.Add(new RasatImportAuditRow
                {
                    OrderNo = ++order,
                    Station = station,
                    Target = parts[0],
                    LeicaP1 = parts[0],
                    LeicaP2 = parts[1],
                    LeicaP3 = parts[2],
                    LeicaP4 = parts[3],
                    LeicaP5 = parts[4]
                });
            }
            return byStation.Values;
        }

        /// <summary>
        /// Rows are grouped by station in arrival order and numbered across all stations; rows with
        /// a blank station are dropped. A station's setups and target heights are copied from the
        /// header once, when its first row arrives.
        /// </summary>
        private static IEnumerable<PendingAudit> TrimbleAudits(string path, string formatName, IEnumerable<RasatImportAuditRow> rows, RasatTrimbleHtmlReadResult info)
        {
            var byStation = new Dictionary<string, PendingAudit>(StringComparer.OrdinalIgnoreCase);
            int order = 0;
            foreach (RasatImportAuditRow row in rows)
            {
                if (string.IsNullOrWhiteSpace(row.Station)) continue;
                PendingAudit pending;
                if (!byStation.TryGetValue(row.Station, out pending))
                {
                    var audit = new RasatImportAudit { FileName = Path.GetFileName(path), FormatName = formatName, PreviewKind = formatName };
                    if (info != null)
                    {
                        // Setups and heights are matched by StationName case-insensitively, the
                        // same way as the dictionary key.
                        audit.TrimbleStationSetups.AddRange((info.StationSetups ?? new List<RasatTrimbleStationSetup>()).Where(x => x != null && string.Equals(x.StationName, row.Station, StringComparison.OrdinalIgnoreCase)));
                        audit.TrimbleTargetHeights.AddRange((info.TargetHeights ?? new List<RasatTrimbleTargetHeight>()).Where(x => x != null && string.Equals(x.StationName, row.Station, StringComparison.OrdinalIgnoreCase)));
                    }
                    pending = new PendingAudit(row.Station, audit);
                    byStation[row.Station] = pending;
                }
                // OrderNo is overwritten here, so any number the caller set is replaced.
                row.OrderNo = ++order;
                pending.Audit.Rows.Add(row);
            }
            return byStation.Values;
        }

        private sealed class PendingAudit
        {
            public readonly string Station;
            public readonly RasatImportAudit Audit;
            public PendingAudit(string station, RasatImportAudit audit) { Station = station; Audit = audit; }
        }

        private static double? Number(string text)
        {
            double value;
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Commas become dots before invariant parsing, so "12,5" reads as 12.5, while text
            // that still fails to parse gives null.
            if (double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
            return null;
        }

        private static string ToText(double? value)
        {
            // The round-trip format keeps every digit, so the audit shows the reduced value
            // exactly; null becomes empty text.
            return value.HasValue ? value.Value.ToString("R", CultureInfo.InvariantCulture) : "";
        }

        // ---------------------------------------------------------------- summaries

        /// <summary>
        /// Recomputes every set/point summary and its final YM: the distance scale factor comes
        /// from the station's control point (or the set's global reference point) and the set's
        /// YM scale policy decides where it applies.
        /// </summary>
        public static void RecalculateSummaries(RasatDatabase database)
        {
            List<RasatSummary> summaries = new RasatAverageCalculator().CalculateAllSummaries(database);
            var policy = new RasatScalePolicyService();
            foreach (RasatSummary summary in summaries)
            {
                RasatSet set = database.Sets.FirstOrDefault(x => x.Id == summary.SetId);
                RasatPointDefinition point = set == null ? null : set.Points.FirstOrDefault(x => x.Id == summary.PointId);
                // The station's control point, found by DN, is tried first. The set's global
                // reference point is tried only when that is missing or inactive, and with neither
                // the factor is 1.0.
                RasatControlPoint reference = FindControl(database, summary.DN) ?? (set == null ? null : FindControl(database, set.GlobalScaleReferencePointName));
                double factor = reference == null ? 1.0 : RasatScaleFactorService.Calculate(reference.Y, reference.Z);
                // The policy decides whether and where the factor changes YM; this method only
                // copies its three outputs onto the summary.
                RasatYmScaleDecision decision = policy.CalculateForPoint(database, set, point, factor);
                summary.CalculatedScaleFactor = decision.CalculatedScaleFactor;
                summary.NihaiOrtalamaYM = decision.FinalAverageYm;
                summary.YmScaleStatus = decision.StatusText;
            }
        }

        private static RasatControlPoint FindControl(RasatDatabase database, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Null and inactive control points are never returned; names are compared trimmed and
            // case-insensitively.
            return database.ControlPoints.FirstOrDefault(x => x != null && x.IsActive && string.Equals((x.Name ?? "").Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // ---------------------------------------------------------------- views

        private void RefreshSets(int selectSetId)
        {
            // An explicit id wins. 0 keeps whichever set was selected before the list is cleared,
            // and that set is found again by id.
            int keep = selectSetId > 0 ? selectSetId : SelectedSetId;
            cmbSets.Items.Clear();
            // Inactive sets are hidden and the rest are sorted by display name in the current
            // culture.
            foreach (RasatSet set in _database.Sets.Where(x => x != null && x.IsActive).OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                cmbSets.Items.Add(new SetItem(set));
            int index = cmbSets.Items.Cast<SetItem>().ToList().FindIndex(x => x.Set.Id == keep);
            // If the kept id is gone, the first set is chosen. With no sets nothing is selected,
            // SelectedSetId is 0 and the grids come out empty.
            if (cmbSets.Items.Count > 0) cmbSets.SelectedIndex = index >= 0 ? index : 0;
            RefreshGrids();
        }

        private void RefreshGrids()
        {
            int setId = SelectedSetId;
            RasatSet set = _database.Sets.FirstOrDefault(x => x.Id == setId);
            List<RasatPeriod> periods = _database.Periods.Where(x => x.SetId == setId).OrderBy(x => x.Date).ToList();
            var table = new DataTable();
            // The matrix view has one row per point in OrderNo order and a YA and a YM column per
            // period in date order. With three periods that makes 3 + 6 = 9 columns, and a missing
            // measurement leaves empty cells.
            if ((RasatViewMode)cmbViewMode.SelectedItem == RasatViewMode.YatayMatris)
            {
                table.Columns.Add("SN"); table.Columns.Add("DN"); table.Columns.Add("BN");
                foreach (RasatPeriod period in periods)
                {
                    table.Columns.Add(period.DisplayName + " YA");
                    table.Columns.Add(period.DisplayName + " YM");
                }
                foreach (RasatPointDefinition point in set == null ? new List<RasatPointDefinition>() : set.Points.OrderBy(x => x.OrderNo).ToList())
                {
                    var values = new List<object> { point.SN, point.DN, point.BN };
                    foreach (RasatPeriod period in periods)
                    {
                        // Only the first measurement for a given set, point and period is shown.
                        RasatMeasurement m = _database.Measurements.FirstOrDefault(x => x.SetId == setId && x.PointId == point.Id && x.PeriodId == period.Id);
                        values.Add(Cell(m, RasatValueKind.YA));
                        values.Add(Cell(m, RasatValueKind.YM));
                    }
                    table.Rows.Add(values.ToArray());
                }
            }
            else
            {
                // The detail view keeps three id columns, hidden below, so ToggleIgnoreSelected
                // can read them from the chosen row.
                foreach (string column in new[] { "SetId", "PointId", "PeriodId", "Tarih", "DN", "BN", "YA", "YM", "Kaynak" }) table.Columns.Add(column);
                foreach (RasatMeasurement m in _database.Measurements.Where(x => x.SetId == setId))
                {
                    RasatPointDefinition point = set == null ? null : set.Points.FirstOrDefault(x => x.Id == m.PointId);
                    RasatPeriod period = periods.FirstOrDefault(x => x.Id == m.PeriodId);
                    table.Rows.Add(m.SetId, m.PointId, m.PeriodId, period == null ? "" : period.DisplayName, point == null ? "" : point.DN,
                        point == null ? "" : point.BN, Cell(m, RasatValueKind.YA), Cell(m, RasatValueKind.YM), m.Source);
                }
            }
            dgvMeasurements.DataSource = table;
            foreach (string hidden in new[] { "SetId", "PointId", "PeriodId" })
                if (dgvMeasurements.Columns.Contains(hidden)) dgvMeasurements.Columns[hidden].Visible = false;

            dgvSummaries.DataSource = _database.Summaries.Where(x => x.SetId == setId).ToList();
            dgvAudits.DataSource = _database.ImportAudits.Where(x => x.SetId == setId)
                .Select(x => new { x.Id, x.FileName, x.FormatName, Satir = x.Rows.Count }).ToList();
            // These counts cover the whole database, not just the selected set.
            lblStatus.Text = _database.Sets.Count + " set, " + _database.Periods.Count + " periyot, " + _database.Measurements.Count + " ölçü.";
        }

        /// <summary>The value as shown: an ignored reading in brackets, a manual value marked with *.</summary>
        private string Cell(RasatMeasurement m, RasatValueKind kind)
        {
            if (m == null) return "";
            double? value = kind == RasatValueKind.YA ? m.YA : m.YM;
            RasatOverride edit = _database.Overrides.FirstOrDefault(x => x.SetId == m.SetId && x.PointId == m.PointId && x.PeriodId == m.PeriodId && x.ValueKind == kind);
            // A manual value wins over the measured one and is shown even when the measured value
            // is null.
            if (edit != null && edit.ManualEdit && edit.ManualValue.HasValue) return edit.ManualValue.Value.ToString("0.0000", CultureInfo.InvariantCulture) + "*";
            if (!value.HasValue) return "";
            string text = value.Value.ToString("0.0000", CultureInfo.InvariantCulture);
            // An ignored value is bracketed only when no manual value applies; YA 12.34567 ignored
            // shows as "(12.3457)".
            return edit != null && edit.Ignore ? "(" + text + ")" : text;
        }

        /// <summary>Ignores the selected reading (YA and YM) in the detail view, or brings it back.</summary>
        private void ToggleIgnoreSelected()
        {
            // Only the detail view carries ids, because the matrix view's rows are points rather
            // than single readings.
            if ((RasatViewMode)cmbViewMode.SelectedItem != RasatViewMode.DikeyDetay || dgvMeasurements.CurrentRow == null)
            {
                MessageBox.Show(this, "Dikey Detay görünümünde bir ölçü satırı seçin.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DataGridViewRow row = dgvMeasurements.CurrentRow;
            // The DataTable columns were added without a type, so they hold strings, which are
            // converted with the invariant culture.
            int setId = Convert.ToInt32(row.Cells["SetId"].Value, CultureInfo.InvariantCulture);
            int pointId = Convert.ToInt32(row.Cells["PointId"].Value, CultureInfo.InvariantCulture);
            int periodId = Convert.ToInt32(row.Cells["PeriodId"].Value, CultureInfo.InvariantCulture);
            ToggleIgnore(setId, pointId, periodId);
        }

        public void ToggleIgnore(int setId, int pointId, int periodId)
        {
            // YA and YM are flipped separately. A missing override is created with Ignore false
            // and then flipped, so the first toggle ignores the reading.
            foreach (RasatValueKind kind in new[] { RasatValueKind.YA, RasatValueKind.YM })
            {
                RasatOverride edit = _database.Overrides.FirstOrDefault(x => x.SetId == setId && x.PointId == pointId && x.PeriodId == periodId && x.ValueKind == kind);
                if (edit == null)
                {
                    edit = new RasatOverride { SetId = setId, PointId = pointId, PeriodId = periodId, ValueKind = kind };
                    _database.Overrides.Add(edit);
                }
                edit.Ignore = !edit.Ignore;
                edit.UpdatedAt = DateTime.Now;
            }
            // The change stays in memory until Save.
            RecalculateSummaries(_database);
            RefreshGrids();
        }

        // ---------------------------------------------------------------- the module's forms

        private void OpenNetworkAdjustment()
        {
            // Summaries are recalculated first so the adjustment form starts from current final YM
            // values.
            RecalculateSummaries(_database);
            using (var form = new AgDengelemeFormu(_database, SelectedSetId)) form.ShowDialog(this);
            RefreshGrids();
        }

        private void OpenTrigLevelling()
        {
            // Set id 0 is passed when no set is selected.
            using (var form = new TrigonometrikNivelmanForm(_database, SelectedSetId, _repository)) form.ShowDialog(this);
            RefreshGrids();
        }

        private void OpenControlPoints()
        {
            // The editor can change control points, which feed the scale factors, so the summaries
            // are recalculated afterwards.
            RasatControlPointEditorForm.Goster(this, _database);
            RecalculateSummaries(_database);
            RefreshGrids();
        }

        private void Save()
        {
            if (_repository == null) return;
            // The revision is read after the repository returns, so it reflects any change the
            // repository made while saving.
            _repository.Save(_database);
            lblStatus.Text = "Rasat verisi kaydedildi (revizyon " + _database.Meta.Revision + ").";
        }

        /// <summary>
        /// ToString gives the combo box its text, and the wrapped set is kept so SelectedSetId can
        /// read its id.
        /// </summary>
        private sealed class SetItem
        {
            public readonly RasatSet Set;
            public SetItem(RasatSet set) { Set = set; }
            public override string ToString() { return Set.DisplayName; }
        }
    }
}
