/*
 * Tests the monitoring module by calling its services directly, since the licence gate stays
 * closed. Project makes a fresh project folder and database and inserts one region and one
 * station. Review binds parsed rows to series and rates them, and Commit or Import store a
 * session. Measured builds the shared case: a first session imported and made the baseline through
 * preview and commit, then a second session in which P1 has moved 2 mm east. Because the baseline
 * exists before the second import, matrix, report, export and maintenance tests read that second
 * session as a displacement from the first.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using _valmeTia.MonitoringModulu.Analysis;
using _valmeTia.MonitoringModulu.Application;
using _valmeTia.MonitoringModulu.Domain;
using _valmeTia.MonitoringModulu.Security;
using _valmeTia.MonitoringModulu.Storage;
using _valmeTia.MonitoringModulu.UI;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>
    /// The monitoring module. Its licence gate (MonitoringAccess → Class6.CanOpen(5)) stays closed
    /// with the refusing licence stand-in, and MonitoringWorkspace and MonitoringForm check it before
    /// every job; so the jobs are run on what the workspace hands each call to after that check: the
    /// project paths, the database and its migrations, and the import, baseline, matrix, session,
    /// report, alarm and target group services.
    /// </summary>
    [Collection("host")]
    public class MonitoringTests
    {
        /// <summary>
        /// The second time lies after the first; tests place sessions before, at or after these
        /// times with offsets.
        /// </summary>
        private static readonly DateTimeOffset T1 = new DateTimeOffset(2024, 3, 1, 8, 0, 0, TimeSpan.Zero);
        private static readonly DateTimeOffset T2 = new DateTimeOffset(2024, 4, 1, 8, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Each call makes its own folder, so tests never share files.
        /// </summary>
        private static string TempDir()
        {
            string path = Path.Combine(Path.GetTempPath(), "partB_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// A project with one region and station. The paths service writes the database and its
        /// Project row; the Region and Station rows are the ones the workspace's AddRegion and
        /// AddStation write.
        /// </summary>
        private sealed class Project : IDisposable
        {
            /// <summary>
            /// Fixed ids that the SQL inserts, queries and helpers all refer to.
            /// </summary>
            internal const string Station = "st1", Region = "r1";
            internal readonly MonitoringProjectPaths Paths;
            internal readonly MonitoringDatabase Db;

            internal Project()
            {
                // The folder name ends in _1E1Monitoring, the form Create produces; the part
                // before it becomes the project name.
                string root = Directory.CreateDirectory(Path.Combine(TempDir(), "Baraj_1E1Monitoring")).FullName;
                // Axis names are X then Y, then the time zone id.
                Paths = MonitoringProjectPaths.RestoreEmptyProjectFolder(root, "Easting", "Northing", "UTC");
                Db = new MonitoringDatabase(Paths.DatabasePath, false);
                // Values are positional: region id, the single Project row's id, and a name.
                Db.Execute("INSERT INTO Region VALUES(@p0,(SELECT Id FROM Project),'Gövde')", Region);
                Db.Execute("INSERT INTO Station VALUES(@p0,(SELECT Id FROM Project),@p1,'ST1')", Station, Region);
            }

            internal MatrixPage Matrix() => new MonitoringMatrixService(Db).GetMatrix(new MatrixQuery { StationId = Station, TargetLimit = 50, SessionLimit = 50 });

            /// <summary>Binds each parsed row, as the import dialog confirms it, to the station's series of that name or to a new target, and rates the session.</summary>
            internal SessionAggregationPreview Review(MeasurementImportPreview preview)
            {
                // Keys the station's existing targets by the same name key the parser gives each
                // row.
                Dictionary<string, string> series = Matrix().Targets.ToDictionary(t => MonitoringTextImport.Key(t.TargetName), t => t.SeriesId);
                foreach (MeasurementImportRow row in preview.Rows)
                    row.SeriesId = series.TryGetValue(row.Key, out string id) ? id : MonitoringProvisionalTarget.ForKey(row.Key);
                // Fixed tolerances: 5 mm horizontal and vertical, 7 mm spatial, 5 mm between
                // faces, and one observation is enough.
                var tolerances = new ObservationToleranceProfile { HorizontalResidualMillimeters = 5, VerticalResidualMillimeters = 5, SpatialResidualMillimeters = 7, FacePairDifferenceMillimeters = 5, MinimumObservationCount = 1 };
                // With no decision drafts, every observation keeps the rating it was given.
                return MonitoringSessionAggregator.Calculate(preview, tolerances, new ObservationDecisionDraft[0]);
            }

            /// <summary>
            /// The raw bytes go under the project's raw data folder.
            /// </summary>
            internal MeasurementSessionResult Commit(DateTimeOffset time, SessionAggregationPreview quality, byte[] raw, string source = "ManualFile", SelectedTimeSource timeSource = SelectedTimeSource.User)
                => new MonitoringSessionImportService(Db, Paths.RawDataDirectory).Commit(new MeasurementSessionCommit
                {
                    StationId = Station, MeasuredTime = time, SelectedTimeSource = timeSource, SourceKind = source,
                    RawBytes = raw, OriginalFileName = "olcum", Aggregation = quality, Actor = "test"
                });

            /// <summary>
            /// Parses with default options and no file metadata, then reviews and commits, storing
            /// the UTF-8 text as the raw data.
            /// </summary>
            internal MeasurementSessionResult Import(DateTimeOffset time, string text)
                => Commit(time, Review(MonitoringTextImport.ParseMeasurements(text, TextImportOptions.Default, null)), Encoding.UTF8.GetBytes(text));

            /// <summary>The report of every active target, as the report tab asks for it.</summary>
            internal List<ReportSample> Report(DateTimeOffset until, bool all = true)
            {
                var groups = new MonitoringTargetGroupRepository(Db);
                IReadOnlyList<string> series = groups.SeriesIds(groups.Targets(false).Select(t => t.TargetId).ToArray(), false);
                // With all false, no component and no 3D data are requested.
                return new MonitoringReportRepository(Db).GetReportSamples(new ReportRequest { SeriesIds = series.ToArray(), From = T1, Until = until, Components = all ? Components.All : default(Components), Include3D = all }).ToList();
            }

            public void Dispose() => Db.Dispose();
        }

        /// <summary>Two sessions, the first made the zero: P1 moves 2 mm east, P2 stays.</summary>
        private static Project Measured(out MeasurementSessionResult first, out MeasurementSessionResult second)
        {
            var project = new Project();
            // First session: P1 at (100, 200, 50), P2 at (110, 210, 51).
            first = project.Import(T1, "P1\t100.0000\t200.0000\t50.0000\nP2\t110.0000\t210.0000\t51.0000");
            var baselines = new MonitoringBaselineService(project.Db, project.Paths.BackupsDirectory);
            BaselinePreview preview = baselines.Preview(new BaselineSelection
            {
                StationId = Project.Station, SessionIds = new[] { first.SessionId }, SeriesIds = first.AffectedSeriesIds
            });
            // Every preview item is approved on its own before the commit makes the first session
            // the zero.
            foreach (BaselinePreviewItem item in preview.Items) item.SingleApproved = true;
            baselines.Commit(preview, "ilk sıfır", "test");
            // Second session: P1 easting +0.002, which is +2 mm from the zero.
            second = project.Import(T2, "P1\t100.0020\t200.0000\t50.0000\nP2\t110.0000\t210.0000\t51.0000");
            return project;
        }

        [Fact]
        public void RibbonCommandExistsAndTheLicenceGateStaysClosed()
        {
            // Both command names are registered.
            Assert.True(StandIn.Host.HasCommand("1E1_MONITORING"));
            Assert.True(StandIn.Host.HasCommand("PELNEVIO_MONITORING"));
            // Running the command opens no monitoring form.
            HostSession.Type("1E1_MONITORING");
            Assert.DoesNotContain(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>(), form => form is MonitoringForm);
            Assert.Throws<UnauthorizedAccessException>(() => new MonitoringAccess().EnsureAllowed());
            // The workspace checks access before it creates anything.
            Assert.Throws<UnauthorizedAccessException>(() => new MonitoringWorkspace(new MonitoringAccess()).Create(TempDir(), "X", "Easting", "Northing", "UTC"));
        }

        /// <summary>
        /// Pumps Windows messages until done holds or about 6 s (300 × 20 ms) have passed, and
        /// returns the final state.
        /// </summary>
        private static bool Pump(Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return done();
        }

        [Fact]
        public void PointCatalogDialogReadsTheStationsTargetFile()
        {
            string points = Path.Combine(TempDir(), "noktalar.txt");
            // Tab-separated columns: name, X, Y, Z, description.
            File.WriteAllText(points, "K1\t10\t20\t5\tkenar\nK2\t11\t21\t5\torta\n");
            using (var dialog = new MonitoringImportDialog(false))
            {
                StandIn.Host.Out = new StringWriter();
                // The host reads this script while the dialog is shown modally.
                StandIn.Host.In = new StringReader("set TextBox#0 " + points + "\nselect ComboBox#0 1\nselect ComboBox#0 0\n"
                    + string.Join("\n", Enumerable.Repeat("", 25)) + "\nclick Noktaları içe aktar\n");
                Assert.Equal(DialogResult.OK, StandIn.FormDriver.ShowModal(dialog));
                Assert.Equal(new[] { "K1", "K2" }, dialog.Rows.Select(r => r.Name));
                // K2's X value of 11 comes through as the position's X.
                Assert.Equal(11.0, dialog.Rows[1].Position.X);
                Assert.Equal("orta", dialog.Rows[1].Description);
            }
        }

        [Fact]
        public void NewProjectFolderIsRememberedAndOpensAgain()
        {
            string parent = TempDir();
            // The database lies in "<name>_1E1Monitoring".
            MonitoringProjectPaths created = MonitoringProjectPaths.Create(parent, "Tünel");
            Assert.Equal(Path.Combine(parent, "Tünel_1E1Monitoring", "monitoring.db"), created.DatabasePath);
            // A second project with the same name is refused.
            Assert.Throws<IOException>(() => MonitoringProjectPaths.Create(parent, "Tünel"));

            MonitoringProjectHistory.Load().Remember(created.RootDirectory, null);
            // The remembered folder comes first in the recent list.
            Assert.Equal(created.RootDirectory, MonitoringProjectHistory.Load().Recent()[0]);
            using (var db = new MonitoringDatabase(MonitoringProjectPaths.Open(created.RootDirectory).DatabasePath, true))
                Assert.Equal(MonitoringMigrations.CurrentVersion, db.SchemaVersion);
            // The parent holds no database, so it cannot be opened.
            Assert.Throws<FileNotFoundException>(() => MonitoringProjectPaths.Open(parent));
        }

        [Fact]
        public void EmptyProjectFolderIsRebuiltAndLeftoversAreRemoved()
        {
            string parent = TempDir();
            string empty = Directory.CreateDirectory(Path.Combine(parent, "Eski_1E1Monitoring")).FullName;
            string leftover = Directory.CreateDirectory(Path.Combine(parent, "Yeni_1E1Monitoring.creating-" + Guid.NewGuid())).FullName;
            // An empty folder with the project suffix can be recovered; the parent itself cannot.
            Assert.Equal(empty, MonitoringProjectPaths.FindRecoverableEmptyProjectFolder(empty));
            Assert.Null(MonitoringProjectPaths.FindRecoverableEmptyProjectFolder(parent));
            MonitoringProjectPaths restored = MonitoringProjectPaths.RestoreEmptyProjectFolder(empty, "Northing", "Easting", "UTC");
            using (var db = new MonitoringDatabase(restored.DatabasePath, true))
                Assert.Equal(new object[] { "Eski", "UTC", "Northing", "Easting" }, db.Query("SELECT Name,TimeZoneId,AxisX,AxisY FROM Project").Rows[0].ItemArray);
            // Once rebuilt, the folder is no longer empty and so no longer recoverable.
            Assert.Null(MonitoringProjectPaths.FindRecoverableEmptyProjectFolder(empty));

            // A folder with a ".creating-" suffix counts as a leftover.
            Assert.Equal(new[] { leftover }, MonitoringProjectPaths.FindRecoveryArtifacts(parent));
            // Only a leftover can be removed this way; the rebuilt project is refused.
            Assert.Throws<InvalidOperationException>(() => MonitoringProjectPaths.RemoveRecoveryArtifact(parent, empty));
            MonitoringProjectPaths.RemoveRecoveryArtifact(parent, leftover);
            Assert.False(Directory.Exists(leftover));
        }

        [Fact]
        public void ImportedSessionsFillTheMatrixWithDisplacementsFromTheZero()
        {
            using (Project project = Measured(out MeasurementSessionResult first, out MeasurementSessionResult second))
            {
                // Two rows were read from the first session's raw data.
                Assert.Equal(2, first.RawCount);
                Assert.True(File.Exists(second.ArchivePath));

                MatrixPage page = project.Matrix();
                Assert.Equal(new[] { "P1", "P2" }, page.Targets.Select(t => t.TargetName));
                Assert.Equal(2, page.Sessions.Count);
                MatrixCell moved = page.Cell("P1", second.SessionId);
                Assert.Equal(BaselineRelation.PostBaseline, moved.Resolution.Relation);
                // Differences are in millimetres: 0.002 m east is 2.0.
                Assert.Equal(2.0, moved.Difference.X, 6);
                Assert.Equal(0.0, moved.Difference.Y, 6);
                // The first session's cell is the source of the zero.
                Assert.Equal(BaselineRelation.BaselineSource, page.Cell("P1", first.SessionId).Resolution.Relation);

                var matrix = new MonitoringMatrixService(project.Db);
                // "p2" finds P2 regardless of case.
                IReadOnlyList<string> found = matrix.GetMatchingSeriesIds(new MatrixQuery { StationId = Project.Station, TargetLimit = 50, SessionLimit = 50, SearchText = "p2" });
                Assert.Equal(new[] { "P2" }, new MonitoringMatrixRepository(project.Db).LoadSeriesNames(found).Select(n => n.Name));
                // "_" matches nothing, so it is not treated as a wildcard.
                Assert.Empty(matrix.GetMatchingSeriesIds(new MatrixQuery { StationId = Project.Station, TargetLimit = 50, SessionLimit = 50, SearchText = "_" }));

                // Reads the first ten observations behind the moved cell; the single one is marked
                // used.
                ObservationDetailPage details = matrix.GetObservationDetails(moved.AggregateId, 0, 10);
                Assert.Single(details.Rows);
                Assert.True(details.Rows[0].IsUsed);
            }
        }

        [Fact]
        public void ExcelDatasSheetImportsBothFacesAsOneSessionMean()
        {
            string path = Path.Combine(TempDir(), "olcum.xlsx");
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            // Numeric text becomes a value cell; anything else becomes an inline string cell.
            string Cell(string r, string v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                ? "<c r=\"" + r + "\"><v>" + v + "</v></c>" : "<c r=\"" + r + "\" t=\"inlineStr\"><is><t>" + v + "</t></is></c>";
            // Each "COL=value" argument becomes a cell in column COL of row n.
            string Row(int n, params string[] cells) => "<row r=\"" + n + "\">" + string.Concat(cells.Select(c => Cell(c.Split('=')[0] + n, c.Split('=')[1]))) + "</row>";
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                void Part(string name, string xml) { using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml); }
                // A minimal workbook: one sheet named DATAS, linked to sheet1.xml through the
                // relationships part.
                Part("xl/workbook.xml", "<workbook xmlns=\"" + main + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"DATAS\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Part("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                // The D1 header carries the epoch's date; F–H and J–L hold the two faces, and
                // column O holds the point name.
                Part("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + main + "\"><sheetData>"
                    + Row(1, "D=240301 SET1", "E=Point Name", "O=Point Name")
                    + Row(2, "O=P1", "F=100.000", "G=200", "H=50", "J=100.002", "K=200", "L=50")
                    + Row(3, "O=P2", "F=110", "G=210", "H=51", "J=110", "K=210", "L=51")
                    + "</sheetData></worksheet>");
            }
            MonitoringExcelEpoch epoch = MonitoringExcelImport.Load(path).Single();
            Assert.Equal(new DateTime(2024, 3, 1), epoch.Date);
            using (var project = new Project())
            {
                SessionAggregationPreview quality = project.Review(MonitoringExcelImport.Select(epoch, false, 5).Preview);
                // Two points × two faces give four rows.
                Assert.Equal(4, quality.Rows.Count);
                MeasurementSessionResult result = project.Commit(T1, quality, File.ReadAllBytes(path), "ExcelDATAS");
                MatrixCell p1 = project.Matrix().Cell("P1", result.SessionId);
                // P1's faces at 100.000 and 100.002 average to 100.001, and both are used.
                Assert.Equal(100.001, p1.Position.X, 9);
                Assert.Equal(2, p1.UsedCount);
            }
        }

        [Fact]
        public void SessionFileTakesTheTimeInItsNameAndIsStored()
        {
            string file = Path.Combine(TempDir(), "olcum_20240301_0800.txt");
            File.WriteAllText(file, "P1\t100.001\t200\t50\nP2\t110\t210\t51\n");
            // The file's write time is set to the second time, so the name and the file time
            // disagree.
            File.SetLastWriteTimeUtc(file, T2.UtcDateTime);
            var metadata = new ImportFileMetadata(Path.GetFileName(file), new DateTimeOffset(File.GetLastWriteTimeUtc(file)));
            MeasurementTimeDetection time = MonitoringDateDetector.Detect(metadata, TimeZoneInfo.Utc);
            // Because the two candidate times disagree, the source has to be confirmed; the file
            // name is chosen, which gives the first time.
            Assert.True(MonitoringDateDetector.RequiresSourceConfirmation(time));
            MonitoringDateDetector.SelectFilename(time);
            Assert.Equal(T1, time.SelectedTime);
            using (var project = new Project())
            {
                byte[] raw = File.ReadAllBytes(file);
                MeasurementImportPreview rows = MonitoringTextImport.ParseMeasurements(MonitoringTextImport.Decode(raw, false), TextImportOptions.Default, metadata);
                MeasurementSessionResult result = project.Commit(time.SelectedTime, project.Review(rows), raw, "ManualFile", time.SelectedSource);
                Assert.Equal(100.001, project.Matrix().Cell("P1", result.SessionId).Position.X, 9);
                // The chosen source is stored with the session.
                Assert.Equal("FileName", project.Db.Scalar("SELECT SelectedTimeSource FROM MeasurementSession WHERE Id=@p0", result.SessionId));
            }
        }

        [Fact]
        public void SessionImportRefusesDuplicatesClashesAndBlockingRows()
        {
            using (Project project = Measured(out _, out _))
            {
                string text = "P1\t100.0000\t200.0000\t50.0000\nP2\t110.0000\t210.0000\t51.0000";
                // The first session's text again, even a day later, counts as a duplicate.
                Assert.Throws<DuplicateImportException>(() => project.Import(T2.AddDays(1), text));
                // A different reading at the exact time of an existing session clashes with it.
                Assert.Throws<SessionConflictException>(() => project.Import(T2, "P1\t100.0030\t200\t50"));
                // A session before the first one breaks the chronology.
                Assert.Throws<SessionChronologyException>(() => project.Import(T1.AddDays(-1), "P1\t100.0040\t200\t50"));
                // A name with no target becomes a provisional target and is committed as a new one.
                MeasurementSessionResult added = project.Import(T2.AddDays(2), "P9\t1\t2\t3");
                Assert.Single(added.AffectedSeriesIds);

                // Two P1 readings 20 mm apart exceed the 5 mm horizontal tolerance.
                SessionAggregationPreview spread = project.Review(MonitoringTextImport.ParseMeasurements("P1\t100.000\t200\t50\nP1\t100.020\t200\t50", TextImportOptions.Default, null));
                Assert.Equal(QualityState.Warning, spread.Aggregates.Values.Single().Quality);
                Assert.True(spread.Aggregates.Values.Single().Issues.HasFlag(ObservationQualityIssue.HorizontalTolerance));
            }
        }

        [Fact]
        public void ReportAndExcelTableCarryTheZeroReadingAndDifference()
        {
            using (Project project = Measured(out _, out MeasurementSessionResult second))
            {
                List<ReportSample> samples = project.Report(T2.AddSeconds(1));
                // Two targets × two sessions.
                Assert.Equal(4, samples.Count);
                ReportSample p1 = samples.Single(s => s.Name == "P1" && s.SessionId == second.SessionId);
                Assert.Equal(2.0, p1.Difference.X, 6);
                // The zero reading is P1's first-session easting.
                Assert.Equal(100.0, p1.Zero.X, 6);
                Assert.Equal("ST1", p1.StationName);
                // With the second session's exact time as the end and no components, two samples
                // are left.
                Assert.Equal(2, project.Report(T2, false).Count);

                string path = Path.Combine(TempDir(), "tablo.xlsx");
                // Differences in millimetres, with coordinates and differences side by side.
                TargetMonitoringExcelExporter.Write(path, samples, TimeZoneInfo.Utc, TargetDifferenceUnit.Millimetre, TargetTableLayout.CoordinatesAndDifferences, new TargetTableViewOptions());
                using (ZipArchive zip = ZipFile.OpenRead(path))
                using (var reader = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()))
                {
                    string sheet = reader.ReadToEnd();
                    // Each row label joins the target and station names.
                    Assert.Contains("<t>P1 / ST1</t>", sheet);
                    // P1's second-session easting.
                    Assert.Contains("<v>100.002</v>", sheet);
                    Assert.Contains("<v>2.0000000000", sheet.Replace("<v>1.99999999", "<v>2.0000000000"));
                    Assert.NotNull(zip.GetEntry("xl/styles.xml"));
                }
                // 2 mm shown in metres is 0.002.
                Assert.Equal(0.002, TargetMonitoringExcelExporter.DisplayDifference(2.0, TargetDifferenceUnit.Metre), 9);
            }
        }

        [Fact]
        public void CsvStatisticsChartPngAndPdfComeFromTheReport()
        {
            using (Project project = Measured(out _, out _))
            {
                List<ReportSample> samples = project.Report(T2.AddSeconds(1));

                string csv = Path.Combine(TempDir(), "rapor.csv");
                _valmeTia.MonitoringModulu.Reporting.MonitoringReportBuilder.WriteTable(_valmeTia.MonitoringModulu.Reporting.MonitoringReportBuilder.Details(samples, Components.All), csv);
                // Exporting again over the earlier report replaces it.
                _valmeTia.MonitoringModulu.Reporting.MonitoringReportBuilder.WriteTable(_valmeTia.MonitoringModulu.Reporting.MonitoringReportBuilder.Details(samples, Components.All), csv);
                byte[] bytes = File.ReadAllBytes(csv);
                // The CSV starts with the UTF-8 byte order mark.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
                // Fields are separated by semicolons.
                Assert.Contains(";", Encoding.UTF8.GetString(bytes));
                Assert.Contains("Değerlendirilen monitoring=2 | Alarm=0", _valmeTia.MonitoringModulu.Reporting.MonitoringReportBuilder.BuildStatistics(samples, Components.X));

                using (var chart = new MonitoringTargetChart { Width = 900, Height = 500 })
                using (var image = new System.Drawing.Bitmap(900, 500))
                {
                    chart.SetData(samples, TargetChartMode.TimeX, "Gün", TimeZoneInfo.Utc);
                    // The rendered chart image is embedded in the PDF.
                    chart.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, 900, 500));
                    string pdf = Path.Combine(TempDir(), "rapor.pdf");
                    MonitoringEmbeddedPdfExporter.Export(pdf, samples, "Baraj", TimeZoneInfo.Utc, image, null, new Dictionary<string, RegionAlarmProfile>());
                    string text = Encoding.ASCII.GetString(File.ReadAllBytes(pdf));
                    Assert.StartsWith("%PDF-1.4", text);
                    // The PDF's page tree counts two pages.
                    Assert.Contains("/Count 2", text);
                }
                using (var panels = new MonitoringChart { Width = 900, Height = 500 })
                using (var image = new System.Drawing.Bitmap(900, 500))
                {
                    // Drawing finishes asynchronously; Pump waits for it, and the task must end
                    // without an exception.
                    System.Threading.Tasks.Task drawn = panels.SetDataAsync(samples, Components.All, true, false, true, true, TimeZoneInfo.Utc, new MonitoringAlarmRepository(project.Db).Load(Project.Region).Snapshot());
                    Assert.True(Pump(() => drawn.IsCompleted));
                    Assert.Null(drawn.Exception);
                    panels.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, 900, 500));
                }
            }
        }

        [Fact]
        public void ChartStyleAndSpreadsheetFilesRoundTrip()
        {
            string style = Path.Combine(TempDir(), "stil.1e1style");
            // Preset 3 written to a style file and read back keeps its zero mode and line width.
            TargetChartVisualSettings.Preset(3).Export(style);
            TargetChartVisualSettings back = TargetChartVisualSettings.Import(style);
            Assert.Equal(TargetZeroMode.BaselineDates, back.ZeroMode);
            Assert.Equal(2.7f, back.LineWidth);
            File.WriteAllText(style, "Style=Line");
            // A file with only a single style entry is refused as invalid.
            Assert.Throws<InvalidDataException>(() => TargetChartVisualSettings.Import(style));

            string sheet = Path.Combine(TempDir(), "noktalar.xls");
            // Writes an XML spreadsheet despite the .xls extension, so XDocument can load it.
            _valmeTia.BasitXlsxYazici.Yaz(sheet, new[] { "Nokta", "X" }, new List<object[]> { new object[] { "P<1>", 12.5 } });
            var xml = System.Xml.Linq.XDocument.Load(sheet);
            // Headers come first, then the values; "P<1>" survives XML escaping and 12.5 is
            // written as "12.5".
            Assert.Equal(new[] { "Nokta", "X", "P<1>", "12.5" }, xml.Descendants().Where(e => e.Name.LocalName == "Data").Select(e => e.Value));
        }

        [Fact]
        public void SessionDateChangeAndRemovalSpareTheZeroSource()
        {
            using (Project project = Measured(out MeasurementSessionResult first, out MeasurementSessionResult second))
            {
                var sessions = new MonitoringSessionRepository(project.Db);
                SessionMaintenanceInfo info = sessions.InspectForMaintenance(Project.Station, second.SessionId);
                // Moves the second session two hours later.
                sessions.ChangeMeasuredTime(info, T2.AddHours(2));
                Assert.Equal(T2.AddHours(2), sessions.InspectForMaintenance(Project.Station, second.SessionId).MeasuredTime);
                // The info taken before that change is refused for a second change.
                Assert.Throws<InvalidOperationException>(() => sessions.ChangeMeasuredTime(info, T2.AddHours(3)));

                SessionMaintenanceInfo source = sessions.InspectForMaintenance(Project.Station, first.SessionId);
                // The session that supplies the zero can be neither modified nor removed.
                Assert.False(source.CanModify);
                Assert.Throws<InvalidOperationException>(() => sessions.RemoveAcceptedSessionFromViews(source));

                // Removing the second session leaves only the zero session in the matrix.
                sessions.RemoveAcceptedSessionFromViews(sessions.InspectForMaintenance(Project.Station, second.SessionId));
                Assert.Single(project.Matrix().Sessions);
            }
        }

        [Fact]
        public void AlarmProfileTargetGroupsBackupAndArchivesAreStored()
        {
            using (Project project = Measured(out _, out _))
            {
                RegionAlarmProfile profile = new MonitoringAlarmRepository(project.Db).Load(Project.Region).Snapshot();
                profile.XMax = 12.5;
                // A saved limit is returned by a fresh load.
                new MonitoringAlarmRepository(project.Db).Save(profile, "test", DateTimeOffset.UtcNow);
                Assert.Equal(12.5, new MonitoringAlarmRepository(project.Db).Load(Project.Region).XMax);

                var groups = new MonitoringTargetGroupRepository(project.Db);
                MonitoringTargetGroup group = groups.Create("Kret");
                // Assigns only the first active target to the group.
                groups.AssignTargets(group.Id, groups.Targets(false).Select(t => t.TargetId).Take(1).ToArray(), true);
                Assert.Equal(1, groups.Groups().Single().TargetCount);
                groups.Delete(group.Id);
                Assert.Empty(groups.Groups());

                string copy = Path.Combine(TempDir(), "yedek.db");
                // The backup copy holds both accepted sessions; SQLite returns the count as a
                // long.
                project.Db.Backup(copy);
                using (var db = new MonitoringDatabase(copy, true))
                    Assert.Equal(2L, db.Scalar("SELECT count(*) FROM MeasurementSession WHERE Status='Accepted'"));

                // No archive is left pending, and the baseline commit has already written its
                // archive files.
                Assert.Equal(0, new MonitoringBaselineService(project.Db, project.Paths.BackupsDirectory).RetryPendingArchives());
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(project.Paths.BackupsDirectory, "BaselineSetArchive")));
            }
        }

        [Fact]
        public void LegacyProjectIsCopiedMigratedAndShowsItsReadings()
        {
            string legacy = Path.Combine(TempDir(), "Viyadük.monitoring.sqlite");
            using (var connection = new SQLiteConnection("Data Source=" + legacy))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // A minimal old-format project: one target K1 with one reading under the epoch
                    // id "e1", marked as schema version 4.
                    command.CommandText = @"CREATE TABLE Project(Id TEXT,Name TEXT,TimeZoneId TEXT,AxisX TEXT,AxisY TEXT,Revision INTEGER);
CREATE TABLE Region(Id TEXT,ProjectId TEXT,Name TEXT); CREATE TABLE Station(Id TEXT,ProjectId TEXT,RegionId TEXT,Name TEXT);
CREATE TABLE Target(Id TEXT,ProjectId TEXT,RegionId TEXT,Name TEXT,NameKey TEXT,X REAL,Y REAL,Z REAL,Description TEXT);
CREATE TABLE TargetIncarnation(Id TEXT,TargetId TEXT,Number INTEGER,StartedUtc TEXT,EndedUtc TEXT);
CREATE TABLE MonitoringSeries(Id TEXT,StationId TEXT,IncarnationId TEXT,StartedUtc TEXT,EndedUtc TEXT);
CREATE TABLE Reading(Id TEXT,SeriesId TEXT,EpochId TEXT,MeasuredUtc TEXT,X REAL,Y REAL,Z REAL,BaselineId TEXT);
INSERT INTO Project VALUES('p','Viyadük','UTC','Easting','Northing',1); INSERT INTO Region VALUES('r','p','A'); INSERT INTO Station VALUES('s','p','r','S');
INSERT INTO Target VALUES('t','p','r','K1','K1',1,2,3,''); INSERT INTO TargetIncarnation VALUES('i','t',1,'0001-01-01T00:00:00.0000000+00:00',NULL);
INSERT INTO MonitoringSeries VALUES('m','s','i','0001-01-01T00:00:00.0000000+00:00',NULL);
INSERT INTO Reading VALUES('r1','m','e1','2020-01-01T00:00:00.0000000+00:00',1,2,3,NULL);
PRAGMA user_version=4;";
                    command.ExecuteNonQuery();
                }
            }
            // The new folder is named after the old file's name before ".monitoring.sqlite".
            MonitoringProjectPaths paths = MonitoringProjectPaths.ConvertLegacy(legacy, TempDir());
            Assert.EndsWith(Path.Combine("Viyadük_1E1Monitoring", "monitoring.db"), paths.DatabasePath);
            string backup = Path.Combine(paths.BackupsDirectory, "PreMigration_v4_1.db");
            using (var db = new MonitoringDatabase(paths.DatabasePath, false))
            {
                // Migrating from version 4 first writes the pre-migration backup under this name.
                MonitoringMigrations.EnsureCurrent(db, backup);
                Assert.True(File.Exists(backup));
                // The old reading shows up as a cell under its old epoch id.
                MatrixCell cell = new MonitoringMatrixService(db).GetMatrix(new MatrixQuery { StationId = "s", TargetLimit = 10, SessionLimit = 10 }).Cell("K1", "e1");
                // A legacy reading without raw data is marked as such and cannot be modified.
                Assert.Equal("LegacyNoRaw", cell.QualityCode);
                Assert.False(new MonitoringSessionRepository(db).InspectForMaintenance("s", "e1").CanModify);
            }
        }
    }
}
