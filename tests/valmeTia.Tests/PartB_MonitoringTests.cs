using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using _valmeTia.MonitoringModulu.Application;
using _valmeTia.MonitoringModulu.Domain;
using _valmeTia.MonitoringModulu.Security;
using _valmeTia.MonitoringModulu.Storage;
using _valmeTia.MonitoringModulu.UI;
using Xunit;

namespace valmeTia.Tests
{
    /// <summary>
    /// The monitoring module. The licence gate (MonitoringAccess → Class6) stays closed with the
    /// refusing licence stand-in, so the jobs are run on the workspace it guards, handed an access
    /// object that does not consult the licence.
    /// </summary>
    [Collection("host")]
    public class PartB_MonitoringTests
    {
        private sealed class Behind : IMonitoringAccess { public void EnsureAllowed() { } }

        private static readonly DateTimeOffset T1 = new DateTimeOffset(2024, 3, 1, 8, 0, 0, TimeSpan.Zero);
        private static readonly DateTimeOffset T2 = new DateTimeOffset(2024, 4, 1, 8, 0, 0, TimeSpan.Zero);

        private static string TempDir()
        {
            string path = Path.Combine(Path.GetTempPath(), "partB_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A project with one region, one station and the targets P1 and P2.</summary>
        private static MonitoringWorkspace Project(out string station)
        {
            var workspace = new MonitoringWorkspace(new Behind());
            workspace.Create(TempDir(), "Baraj", "Easting", "Northing", "UTC");
            NamedItem region = workspace.AddRegion("Gövde");
            station = workspace.AddStation(region.Id, "ST1").Id;
            workspace.ImportPoints(station, MonitoringTextImport.Parse("P1\t100\t200\t50\nP2\t110\t210\t51", '\t', CultureInfo.InvariantCulture, false, false));
            return workspace;
        }

        private static MeasurementSessionResult Import(MonitoringWorkspace workspace, string station, DateTimeOffset time, string text)
        {
            MeasurementImportPreview preview = workspace.PreviewMeasurementSession(station, text, TextImportOptions.Default, null, time);
            SessionAggregationPreview quality = workspace.PreviewMeasurementQuality(preview, workspace.DefaultObservationTolerances(station), new ObservationDecisionDraft[0]);
            return workspace.ImportMeasurementSession(new MeasurementSessionCommit
            {
                StationId = station, MeasuredTime = time, SelectedTimeSource = SelectedTimeSource.User, SourceKind = "ManualFile",
                RawBytes = Encoding.UTF8.GetBytes(text), OriginalFileName = "olcum.txt", Aggregation = quality, Actor = "test"
            });
        }

        /// <summary>Two sessions, the first made the zero: P1 moves 2 mm east, P2 stays.</summary>
        private static MonitoringWorkspace Measured(out string station, out MeasurementSessionResult first, out MeasurementSessionResult second)
        {
            MonitoringWorkspace workspace = Project(out station);
            first = Import(workspace, station, T1, "P1\t100.0000\t200.0000\t50.0000\nP2\t110.0000\t210.0000\t51.0000");
            BaselinePreview preview = workspace.PreviewBaseline(new BaselineSelection
            {
                StationId = station, SessionIds = new[] { first.SessionId }, SeriesIds = first.AffectedSeriesIds
            });
            foreach (BaselinePreviewItem item in preview.Items) item.SingleApproved = true;
            workspace.CommitBaseline(preview, "ilk sıfır", "test");
            second = Import(workspace, station, T2, "P1\t100.0020\t200.0000\t50.0000\nP2\t110.0000\t210.0000\t51.0000");
            return workspace;
        }

        [Fact]
        public void RibbonCommandExistsAndTheLicenceGateStaysClosed()
        {
            Assert.True(StandIn.Host.HasCommand("1E1_MONITORING"));
            Assert.True(StandIn.Host.HasCommand("PELNEVIO_MONITORING"));
            HostSession.Type("1E1_MONITORING");
            Assert.DoesNotContain(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>(), form => form is MonitoringForm);
            Assert.Throws<UnauthorizedAccessException>(() => new MonitoringAccess().EnsureAllowed());
            Assert.Throws<UnauthorizedAccessException>(() => new MonitoringWorkspace(new MonitoringAccess()).Create(TempDir(), "X", "Easting", "Northing", "UTC"));
        }

        private static bool Pump(Func<bool> done)
        {
            for (int i = 0; i < 300 && !done(); i++) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return done();
        }

        [Fact]
        public void MonitoringWindowOpensARecentProjectImportsPointsAndAddsARegion()
        {
            var workspace = new MonitoringWorkspace(new Behind());
            workspace.Create(TempDir(), "Köprü", "Easting", "Northing", "UTC");
            workspace.AddStation(workspace.AddRegion("Ayak").Id, "ST1");
            MonitoringProjectHistory.Load().Remember(workspace.ProjectRoot, null);
            string points = Path.Combine(TempDir(), "noktalar.txt");
            File.WriteAllText(points, "K1\t10\t20\t5\tkenar\nK2\t11\t21\t5\torta\n");

            var form = new MonitoringForm(new Behind());
            try
            {
                StandIn.FormDriver.ShowModeless(form);
                ListBox[] lists = StandIn.FormDriver.AllControls(form).OfType<ListBox>().ToArray();
                Assert.True(Pump(() => lists[2].Items.Count > 0));
                HostSession.Type("select ListBox#2 0", "click Seçili projeyi aç");
                Assert.True(Pump(() => lists[0].Items.Count == 1));
                HostSession.Type("select ListBox#0 0");
                Assert.True(Pump(() => lists[1].Items.Count == 1));
                HostSession.Type("select ListBox#1 0", "click Nokta tanımlarını yükle",
                    "set TextBox#0 " + points, "select ComboBox#0 1", "select ComboBox#0 0", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "click Noktaları içe aktar");
                Assert.True(Pump(() => workspace.TargetCatalog(false).Count == 2));
                HostSession.Type("click + Bölge", "set TextBox#0 Kıyı", "click Kaydet");
                Assert.True(Pump(() => lists[0].Items.Count == 2));
                Assert.Equal(new[] { "Ayak", "Kıyı" }, workspace.Regions().Select(r => r.Name));
            }
            finally { form.Close(); }
        }

        [Fact]
        public void NewProjectOpensAgainWithItsTimeZoneAndAxes()
        {
            string parent = TempDir();
            var workspace = new MonitoringWorkspace(new Behind());
            workspace.Create(parent, "Tünel", "Northing", "Easting", "UTC");
            Assert.Equal(Path.Combine(parent, "Tünel_1E1Monitoring", "monitoring.db"), workspace.DatabasePath);
            Assert.Throws<IOException>(() => workspace.Create(parent, "Tünel", "Easting", "Northing", "UTC"));

            var reopened = new MonitoringWorkspace(new Behind());
            reopened.Open(Path.Combine(parent, "Tünel_1E1Monitoring"));
            Assert.Equal("X=Northing, Y=Easting", reopened.AxisDescription);
            Assert.Equal("UTC", reopened.ProjectTimeZone.Id);
            Assert.Throws<FileNotFoundException>(() => reopened.Open(parent));
        }

        [Fact]
        public void EmptyProjectFolderIsRebuiltAndLeftoversAreRemoved()
        {
            string parent = TempDir();
            string empty = Directory.CreateDirectory(Path.Combine(parent, "Eski_1E1Monitoring")).FullName;
            string leftover = Directory.CreateDirectory(Path.Combine(parent, "Yeni_1E1Monitoring.creating-" + Guid.NewGuid())).FullName;
            var workspace = new MonitoringWorkspace(new Behind());
            Assert.Equal(empty, workspace.FindRecoverableEmptyProjectFolder(empty));
            Assert.Null(workspace.FindRecoverableEmptyProjectFolder(parent));
            workspace.RestoreEmptyProjectFolder(empty, "Easting", "Northing", "UTC");
            Assert.True(File.Exists(Path.Combine(empty, "monitoring.db")));
            Assert.Null(workspace.FindRecoverableEmptyProjectFolder(empty));

            Assert.Equal(new[] { leftover }, workspace.RecoveryArtifacts(parent));
            Assert.Throws<InvalidOperationException>(() => workspace.RemoveRecoveryArtifact(parent, empty));
            workspace.RemoveRecoveryArtifact(parent, leftover);
            Assert.False(Directory.Exists(leftover));
        }

        [Fact]
        public void ImportedSessionsFillTheMatrixWithDisplacementsFromTheZero()
        {
            MonitoringWorkspace workspace = Measured(out string station, out MeasurementSessionResult first, out MeasurementSessionResult second);
            Assert.Equal(2, first.RawCount);
            Assert.True(workspace.HasAnyBaseline());
            Assert.True(File.Exists(second.ArchivePath));

            MatrixPage page = workspace.GetMatrix(new MatrixQuery { StationId = station, TargetLimit = 50, SessionLimit = 50 });
            Assert.Equal(new[] { "P1", "P2" }, page.Targets.Select(t => t.TargetName));
            Assert.Equal(2, page.Sessions.Count);
            MatrixCell moved = page.Cell("P1", second.SessionId);
            Assert.Equal(BaselineRelation.PostBaseline, moved.Resolution.Relation);
            Assert.Equal(2.0, moved.Difference.X, 6);
            Assert.Equal(0.0, moved.Difference.Y, 6);
            Assert.Equal(BaselineRelation.BaselineSource, page.Cell("P1", first.SessionId).Resolution.Relation);

            ObservationDetailPage details = workspace.GetObservationDetails(moved.AggregateId, 0, 10);
            Assert.Single(details.Rows);
            Assert.True(details.Rows[0].IsUsed);
        }

        [Fact]
        public void ExcelDatasSheetImportsBothFacesAsOneSessionMean()
        {
            MonitoringWorkspace workspace = Project(out string station);
            string path = Path.Combine(TempDir(), "olcum.xlsx");
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            string Cell(string r, string v) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                ? "<c r=\"" + r + "\"><v>" + v + "</v></c>" : "<c r=\"" + r + "\" t=\"inlineStr\"><is><t>" + v + "</t></is></c>";
            string Row(int n, params string[] cells) => "<row r=\"" + n + "\">" + string.Concat(cells.Select(c => Cell(c.Split('=')[0] + n, c.Split('=')[1]))) + "</row>";
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                void Part(string name, string xml) { using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml); }
                Part("xl/workbook.xml", "<workbook xmlns=\"" + main + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"DATAS\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Part("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                Part("xl/worksheets/sheet1.xml", "<worksheet xmlns=\"" + main + "\"><sheetData>"
                    + Row(1, "D=240301 SET1", "E=Point Name", "O=Point Name")
                    + Row(2, "O=P1", "F=100.000", "G=200", "H=50", "J=100.002", "K=200", "L=50")
                    + Row(3, "O=P2", "F=110", "G=210", "H=51", "J=110", "K=210", "L=51")
                    + "</sheetData></worksheet>");
            }
            MonitoringExcelEpoch epoch = MonitoringExcelImport.Load(path).Single();
            Assert.Equal(new DateTime(2024, 3, 1), epoch.Date);
            MeasurementImportPreview preview = workspace.BindImportTargets(station, MonitoringExcelImport.Select(epoch, false, 5).Preview, T1);
            SessionAggregationPreview quality = workspace.PreviewMeasurementQuality(preview, workspace.DefaultObservationTolerances(station), null);
            Assert.Equal(4, quality.Rows.Count);
            MeasurementSessionResult result = workspace.ImportMeasurementSession(new MeasurementSessionCommit
            {
                StationId = station, MeasuredTime = T1, SelectedTimeSource = SelectedTimeSource.User, SourceKind = "ExcelDATAS",
                RawBytes = File.ReadAllBytes(path), OriginalFileName = "olcum.xlsx", Aggregation = quality, Actor = "test"
            });
            MatrixCell p1 = workspace.GetMatrix(new MatrixQuery { StationId = station, TargetLimit = 10, SessionLimit = 10 }).Cell("P1", result.SessionId);
            Assert.Equal(100.001, p1.Position.X, 9);
            Assert.Equal(2, p1.UsedCount);
        }

        [Fact]
        public void SessionImportDialogReviewsAFileAndItsCommitIsStored()
        {
            MonitoringWorkspace workspace = Project(out string station);
            string file = Path.Combine(TempDir(), "olcum_20240301_0800.txt");
            File.WriteAllText(file, "P1\t100.001\t200\t50\nP2\t110\t210\t51\n");
            File.SetLastWriteTimeUtc(file, new DateTime(2024, 3, 1, 8, 0, 0, DateTimeKind.Utc));
            using (var dialog = new MonitoringSessionImportDialog(workspace, station, file))
            {
                StandIn.Host.Out = new StringWriter();
                StandIn.Host.In = new StringReader(string.Join("\n", Enumerable.Repeat("", 30))
                    + "\nclick Hedef / yüz eşleştirmesini onayla\n\nclick Eşleştirmeleri onayla\n\n\n\n\n\n\n\n\nclick Oturumu kabul et\n");
                Assert.Equal(DialogResult.OK, StandIn.FormDriver.ShowModal(dialog));
                Assert.Equal(T1, dialog.Command.MeasuredTime);
                Assert.Equal(SelectedTimeSource.FileName, dialog.Command.SelectedTimeSource);
                MeasurementSessionResult result = workspace.ImportMeasurementSession(dialog.Command);
                Assert.Equal(100.001, workspace.GetMatrix(new MatrixQuery { StationId = station, TargetLimit = 10, SessionLimit = 10 }).Cell("P1", result.SessionId).Position.X, 9);
            }
        }

        [Fact]
        public void SessionImportRefusesDuplicatesClashesAndBlockingRows()
        {
            MonitoringWorkspace workspace = Measured(out string station, out MeasurementSessionResult first, out _);
            string text = "P1\t100.0000\t200.0000\t50.0000\nP2\t110.0000\t210.0000\t51.0000";
            Assert.Throws<DuplicateImportException>(() => Import(workspace, station, T2.AddDays(1), text));
            Assert.Throws<SessionConflictException>(() => Import(workspace, station, T2, "P1\t100.0030\t200\t50"));
            Assert.Throws<SessionChronologyException>(() => Import(workspace, station, T1.AddDays(-1), "P1\t100.0040\t200\t50"));
            // A name with no target becomes a provisional target and is committed as a new one.
            MeasurementSessionResult added = Import(workspace, station, T2.AddDays(2), "P9\t1\t2\t3");
            Assert.Single(added.AffectedSeriesIds);

            SessionAggregationPreview spread = workspace.PreviewMeasurementQuality(
                workspace.PreviewMeasurementSession(station, "P1\t100.000\t200\t50\nP1\t100.020\t200\t50", TextImportOptions.Default, null, T2.AddDays(3)),
                workspace.DefaultObservationTolerances(station), null);
            Assert.Equal(QualityState.Warning, spread.Aggregates.Values.Single().Quality);
            Assert.True(spread.Aggregates.Values.Single().Issues.HasFlag(ObservationQualityIssue.HorizontalTolerance));
        }

        [Fact]
        public void ReportAndExcelTableCarryTheZeroReadingAndDifference()
        {
            MonitoringWorkspace workspace = Measured(out string station, out MeasurementSessionResult first, out MeasurementSessionResult second);
            IReadOnlyList<string> series = workspace.SeriesIdsForTargets(workspace.TargetCatalog(false).Select(t => t.TargetId).ToArray(), false);
            List<ReportSample> samples = workspace.Report(new ReportRequest { SeriesIds = series.ToArray(), From = T1, Until = T2.AddSeconds(1), Components = Components.All, Include3D = true });
            Assert.Equal(4, samples.Count);
            ReportSample p1 = samples.Single(s => s.Name == "P1" && s.SessionId == second.SessionId);
            Assert.Equal(2.0, p1.Difference.X, 6);
            Assert.Equal(100.0, p1.Zero.X, 6);
            Assert.Equal("ST1", p1.StationName);
            Assert.Equal(2, workspace.Report(new ReportRequest { SeriesIds = series.ToArray(), From = T1, Until = T2 }).Count);

            string path = Path.Combine(TempDir(), "tablo.xlsx");
            TargetMonitoringExcelExporter.Write(path, samples, TimeZoneInfo.Utc, TargetDifferenceUnit.Millimetre, TargetTableLayout.CoordinatesAndDifferences, new TargetTableViewOptions());
            using (ZipArchive zip = ZipFile.OpenRead(path))
            using (var reader = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()))
            {
                string sheet = reader.ReadToEnd();
                Assert.Contains("<t>P1 / ST1</t>", sheet);
                Assert.Contains("<v>100.002</v>", sheet);
                Assert.Contains("<v>2.0000000000", sheet.Replace("<v>1.99999999", "<v>2.0000000000"));
                Assert.NotNull(zip.GetEntry("xl/styles.xml"));
            }
            Assert.Equal(0.002, TargetMonitoringExcelExporter.DisplayDifference(2.0, TargetDifferenceUnit.Metre), 9);
        }

        [Fact]
        public void CsvStatisticsChartPngAndPdfComeFromTheReport()
        {
            MonitoringWorkspace workspace = Measured(out string station, out _, out MeasurementSessionResult second);
            IReadOnlyList<string> series = workspace.SeriesIdsForTargets(workspace.TargetCatalog(false).Select(t => t.TargetId).ToArray(), false);
            List<ReportSample> samples = workspace.Report(new ReportRequest { SeriesIds = series.ToArray(), From = T1, Until = T2.AddSeconds(1), Components = Components.All, Include3D = true });

            string csv = Path.Combine(TempDir(), "rapor.csv");
            _valmeTia.MonitoringModulu.Reporting.MonitoringReportBuilder.WriteTable(_valmeTia.MonitoringModulu.Reporting.MonitoringReportBuilder.Details(samples, Components.All), csv);
            byte[] bytes = File.ReadAllBytes(csv);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            Assert.Contains(";", Encoding.UTF8.GetString(bytes));
            Assert.Contains("Değerlendirilen monitoring=2 | Alarm=0", _valmeTia.MonitoringModulu.Reporting.MonitoringReportBuilder.BuildStatistics(samples, Components.X));

            using (var chart = new MonitoringTargetChart { Width = 900, Height = 500 })
            using (var image = new System.Drawing.Bitmap(900, 500))
            {
                chart.SetData(samples, TargetChartMode.TimeX, "Gün", TimeZoneInfo.Utc);
                chart.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, 900, 500));
                string pdf = Path.Combine(TempDir(), "rapor.pdf");
                MonitoringEmbeddedPdfExporter.Export(pdf, samples, "Baraj", TimeZoneInfo.Utc, image, null, new Dictionary<string, RegionAlarmProfile>());
                string text = Encoding.ASCII.GetString(File.ReadAllBytes(pdf));
                Assert.StartsWith("%PDF-1.4", text);
                Assert.Contains("/Count 2", text);
            }
        }

        [Fact]
        public void ChartStyleAndSpreadsheetFilesRoundTrip()
        {
            string style = Path.Combine(TempDir(), "stil.1e1style");
            TargetChartVisualSettings.Preset(3).Export(style);
            TargetChartVisualSettings back = TargetChartVisualSettings.Import(style);
            Assert.Equal(TargetZeroMode.BaselineDates, back.ZeroMode);
            Assert.Equal(2.7f, back.LineWidth);
            File.WriteAllText(style, "Style=Line");
            Assert.Throws<InvalidDataException>(() => TargetChartVisualSettings.Import(style));

            string sheet = Path.Combine(TempDir(), "noktalar.xls");
            _valmeTia.BasitXlsxYazici.Yaz(sheet, new[] { "Nokta", "X" }, new List<object[]> { new object[] { "P<1>", 12.5 } });
            var xml = System.Xml.Linq.XDocument.Load(sheet);
            Assert.Equal(new[] { "Nokta", "X", "P<1>", "12.5" }, xml.Descendants().Where(e => e.Name.LocalName == "Data").Select(e => e.Value));
        }

        [Fact]
        public void SessionDateChangeAndRemovalBackUpFirstAndSpareTheZeroSource()
        {
            MonitoringWorkspace workspace = Measured(out string station, out MeasurementSessionResult first, out MeasurementSessionResult second);
            SessionMaintenanceInfo info = workspace.InspectMeasurementSession(station, second.SessionId);
            string backup = workspace.CorrectMeasurementSessionTime(info, T2.AddHours(2));
            Assert.True(File.Exists(backup));
            Assert.Equal(T2.AddHours(2), workspace.InspectMeasurementSession(station, second.SessionId).MeasuredTime);
            Assert.Throws<InvalidOperationException>(() => workspace.CorrectMeasurementSessionTime(info, T2.AddHours(3)));

            SessionMaintenanceInfo source = workspace.InspectMeasurementSession(station, first.SessionId);
            Assert.False(source.CanModify);
            Assert.Throws<InvalidOperationException>(() => workspace.DeleteMeasurementSession(source));

            workspace.DeleteMeasurementSession(workspace.InspectMeasurementSession(station, second.SessionId));
            Assert.Single(workspace.GetMatrix(new MatrixQuery { StationId = station, TargetLimit = 50, SessionLimit = 50 }).Sessions);
        }

        [Fact]
        public void ReplacedTargetStartsANewIncarnationAndSeries()
        {
            MonitoringWorkspace workspace = Measured(out string station, out _, out MeasurementSessionResult second);
            string p1 = workspace.GetMatrix(new MatrixQuery { StationId = station, TargetLimit = 50, SessionLimit = 50 }).Targets.First().SeriesId;
            Assert.Throws<InvalidOperationException>(() => workspace.ReplaceTarget(p1, T2.AddDays(-1), "yeni prizma"));
            workspace.ReplaceTarget(p1, T2.AddDays(1), "yeni prizma");
            MatrixPage history = workspace.GetMatrix(new MatrixQuery { StationId = station, TargetLimit = 50, SessionLimit = 50, IncludeHistory = true });
            Assert.Equal(new[] { 1, 2 }, history.Targets.Where(t => t.TargetName == "P1").Select(t => t.TargetVersion));
            Assert.Equal(2, workspace.GetMatrix(new MatrixQuery { StationId = station, TargetLimit = 50, SessionLimit = 50 }).Targets.Count);
        }

        [Fact]
        public void AlarmProfileTargetGroupsBackupAndArchivesAreStored()
        {
            MonitoringWorkspace workspace = Measured(out string station, out _, out _);
            string region = workspace.Regions().Single().Id;
            RegionAlarmProfile profile = workspace.AlarmProfile(region);
            profile.XMax = 12.5;
            workspace.SaveAlarmProfile(profile, "test", workspace.DatabasePath);
            Assert.Equal(12.5, workspace.AlarmProfile(region).XMax);

            MonitoringTargetGroup group = workspace.AddTargetGroup("Kret");
            workspace.AssignTargetGroup(group.Id, workspace.TargetCatalog(false).Select(t => t.TargetId).Take(1).ToArray(), true);
            Assert.Equal(1, workspace.TargetGroups().Single().TargetCount);
            workspace.DeleteTargetGroup(group.Id);
            Assert.Empty(workspace.TargetGroups());

            string copy = Path.Combine(TempDir(), "yedek.db");
            workspace.Backup(copy);
            using (var db = new MonitoringDatabase(copy, true))
                Assert.Equal(2L, db.Scalar("SELECT count(*) FROM MeasurementSession WHERE Status='Accepted'"));

            workspace.ExportBaselineArchives();
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(workspace.BackupsDirectory, "BaselineSetArchive")));
            Assert.Single(workspace.Baselines(workspace.GetMatrix(new MatrixQuery { StationId = station, TargetLimit = 1, SessionLimit = 1 }).Targets[0].SeriesId).Rows);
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
            string parent = TempDir();
            var workspace = new MonitoringWorkspace(new Behind());
            workspace.ConvertLegacy(legacy, parent);
            Assert.EndsWith(Path.Combine("Viyadük_1E1Monitoring", "monitoring.db"), workspace.DatabasePath);
            Assert.Single(Directory.GetFiles(workspace.BackupsDirectory, "PreMigration_v4_*.db"));
            MatrixCell cell = workspace.GetMatrix(new MatrixQuery { StationId = "s", TargetLimit = 10, SessionLimit = 10 }).Cell("K1", "e1");
            Assert.Equal("LegacyNoRaw", cell.QualityCode);
            Assert.False(workspace.InspectMeasurementSession("s", "e1").CanModify);
        }
    }
}
