/*
 * Manages one monitoring project at a time and exposes the application's operations on it. A
 * project becomes current only after Create, Open, RestoreEmptyProjectFolder or ConvertLegacy
 * succeeds. Those methods resolve the project folders, migrate the database to schema version 5
 * and load the project's time zone and axis mapping. Almost every later operation calls OpenDb,
 * which checks access, opens a fresh MonitoringDatabase on DatabasePath, migrates it if needed,
 * and returns it for a single using block. The work is then done through direct SQL or the
 * repository and service classes. Writes that change targets, regions or stations also add a row
 * to the Audit table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using _valmeTia.MonitoringModulu.Domain;
using _valmeTia.MonitoringModulu.Security;
using _valmeTia.MonitoringModulu.Storage;
using _valmeTia.MonitoringModulu.Analysis;

namespace _valmeTia.MonitoringModulu.Application
{
    internal sealed class MonitoringWorkspace
    {
        /// <summary>
        /// Access gate checked before project and database operations, either directly or through
        /// OpenDb.
        /// </summary>
        private readonly IMonitoringAccess access;
        /// <summary>
        /// ProjectRoot and the four paths below stay null until a project is created or opened;
        /// OpenDb refuses to run while DatabasePath is blank.
        /// </summary>
        internal string ProjectRoot { get; private set; }
        internal string DatabasePath { get; private set; }
        internal string RawDataDirectory { get; private set; }
        internal string ReportsDirectory { get; private set; }
        internal string BackupsDirectory { get; private set; }
        /// <summary>
        /// Starts as the local zone and is replaced by the project's stored zone on open or create;
        /// Baselines uses it to format effective times.
        /// </summary>
        internal TimeZoneInfo ProjectTimeZone { get; private set; } = TimeZoneInfo.Local;
        /// <summary>
        /// Display text of the form "X=&lt;axisX&gt;, Y=&lt;axisY&gt;", rebuilt from the Project
        /// row each time a project is opened or created.
        /// </summary>
        internal string AxisDescription { get; private set; } = "";

        internal MonitoringWorkspace(IMonitoringAccess access) { this.access = access; }

        internal void Authorize() => access.EnsureAllowed();
        /// <summary>
        /// New row key as a 36-character hyphenated GUID string.
        /// </summary>
        private static string Id() => Guid.NewGuid().ToString("D");
        /// <summary>
        /// Converts to UTC and writes the ISO 8601 round-trip form. Every value then has the same
        /// fixed-width layout and a +00:00 offset, so SQL text comparisons and
        /// string.CompareOrdinal on these strings follow chronological order.
        /// </summary>
        private static string Utc(DateTimeOffset value)
            => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns an open, migrated database that the caller must dispose. If migration or the
        /// version check fails, the connection is disposed here before the exception continues, so
        /// no handle leaks.
        /// </summary>
        private MonitoringDatabase OpenDb()
        {
            access.EnsureAllowed();
            if (string.IsNullOrWhiteSpace(DatabasePath)) throw new InvalidOperationException("Önce proje açın.");
            var db = new MonitoringDatabase(DatabasePath, false);
            try
            {
                // The version is read before migration so the backup file name records the schema
                // the data came from.
                int sourceSchema = db.SchemaVersion;
                MonitoringMigrations.EnsureCurrent(db, MigrationBackupPath(BackupsDirectory, sourceSchema));
                // After EnsureCurrent, anything other than version 5 is rejected rather than used
                // with queries written for that schema.
                if (db.SchemaVersion != 5)
                    throw new InvalidOperationException("Desteklenmeyen monitoring şema sürümü.");
                return db;
            }
            catch { db.Dispose(); throw; }
        }

        /// <summary>
        /// Picks the file that holds the pre-migration copy. An existing backup for the same source
        /// version is reused, choosing the first name in case-insensitive order, so repeated opens
        /// do not pile up copies. For example, with source version 3 the pattern is
        /// "PreMigration_v3_*.db". Only when none exists is a new name built from the current UTC
        /// time to the millisecond.
        /// </summary>
        private static string MigrationBackupPath(string backups, int sourceVersion)
        {
            string pattern = "PreMigration_v" + sourceVersion + "_*.db";
            if (Directory.Exists(backups))
            {
                string existing = Directory.GetFiles(backups, pattern)
                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(existing)) return existing;
            }

            return Path.Combine(backups, "PreMigration_v" + sourceVersion + "_" +
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture) +
                ".db");
        }

        /// <summary>
        /// Inserts one Audit row with a new id, the current UTC time, the OS user name, and the
        /// given action, entity id and detail. Callers invoke it inside their own db.Atomic
        /// callback so it is grouped with the change it records.
        /// </summary>
        private static void Audit(MonitoringDatabase db, string action, string entity, string detail)
        {
            db.Execute("INSERT INTO Audit VALUES(@p0,@p1,@p2,@p3,@p4,@p5)",
                Id(), Utc(DateTimeOffset.UtcNow), Environment.UserName, action, entity, detail);
        }

        /// <summary>
        /// Same as the full overload, using the machine's local time zone as the project zone.
        /// </summary>
        internal void Create(string parentDirectory, string name, string axisX, string axisY)
        {
            Create(parentDirectory, name, axisX, axisY, TimeZoneInfo.Local.Id);
        }

        /// <summary>
        /// Creates the project folders and database, writes the single Project row, and only then
        /// makes it the current project. If anything fails, the workspace keeps whatever project it
        /// had before.
        /// </summary>
        internal void Create(string parentDirectory, string name, string axisX, string axisY,
            string timeZoneId)
        {
            access.EnsureAllowed();
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Proje adı gerekli.");
            if (string.IsNullOrWhiteSpace(timeZoneId)) throw new ArgumentException("Proje saat dilimi gerekli.");
            // Resolves the zone before any folder is created, so an unknown id throws with nothing
            // written to disk.
            TimeZoneInfo timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

            var paths = MonitoringProjectPaths.Create(parentDirectory, name);
            try
            {
                // The Project row stores the resolved zone's Id, the trimmed name, the two axis
                // names and a trailing constant 1.
                using (var db = new MonitoringDatabase(paths.DatabasePath, false))
                    db.Atomic(() => db.Execute("INSERT INTO Project VALUES(@p0,@p1,@p2,@p3,@p4,1)",
                        Id(), name.Trim(), timeZone.Id,
                        axisX, axisY));
                // Paths, time zone and axis text are set only after the database write completed.
                SetPaths(paths);
                ProjectTimeZone = timeZone;
                AxisDescription = "X=" + axisX + ", Y=" + axisY;
            }
            catch
            {
                // On failure the partly built project folder is renamed to
                // "<root>.creating-<guid>" so the same project name can be created again.
                string aside = paths.RootDirectory + ".creating-" + Id();
                try
                {
                    // Errors from the rename are swallowed, so the exception the caller sees is
                    // always the one that made creation fail.
                    if (Directory.Exists(paths.RootDirectory) && !Directory.Exists(aside))
                        Directory.Move(paths.RootDirectory, aside);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                // Rethrows the original exception with its stack trace.
                throw;
            }
        }

        /// <summary>
        /// Delegates the search to MonitoringProjectPaths after the access check, and returns
        /// whatever folder path it reports.
        /// </summary>
        internal string FindRecoverableEmptyProjectFolder(string selectedDirectory)
        {
            access.EnsureAllowed();
            return MonitoringProjectPaths.FindRecoverableEmptyProjectFolder(selectedDirectory);
        }

        /// <summary>
        /// Rebuilds an empty project folder with the given axis mapping and zone, then opens it
        /// like any other project.
        /// </summary>
        internal void RestoreEmptyProjectFolder(string directory, string axisX, string axisY,
            string timeZoneId)
        {
            access.EnsureAllowed();
            if (string.IsNullOrWhiteSpace(timeZoneId)) throw new ArgumentException("Proje saat dilimi gerekli.");
            // The lookup is done only for its exception, which rejects an unknown zone before any
            // files are touched.
            TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            // Only two mappings pass: X=Easting with Y=Northing, or X=Northing with Y=Easting. Any
            // other pair throws.
            if ((axisX != "Easting" || axisY != "Northing") && (axisX != "Northing" || axisY != "Easting"))
                throw new ArgumentException("Geçersiz koordinat eşlemesi.");
            OpenPaths(MonitoringProjectPaths.RestoreEmptyProjectFolder(
                directory, axisX, axisY, timeZoneId));
        }

        /// <summary>
        /// Accepts either a project folder or a database file path; MonitoringProjectPaths resolves
        /// which one it is.
        /// </summary>
        internal void Open(string directoryOrDatabasePath)
        {
            access.EnsureAllowed();
            OpenPaths(MonitoringProjectPaths.Open(directoryOrDatabasePath));
        }

        /// <summary>
        /// Converts a legacy database into a new project under destinationParent and opens the
        /// result as the current project.
        /// </summary>
        internal void ConvertLegacy(string legacyDatabasePath, string destinationParent)
        {
            access.EnsureAllowed();
            OpenPaths(MonitoringProjectPaths.ConvertLegacy(legacyDatabasePath, destinationParent));
        }

        /// <summary>
        /// Lists leftover items under parentDirectory as reported by MonitoringProjectPaths, such
        /// as the ".creating-" folders that Create renames aside.
        /// </summary>
        internal IReadOnlyList<string> RecoveryArtifacts(string parentDirectory)
        {
            access.EnsureAllowed();
            return MonitoringProjectPaths.FindRecoveryArtifacts(parentDirectory);
        }

        internal void RemoveRecoveryArtifact(string parentDirectory, string artifactPath)
        {
            access.EnsureAllowed();
            MonitoringProjectPaths.RemoveRecoveryArtifact(parentDirectory, artifactPath);
        }

        /// <summary>
        /// Validates a project database and loads its settings before switching the workspace to
        /// it. The connection is closed before SetPaths runs. Because SetPaths comes last, a
        /// failing file leaves the current project unchanged.
        /// </summary>
        private void OpenPaths(MonitoringProjectPaths paths)
        {
            using (var db = new MonitoringDatabase(paths.DatabasePath, false))
            {
                int sourceSchema = db.SchemaVersion;
                MonitoringMigrations.EnsureCurrent(db,
                    MigrationBackupPath(paths.BackupsDirectory, sourceSchema));
                // A usable file must be at schema version 5 and contain exactly one Project row;
                // zero or several rows are rejected.
                if (db.SchemaVersion != 5 ||
                    Convert.ToInt32(db.Scalar("SELECT count(*) FROM Project")) != 1)
                    throw new InvalidOperationException("Geçerli tek proje içeren monitoring dosyası değil.");
                // Safe to take Rows[0] because the count check above guaranteed exactly one row.
                DataRow row = db.Query("SELECT TimeZoneId,AxisX,AxisY FROM Project").Rows[0];
                // Throws if the stored zone id is not known on this machine. That happens before
                // any workspace state is replaced.
                ProjectTimeZone = TimeZoneInfo.FindSystemTimeZoneById((string)row[0]);
                AxisDescription = "X=" + row[1] + ", Y=" + row[2];
            }
            SetPaths(paths);
        }

        /// <summary>
        /// Copies all five folder and file paths together, so later calls never see a mix of two
        /// projects.
        /// </summary>
        private void SetPaths(MonitoringProjectPaths paths)
        {
            ProjectRoot = paths.RootDirectory;
            DatabasePath = paths.DatabasePath;
            RawDataDirectory = paths.RawDataDirectory;
            ReportsDirectory = paths.ReportsDirectory;
            BackupsDirectory = paths.BackupsDirectory;
        }

        /// <summary>
        /// Lists all regions sorted by name as Id/Name pairs.
        /// </summary>
        internal List<NamedItem> Regions()
        {
            using (var db = OpenDb())
                return db.Query("SELECT Id,Name FROM Region ORDER BY Name").Rows.Cast<DataRow>()
                    .Select(r => new NamedItem { Id = (string)r["Id"], Name = (string)r["Name"] }).ToList();
        }

        /// <summary>
        /// Loads the region's alarm profile and returns a snapshot of it, not the repository's own
        /// object.
        /// </summary>
        internal RegionAlarmProfile AlarmProfile(string regionId)
        {
            using (var db = OpenDb())
                return new MonitoringAlarmRepository(db).Load(regionId).Snapshot();
        }

        /// <summary>
        /// Writes to the database named by the caller rather than the current DatabasePath, so a
        /// save aimed at one project cannot land in another opened in the meantime. The file is
        /// opened without migration, and anything not already at version 5 is refused.
        /// </summary>
        internal RegionAlarmProfile SaveAlarmProfile(RegionAlarmProfile profile, string actor, string expectedDatabasePath)
        {
            access.EnsureAllowed();
            if (string.IsNullOrWhiteSpace(expectedDatabasePath))
                throw new InvalidOperationException("Alarm profili için açık proje gerekli.");
            using (var db = new MonitoringDatabase(expectedDatabasePath, false))
            {
                if (db.SchemaVersion != 5)
                    throw new InvalidOperationException("Alarm profili eski şema sürümüne yazılamaz.");
                return new MonitoringAlarmRepository(db).Save(profile, actor, DateTimeOffset.UtcNow).Snapshot();
            }
        }

        /// <summary>
        /// Lists the stations of one region, sorted by name.
        /// </summary>
        internal List<NamedItem> Stations(string region)
        {
            using (var db = OpenDb())
                return db.Query("SELECT Id,Name FROM Station WHERE RegionId=@p0 ORDER BY Name", region)
                    .Rows.Cast<DataRow>().Select(r => new NamedItem { Id = (string)r["Id"], Name = (string)r["Name"] }).ToList();
        }

        /// <summary>
        /// Inserts a region under the single project with a trimmed name and audits it. The result
        /// is captured from inside the Atomic callback and is returned only after the callback
        /// completes.
        /// </summary>
        internal NamedItem AddRegion(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Bölge adı gerekli.");
            NamedItem result = null;
            using (var db = OpenDb()) db.Atomic(() =>
            {
                string id = Id(); string n = name.Trim();
                // The project id comes from a subquery, relying on the Project table holding
                // exactly one row, as checked on open.
                db.Execute("INSERT INTO Region VALUES(@p0,(SELECT Id FROM Project),@p1)", id, n);
                Audit(db, "RegionCreated", id, n);
                result = new NamedItem { Id = id, Name = n };
            });
            return result;
        }

        /// <summary>
        /// Same pattern as AddRegion. The region id is passed through as given, so any check on it
        /// rests on the database schema.
        /// </summary>
        internal NamedItem AddStation(string region, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("İstasyon adı gerekli.");
            NamedItem result = null;
            using (var db = OpenDb()) db.Atomic(() =>
            {
                string id = Id(); string n = name.Trim();
                db.Execute("INSERT INTO Station VALUES(@p0,(SELECT Id FROM Project),@p1,@p2)", id, region, n);
                Audit(db, "StationCreated", id, n);
                result = new NamedItem { Id = id, Name = n };
            });
            return result;
        }

        /// <summary>
        /// Returns one page of at most 200 monitoring series for a station, sorted by target name
        /// key and incarnation number. With history false, only series with no end time appear. The
        /// Durum column says whether any baseline exists, either a Baseline row or a value in a
        /// committed BaselineSet.
        /// </summary>
        internal DataTable Points(string station, int page, bool history)
        {
            // Page 0 is the first page; page 2 gives OFFSET 400, which is rows 401 to 600. The
            // checked multiplication throws OverflowException instead of wrapping for pages above
            // int.MaxValue / 200.
            if (page < 0) throw new ArgumentOutOfRangeException(nameof(page));
            using (var db = OpenDb())
                return db.Query(
                    @"SELECT s.Id AS SeriesId,t.Name AS Nokta,i.Number AS Hedef,t.Description AS Açıklama,
              s.StartedUtc AS Başlangıç,s.EndedUtc AS Bitiş,
              CASE WHEN EXISTS(SELECT 1 FROM Baseline b WHERE b.SeriesId=s.Id) OR EXISTS(SELECT 1 FROM BaselineTargetValue v JOIN BaselineSet b ON b.Id=v.BaselineSetId WHERE v.SeriesId=s.Id AND b.Status='Committed') THEN 'Sıfır var' ELSE 'Sıfır bekleniyor' END AS Durum
              FROM MonitoringSeries s JOIN TargetIncarnation i ON i.Id=s.IncarnationId JOIN Target t ON t.Id=i.TargetId
              WHERE s.StationId=@p0 AND (@p1=1 OR s.EndedUtc IS NULL) ORDER BY t.NameKey,i.Number LIMIT 200 OFFSET @p2",
                    station, history ? 1 : 0, checked(page * 200));
        }

        /// <summary>
        /// Registers imported points as targets of the station's project and makes sure each one
        /// has a series at this station. All rows share one db.Atomic callback. A conflicting row
        /// stops the import with an exception, and no row is ever overwritten.
        /// </summary>
        internal void ImportPoints(string station, IList<PointInput> rows)
        {
            using (var db = OpenDb()) db.Atomic(() =>
            {
                // Exactly one station row is required; it supplies the project and region that new
                // targets are filed under.
                DataTable st = db.Query("SELECT ProjectId,RegionId FROM Station WHERE Id=@p0", station);
                if (st.Rows.Count != 1) throw new ArgumentException("İstasyon seçin.");
                string project = (string)st.Rows[0][0], region = (string)st.Rows[0][1];
                foreach (PointInput p in rows)
                {
                    string target;
                    // Targets are matched per project by NameKey. A point already created from
                    // another station is reused, not duplicated.
                    DataTable existing = db.Query("SELECT Id,X,Y,Z FROM Target WHERE ProjectId=@p0 AND NameKey=@p1", project, p.Key);
                    if (existing.Rows.Count == 0)
                    {
                        target = Id();
                        db.Execute("INSERT INTO Target VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8)",
                            target, project, region, p.Name, p.Key,
                            p.Position.X, p.Position.Y, p.Position.Z, p.Description);
                        // A new target gets incarnation number 1 starting at
                        // DateTimeOffset.MinValue with no end, so any measurement time falls
                        // inside it.
                        db.Execute("INSERT INTO TargetIncarnation VALUES(@p0,@p1,1,@p2,NULL)",
                            Id(), target, Utc(DateTimeOffset.MinValue));
                    }
                    else
                    {
                        target = (string)existing.Rows[0][0];
                        // An existing target must have exactly the same X, Y and Z. Any difference
                        // throws, so stored coordinates are never silently replaced.
                        if (Convert.ToDouble(existing.Rows[0][1]) != p.Position.X ||
                            Convert.ToDouble(existing.Rows[0][2]) != p.Position.Y ||
                            Convert.ToDouble(existing.Rows[0][3]) != p.Position.Z)
                            throw new InvalidOperationException(p.Name + ": mevcut nokta tanımı farklı. Sessiz üzerine yazma yapılmadı.");
                    }
                    // Takes the target's open incarnation, the one with no EndedUtc, which
                    // ReplaceTarget keeps to one per target.
                    string incarnation = Convert.ToString(db.Scalar(
                        "SELECT Id FROM TargetIncarnation WHERE TargetId=@p0 AND EndedUtc IS NULL", target));
                    // A series is added only if the station has none for this incarnation, so
                    // importing the same points twice adds nothing. The new series starts when the
                    // incarnation started.
                    if (Convert.ToInt32(db.Scalar(
                        "SELECT count(*) FROM MonitoringSeries WHERE StationId=@p0 AND IncarnationId=@p1",
                        station, incarnation)) == 0)
                        db.Execute("INSERT INTO MonitoringSeries VALUES(@p0,@p1,@p2,(SELECT StartedUtc FROM TargetIncarnation WHERE Id=@p2),NULL)",
                            Id(), station, incarnation);
                }
                // One audit row for the whole batch, with the station id and the row count.
                Audit(db, "TargetsImported", station, rows.Count + " nokta");
            });
        }

        /// <summary>
        /// Imports one set of plain readings through the same commit path as full measurement
        /// sessions. Each row becomes one observation with no face and repeat index 1, tied to the
        /// series active at the given time. The rows are scored with fixed default tolerances and
        /// no manual decisions. The method returns the RawCount reported by the commit.
        /// </summary>
        internal int ImportReadings(string station, DateTimeOffset time, IList<PointInput> rows,
            string rawText)
        {
            // An empty batch is rejected, and rawText must not be null because its UTF-8 bytes are
            // stored as the session's raw file.
            if (rows == null || rows.Count == 0) throw new ArgumentException("En az bir ölçüm satırı gerekli.");
            if (rawText == null) throw new ArgumentNullException(nameof(rawText));
            var previewRows = new List<MeasurementImportRow>();
            string project; MeasurementImportPreview preview;
            ObservationToleranceProfile tolerance;
            MeasurementSessionCommit command;
            using (var db = OpenDb())
            {
                // A station that does not exist yields a blank project id, which is rejected here.
                project = Convert.ToString(db.Scalar("SELECT ProjectId FROM Station WHERE Id=@p0", station));
                if (string.IsNullOrWhiteSpace(project)) throw new ArgumentException("İstasyon seçin.");
                int line = 0;
                foreach (PointInput row in rows)
                {
                    line++;
                    // Finds the series whose own period and whose incarnation's period both
                    // contain the measurement time. Start times are inclusive and end times
                    // exclusive, so a reading taken at the exact replacement time binds to the new
                    // incarnation.
                    DataTable series = db.Query(@"SELECT s.Id
                          FROM MonitoringSeries s
                          JOIN TargetIncarnation i ON i.Id=s.IncarnationId
                          JOIN Target t ON t.Id=i.TargetId
                          WHERE s.StationId=@p0 AND t.NameKey=@p1
                            AND s.StartedUtc<=@p2
                            AND (s.EndedUtc IS NULL OR s.EndedUtc>@p2)
                            AND i.StartedUtc<=@p2
                            AND (i.EndedUtc IS NULL OR i.EndedUtc>@p2)",
                        station, row.Key, Utc(time));
                    // Zero or several matches both throw, and the row's name is included in the
                    // message.
                    if (series.Rows.Count != 1)
                    {
                        throw new InvalidOperationException(
                            row.Name + ": bu tarihe ait tek hedef serisi bulunamadı.");
                    }
                    // SourceLineNumber is the 1-based position in rows. Name and key are kept
                    // exactly as given, with no face suffix handling.
                    previewRows.Add(new MeasurementImportRow
                    {
                        SourceLineNumber = line,
                        OriginalName = row.Name,
                        BaseName = row.Name,
                        Key = row.Key,
                        SeriesId = Convert.ToString(series.Rows[0][0]),
                        Face = FaceReading.NoFace,
                        RepeatIndex = 1,
                        Position = row.Position,
                        Description = row.Description ?? string.Empty
                    });
                }
            }

            // Detection is marked High confidence with no separator, and the face flag is false,
            // so every row is treated as a single unfaced reading.
            preview = new MeasurementImportPreview(previewRows,
                new FaceDetectionResult(previewRows, DetectionConfidence.High,
                    FaceSeparator.None, false,
                    "Legacy uyumluluk yolu; adlar değiştirilmedi."),
                null);
            // Fixed tolerances in millimetres: 5 horizontal, 5 vertical, 7 spatial, 5 for face
            // pairs, and at least one observation. These are the same numbers
            // DefaultObservationTolerances returns.
            tolerance = new ObservationToleranceProfile
            {
                ProfileId = "legacy-compatibility-default",
                ProjectId = project,
                HorizontalResidualMillimeters = 5,
                VerticalResidualMillimeters = 5,
                SpatialResidualMillimeters = 7,
                FacePairDifferenceMillimeters = 5,
                MinimumObservationCount = 1
            };
            // The measurement time comes from the user. The file name is derived from the UTC time
            // to the millisecond, so two imports in the same millisecond get the same name.
            command = new MeasurementSessionCommit
            {
                StationId = station,
                MeasuredTime = time,
                SelectedTimeSource = SelectedTimeSource.User,
                TimeCorrectionReason = "Legacy metin içe aktarma zamanı",
                SourceKind = "LegacyCompatibility",
                RawBytes = Encoding.UTF8.GetBytes(rawText),
                OriginalFileName = "legacy_" + time.ToUniversalTime().ToString(
                    "yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture) + ".txt",
                Aggregation = MonitoringSessionAggregator.Calculate(preview, tolerance,
                    new ObservationDecisionDraft[0]),
                Actor = Environment.UserName
            };
            // The first connection is already closed at this point; the commit opens its own
            // through ImportMeasurementSession.
            return ImportMeasurementSession(command).RawCount;
        }

        /// <summary>
        /// Commits a measurement session through the import service. The service is given
        /// RawDataDirectory, where the session's raw file is kept.
        /// </summary>
        internal MeasurementSessionResult ImportMeasurementSession(
            MeasurementSessionCommit command)
        {
            using (var db = OpenDb())
                return new MonitoringSessionImportService(db, RawDataDirectory).Commit(command);
        }

        /// <summary>
        /// Asks the chronology service how a session at measuredTime with these raw bytes fits the
        /// station's existing sessions, before anything is committed.
        /// </summary>
        internal SessionChronologyAssessment AssessSessionChronology(string stationId,
            DateTimeOffset measuredTime, byte[] rawBytes)
        {
            using (var db = OpenDb())
                return new MonitoringSessionChronologyService(db)
                    .Assess(stationId, measuredTime, rawBytes);
        }

        /// <summary>
        /// Builds the default tolerance profile for a station (millimetres: 5, 5, 7, 5, minimum
        /// count 1), throwing for an unknown station.
        /// </summary>
        internal ObservationToleranceProfile DefaultObservationTolerances(string station)
        {
            using (var db = OpenDb())
            {
                string project = Convert.ToString(db.Scalar(
                    "SELECT ProjectId FROM Station WHERE Id=@p0", station));
                if (string.IsNullOrWhiteSpace(project))
                    throw new ArgumentException("İstasyon seçin.");
                return new ObservationToleranceProfile
                {
                    ProfileId = "desktop-default",
                    ProjectId = project,
                    StationId = station,
                    HorizontalResidualMillimeters = 5,
                    VerticalResidualMillimeters = 5,
                    SpatialResidualMillimeters = 7,
                    FacePairDifferenceMillimeters = 5,
                    MinimumObservationCount = 1
                };
            }
        }

        /// <summary>
        /// Returns the target name and series id for each series at the station that is active at
        /// the given time. The period rules match the ones ImportReadings uses: inclusive start and
        /// exclusive end for both the series and its incarnation.
        /// </summary>
        internal IReadOnlyList<NamedItem> ActiveImportTargets(string station, DateTimeOffset time)
        {
            using (var db = OpenDb())
            {
                DataTable rows = db.Query(@"SELECT t.Name,s.Id
                      FROM MonitoringSeries s
                      JOIN TargetIncarnation i ON i.Id=s.IncarnationId
                      JOIN Target t ON t.Id=i.TargetId
                      WHERE s.StationId=@p0
                        AND s.StartedUtc<=@p1
                        AND (s.EndedUtc IS NULL OR s.EndedUtc>@p1)
                        AND i.StartedUtc<=@p1
                        AND (i.EndedUtc IS NULL OR i.EndedUtc>@p1)",
                    station, Utc(time));
                return rows.Rows.Cast<DataRow>().Select(r => new NamedItem
                {
                    Id = Convert.ToString(r["Id"]), Name = Convert.ToString(r["Name"])
                }).ToList();
            }
        }

        /// <summary>
        /// Links each parsed row to an active series by name key and changes the preview rows in
        /// place. The same preview object is returned. Rows with no active series get a provisional
        /// id from MonitoringProvisionalTarget.
        /// </summary>
        internal MeasurementImportPreview BindImportTargets(string station, MeasurementImportPreview preview,
            DateTimeOffset measuredTime)
        {
            if (preview == null) throw new ArgumentNullException(nameof(preview));
            // Only keys shared by exactly one active target are kept. A name that maps to two
            // series is left out on purpose, so those rows fall through to the provisional path
            // instead of being bound to either one.
            var active = ActiveImportTargets(station, measuredTime)
                .GroupBy(t => MonitoringTextImport.Key(t.Name), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.Single(), StringComparer.OrdinalIgnoreCase);
            foreach (MeasurementImportRow row in preview.Rows)
            {
                NamedItem target;
                // If the full original name matches a target, any face suffix that parsing removed
                // was really part of the name. The row is reset to no face, and the name match is
                // marked High confidence.
                if (active.TryGetValue(MonitoringTextImport.Key(row.OriginalName), out target))
                {
                    row.BaseName = target.Name; row.Key = MonitoringTextImport.Key(target.Name);
                    row.SeriesId = target.Id;
                    if (row.SuffixRemoved) { row.Face = FaceReading.NoFace; row.SuffixRemoved = false; row.FaceConfidence = DetectionConfidence.High; }
                }
                else if (active.TryGetValue(row.Key, out target))
                {
                    // Only the suffix-stripped key matches, so the detected face is kept, but Low
                    // confidence marks the match for review.
                    row.BaseName = target.Name; row.Key = MonitoringTextImport.Key(target.Name);
                    row.SeriesId = target.Id; row.FaceConfidence = DetectionConfidence.Low;
                }
                else
                {
                    // No match at all. A suffix split off at a dot is undone, so the full original
                    // name becomes the provisional target name, with Low confidence.
                    if (row.SuffixRemoved && row.DetectedSeparator == FaceSeparator.Dot)
                    {
                        row.BaseName = row.OriginalName;
                        row.Key = MonitoringTextImport.Key(row.OriginalName);
                        row.Face = FaceReading.NoFace;
                        row.SuffixRemoved = false;
                        row.FaceConfidence = DetectionConfidence.Low;
                    }
                    row.SeriesId = MonitoringProvisionalTarget.ForKey(row.Key);
                }
            }
            return preview;
        }

        /// <summary>
        /// Parses the text into rows and then binds them to the targets active at measuredTime.
        /// Parsing runs before the database is opened.
        /// </summary>
        internal MeasurementImportPreview PreviewMeasurementSession(string station, string text,
            TextImportOptions options, ImportFileMetadata metadata, DateTimeOffset measuredTime)
        {
            return BindImportTargets(station, MonitoringTextImport.ParseMeasurements(text,
                options, metadata), measuredTime);
        }

        /// <summary>
        /// Scores a preview against the given tolerances and decisions without opening the
        /// database, so it can be recalculated freely while the user edits.
        /// </summary>
        internal SessionAggregationPreview PreviewMeasurementQuality(MeasurementImportPreview preview,
            ObservationToleranceProfile tolerances,
            IReadOnlyList<ObservationDecisionDraft> decisions)
        {
            access.EnsureAllowed();
            return MonitoringSessionAggregator.Calculate(preview, tolerances, decisions);
        }

        /// <summary>
        /// Returns the earliest and latest MeasuredUtc over Accepted or Committed sessions, or null
        /// when there are none. MIN and MAX work on the stored text, which follows time order
        /// because of the fixed UTC format.
        /// </summary>
        internal Tuple<DateTimeOffset, DateTimeOffset> MatrixSessionDateExtent()
        {
            using (var db = OpenDb())
            {
                DataTable range = db.Query(@"SELECT MIN(MeasuredUtc) AS FirstUtc, MAX(MeasuredUtc) AS LastUtc
                      FROM MeasurementSession
                      WHERE Status IN('Accepted','Committed')");
                // With no matching sessions, the aggregate row exists but both values are NULL,
                // which is why the DBNull checks are needed.
                if (range.Rows.Count == 0 || range.Rows[0]["FirstUtc"] == DBNull.Value || range.Rows[0]["LastUtc"] == DBNull.Value)
                    return null;
                DateTimeOffset first = DateTimeOffset.Parse(
                    Convert.ToString(range.Rows[0]["FirstUtc"], CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                DateTimeOffset last = DateTimeOffset.Parse(
                    Convert.ToString(range.Rows[0]["LastUtc"], CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                return Tuple.Create(first, last);
            }
        }

        /// <summary>
        /// Each matrix call opens its own connection and hands the query to the matrix service or
        /// repository.
        /// </summary>
        internal MatrixPage GetMatrix(MatrixQuery query)
        {
            using (var db = OpenDb())
                return new MonitoringMatrixService(db).GetMatrix(query);
        }

        internal IReadOnlyList<string> GetMatchingSeriesIds(MatrixQuery query)
        {
            using (var db = OpenDb())
                return new MonitoringMatrixService(db).GetMatchingSeriesIds(query);
        }

        internal IReadOnlyList<NamedItem> SeriesNames(IReadOnlyList<string> seriesIds)
        {
            using (var db = OpenDb())
                return new MonitoringMatrixRepository(db).LoadSeriesNames(seriesIds);
        }

        internal ObservationDetailPage GetObservationDetails(string aggregateId, int offset, int limit)
        {
            using (var db = OpenDb())
                return new MonitoringMatrixService(db).GetObservationDetails(aggregateId, offset, limit);
        }

        /// <summary>
        /// Returns the readings of one series in the half-open range [from, until), oldest first.
        /// </summary>
        internal List<ReadingRecord> Readings(string series, DateTimeOffset from, DateTimeOffset until)
        {
            using (var db = OpenDb())
            {
                // LIMIT 5001 fetches one row past the cap, just enough to tell whether more than
                // 5000 exist without loading everything.
                DataTable rows = db.Query(@"SELECT * FROM Reading WHERE SeriesId=@p0 AND MeasuredUtc>=@p1 AND MeasuredUtc<@p2 ORDER BY MeasuredUtc LIMIT 5001",
                    series, Utc(from), Utc(until));
                if (rows.Rows.Count > 5000)
                    throw new InvalidOperationException("5000'den fazla okuma var. Tarih aralığını daraltın.");
                return rows.Rows.Cast<DataRow>().Select(ToReading).ToList();
            }
        }

        /// <summary>
        /// Maps a Reading row to a ReadingRecord; a NULL BaselineId becomes a null reference.
        /// </summary>
        private static ReadingRecord ToReading(DataRow r) => new ReadingRecord(
            (string)r["Id"], (string)r["SeriesId"], (string)r["EpochId"],
            DateTimeOffset.Parse((string)r["MeasuredUtc"], CultureInfo.InvariantCulture),
            new Coordinates(Convert.ToDouble(r["X"]), Convert.ToDouble(r["Y"]), Convert.ToDouble(r["Z"])),
            r["BaselineId"] == DBNull.Value ? null : (string)r["BaselineId"]);

        /// <summary>
        /// Builds a baseline for one series from specific stored readings, through the same
        /// preview-and-commit service used for baseline sets. The reason must be non-blank and the
        /// id list non-empty. Each id may appear only once, compared without regard to case.
        /// Returns the id of the new baseline set.
        /// </summary>
        internal string CreateBaseline(string series, string[] readingIds, string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Sıfır oluşturma gerekçesi gerekli.");
            if (readingIds == null || readingIds.Length == 0) throw new ArgumentException("En az bir okuma seçin.");
            if (readingIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != readingIds.Length)
            {
                throw new ArgumentException("Aynı okuma birden çok kez seçilemez.");
            }
            using (var db = OpenDb())
            {
                // The series decides which station the baseline belongs to; an unknown series
                // gives a blank value and is rejected.
                string station = Convert.ToString(db.Scalar("SELECT StationId FROM MonitoringSeries WHERE Id=@p0", series));
                if (string.IsNullOrWhiteSpace(station)) throw new ArgumentException("Geçerli hedef serisi seçin.");
                var sessions = new List<string>();
                // Each reading must belong to this series. Its EpochId is collected as a session
                // id, and readings from the same session collapse to one entry below.
                foreach (string id in readingIds)
                {
                    DataTable epoch = db.Query(
                        "SELECT EpochId FROM Reading WHERE Id=@p0 AND SeriesId=@p1", id, series);
                    if (epoch.Rows.Count != 1) throw new ArgumentException("Seçilen legacy okuma bu seriye ait değil.");
                    sessions.Add(Convert.ToString(epoch.Rows[0][0]));
                }
                var selection = new BaselineSelection
                {
                    StationId = station,
                    SessionIds = sessions.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                    SeriesIds = new[] { series }
                };
                var service = new MonitoringBaselineService(db, BackupsDirectory);
                BaselinePreview preview = service.Preview(selection);
                // A series covered by a single reading would otherwise wait for explicit approval.
                // Here it is approved automatically, because the caller picked the readings
                // directly.
                if (preview.Item(series).Coverage == CoverageCode.Single)
                    preview.Item(series).SingleApproved = true;
                return service.Commit(preview, reason, Environment.UserName).BaselineSetId;
            }
        }

        /// <summary>
        /// Returns the id of a session at this station whose stored content hash equals
        /// contentHash, or null when none exists. Callers use it to spot a file that was already
        /// imported.
        /// </summary>
        internal string FindImportedMeasurementByHash(string stationId, string contentHash)
        {
            if (string.IsNullOrWhiteSpace(stationId)) throw new ArgumentException("İstasyon kapsamı gerekli.");
            if (string.IsNullOrWhiteSpace(contentHash)) throw new ArgumentException("Dosya özeti gerekli.");
            using (MonitoringDatabase db = OpenDb())
            {
                object value = db.Scalar(
                    "SELECT Id FROM MeasurementSession WHERE StationId=@p0 AND ContentHash=@p1 LIMIT 1",
                    stationId,
                    contentHash);
                return value == null || value == DBNull.Value
                    ? null
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal static string ComputeRawFileHash(string filePath)
        {
            // Reads the whole file through SHA-256. BitConverter gives dash-separated uppercase
            // pairs, and removing the dashes leaves 64 uppercase hex characters.
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }

        /// <summary>
        /// True when at least one Baseline row or one committed BaselineSet exists.
        /// </summary>
        internal bool HasAnyBaseline()
        {
            using (var db = OpenDb())
            {
                return Convert.ToInt32(db.Scalar("SELECT (SELECT COUNT(*) FROM Baseline)+(SELECT COUNT(*) FROM BaselineSet WHERE Status='Committed')")) > 0;
            }
        }

        /// <summary>
        /// True as soon as any given series has a baseline from either source, and stops at the
        /// first hit. A null list or a list of only blank ids gives false. Ids are compared without
        /// regard to case, so duplicates are queried once.
        /// </summary>
        internal bool HasBaselineForAnySeries(System.Collections.Generic.IEnumerable<string> seriesIds)
        {
            if (seriesIds == null) return false;
            using (var db = OpenDb())
            {
                foreach (string sid in seriesIds.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(sid)) continue;
                    object val = db.Scalar("SELECT (SELECT COUNT(*) FROM Baseline WHERE SeriesId=@p0)+(SELECT COUNT(*) FROM BaselineTargetValue v JOIN BaselineSet b ON b.Id=v.BaselineSetId WHERE v.SeriesId=@p0 AND b.Status='Committed')", sid);
                    if (Convert.ToInt32(val) > 0) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Preview and Commit are separate calls. The preview object is passed back unchanged to
        /// CommitBaseline along with the reason and actor.
        /// </summary>
        internal BaselinePreview PreviewBaseline(BaselineSelection selection)
        {
            using (var db = OpenDb()) return new MonitoringBaselineService(db, BackupsDirectory).Preview(selection);
        }

        internal BaselineCommitResult CommitBaseline(BaselinePreview preview, string reason, string actor)
        {
            using (var db = OpenDb()) return new MonitoringBaselineService(db, BackupsDirectory).Commit(preview, reason, actor);
        }

        /// <summary>
        /// Ends a series' current physical target at replacedAt and starts a new incarnation with
        /// the next number. Every station that had an open series on the old incarnation gets a new
        /// series starting at the same instant. All of this runs in one db.Atomic callback, and the
        /// change is audited.
        /// </summary>
        internal void ReplaceTarget(string series, DateTimeOffset replacedAt, string reason)
        {
            if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Yenileme gerekçesi gerekli.");
            // The replacement time may not be in the future; the later checks bound it from below.
            if (replacedAt > DateTimeOffset.UtcNow) throw new ArgumentException("Yenileme gelecekte olamaz.");
            using (var db = OpenDb()) db.Atomic(() =>
            {
                DataTable active = db.Query(
                    "SELECT i.Id,i.TargetId,i.Number FROM MonitoringSeries s JOIN TargetIncarnation i ON i.Id=s.IncarnationId WHERE s.Id=@p0 AND i.EndedUtc IS NULL",
                    series);
                // The series must have exactly one incarnation with no end time; an already ended
                // target cannot be replaced again.
                if (active.Rows.Count != 1) throw new InvalidOperationException("Aktif fiziksel hedef seçin.");
                string current = (string)active.Rows[0][0];
                string targetId = (string)active.Rows[0][1];
                int number = Convert.ToInt32(active.Rows[0][2]);
                // Counts old readings and session aggregates on this incarnation at or after
                // replacedAt. Any such row means measurements of the old target would fall after
                // its end, so the replacement is refused.
                if (Convert.ToInt32(db.Scalar(@"SELECT
                        (SELECT count(*)
                           FROM Reading r
                           JOIN MonitoringSeries s ON s.Id=r.SeriesId
                          WHERE s.IncarnationId=@p0 AND r.MeasuredUtc>=@p1)
                        +
                        (SELECT count(*)
                           FROM SessionTargetAggregate a
                           JOIN MeasurementSession ms ON ms.Id=a.SessionId
                           JOIN MonitoringSeries s ON s.Id=a.SeriesId
                          WHERE s.IncarnationId=@p0 AND ms.MeasuredUtc>=@p1)",
                    current, Utc(replacedAt))) > 0)
                    throw new InvalidOperationException("Yenileme, eski hedefin son ölçümünden sonra olmalı.");
                string incarnationStart = Convert.ToString(db.Scalar(
                    "SELECT StartedUtc FROM TargetIncarnation WHERE Id=@p0", current));
                // Ordinal comparison of the two UTC strings works as a time comparison. The
                // replacement must be strictly after the incarnation's start, so equal times are
                // refused.
                if (!(string.CompareOrdinal(Utc(replacedAt), incarnationStart) > 0))
                    throw new ArgumentException("Yenileme başlangıçtan sonra olmalı.");
                // Stations are captured before the series are closed; after the update below the
                // same query would find none.
                DataTable activeStations = db.Query(
                    "SELECT StationId FROM MonitoringSeries WHERE IncarnationId=@p0 AND EndedUtc IS NULL",
                    current);
                db.Execute("UPDATE MonitoringSeries SET EndedUtc=@p0 WHERE IncarnationId=@p1 AND EndedUtc IS NULL",
                    Utc(replacedAt), current);
                db.Execute("UPDATE TargetIncarnation SET EndedUtc=@p0 WHERE Id=@p1", Utc(replacedAt), current);
                string incarnation = Id();
                // The number goes up by one, so incarnation 1 is followed by 2, and the new one
                // starts at the instant the old one ended.
                db.Execute("INSERT INTO TargetIncarnation VALUES(@p0,@p1,@p2,@p3,NULL)", incarnation, targetId, number + 1, Utc(replacedAt));
                foreach (DataRow station in activeStations.Rows)
                {
                    db.Execute("INSERT INTO MonitoringSeries VALUES(@p0,@p1,@p2,@p3,NULL)",
                        Id(), station[0], incarnation, Utc(replacedAt));
                }
                // The audit detail holds the reason, the old incarnation id and the number of
                // stations that got a new series.
                Audit(db, "TargetReplaced", incarnation, reason + "; eski hedef=" + current +
                    "; etkilenen istasyon=" + activeStations.Rows.Count);
            });
        }

        /// <summary>
        /// Target catalogue and group operations each open a connection and delegate to
        /// MonitoringTargetGroupRepository.
        /// </summary>
        internal IReadOnlyList<MonitoringTargetCatalogItem> TargetCatalog(bool includeHistory)
        {
            using (var db = OpenDb())
                return new MonitoringTargetGroupRepository(db).Targets(includeHistory);
        }

        internal IReadOnlyList<MonitoringTargetGroup> TargetGroups()
        {
            using (var db = OpenDb())
                return new MonitoringTargetGroupRepository(db).Groups();
        }

        internal MonitoringTargetGroup AddTargetGroup(string name)
        {
            using (var db = OpenDb())
                return new MonitoringTargetGroupRepository(db).Create(name);
        }

        /// <summary>
        /// With add true the targets join the group; with false they are removed from it.
        /// </summary>
        internal void AssignTargetGroup(string groupId, IReadOnlyList<string> targetIds, bool add)
        {
            using (var db = OpenDb())
                new MonitoringTargetGroupRepository(db).AssignTargets(groupId, targetIds, add);
        }

        internal void DeleteTargetGroup(string groupId)
        {
            using (var db = OpenDb())
                new MonitoringTargetGroupRepository(db).Delete(groupId);
        }

        /// <summary>
        /// Expands target ids to their series ids, including ended series when includeHistory is
        /// true.
        /// </summary>
        internal IReadOnlyList<string> SeriesIdsForTargets(IReadOnlyList<string> targetIds,
            bool includeHistory)
        {
            using (var db = OpenDb())
                return new MonitoringTargetGroupRepository(db)
                    .SeriesIds(targetIds, includeHistory);
        }

        internal List<ReportSample> Report(ReportRequest request)
        {
            using (var db = OpenDb())
                return new MonitoringReportRepository(db).GetReportSamples(request).ToList();
        }

        /// <summary>
        /// Builds a display table of a series' baseline values. Each effective time uses the
        /// corrected time when a BaselineTimeCorrection row exists and the stored one otherwise.
        /// Rows are ordered by that time and then by creation time.
        /// </summary>
        internal DataTable Baselines(string series)
        {
            using (var db = OpenDb())
            {
                DataTable rows = db.Query(@"SELECT COALESCE((SELECT tc.CorrectedEffectiveUtc
                               FROM BaselineTimeCorrection tc WHERE tc.BaselineSetId=s.Id),
                              s.EffectiveUtc) AS EffectiveUtc,v.X0,v.Y0,v.Z0,
                        v.AvailableCount,v.SelectedCount,v.Coverage,s.Reason
                      FROM BaselineTargetValue v
                      JOIN BaselineSet s ON s.Id=v.BaselineSetId
                      WHERE v.SeriesId=@p0
                      ORDER BY COALESCE((SELECT tc.CorrectedEffectiveUtc FROM BaselineTimeCorrection tc
                                   WHERE tc.BaselineSetId=s.Id),s.EffectiveUtc),s.CreatedUtc", series);
                var result = new DataTable("Sıfır geçmişi");
                result.Columns.Add("Tarih ve saat", typeof(string));
                result.Columns.Add("X0", typeof(double));
                result.Columns.Add("Y0", typeof(double));
                result.Columns.Add("Z0", typeof(double));
                result.Columns.Add("Kapsama", typeof(string));
                result.Columns.Add("Durum", typeof(string));
                result.Columns.Add("Açıklama", typeof(string));
                foreach (DataRow row in rows.Rows)
                {
                    // The stored text is read as UTC and shown in the project's time zone in
                    // dd.MM.yyyy HH:mm form.
                    DateTimeOffset time = DateTimeOffset.Parse(Convert.ToString(row["EffectiveUtc"]),
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    // Kapsama is shown as available count, slash, selected count. For example, 4
                    // available and 3 selected display as "4/3".
                    result.Rows.Add(TimeZoneInfo.ConvertTime(time, ProjectTimeZone)
                        .ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
                        Convert.ToDouble(row["X0"], CultureInfo.InvariantCulture),
                        Convert.ToDouble(row["Y0"], CultureInfo.InvariantCulture),
                        Convert.ToDouble(row["Z0"], CultureInfo.InvariantCulture),
                        Convert.ToString(row["AvailableCount"]) + "/" + Convert.ToString(row["SelectedCount"]),
                        CoverageLabel(Convert.ToString(row["Coverage"])),
                        Convert.ToString(row["Reason"]));
                }
                return result;
            }
        }

        /// <summary>
        /// Turns a stored coverage code into its label, ignoring case. Any value not listed,
        /// including blank, gets the fallback label.
        /// </summary>
        private static string CoverageLabel(string value)
        {
            if (string.Equals(value, "Complete", StringComparison.OrdinalIgnoreCase)) return "Tam";
            if (string.Equals(value, "Partial", StringComparison.OrdinalIgnoreCase)) return "Eksik";
            if (string.Equals(value, "Single", StringComparison.OrdinalIgnoreCase)) return "Tek okuma";
            return "Veri yok";
        }

        internal SessionMaintenanceInfo InspectMeasurementSession(string stationId, string sessionId)
        {
            using (var db = OpenDb())
                return new MonitoringSessionRepository(db).InspectForMaintenance(stationId, sessionId);
        }

        /// <summary>
        /// Copies the database before a session edit. The file name combines the operation, the UTC
        /// time to the millisecond and 8 GUID characters, so two backups in the same millisecond
        /// still get different names.
        /// </summary>
        private string CreateSessionMaintenanceBackup(MonitoringDatabase db, string operation)
        {
            Directory.CreateDirectory(BackupsDirectory);
            string path = Path.Combine(BackupsDirectory, "BeforeSession" + operation + "_" +
                DateTime.UtcNow.ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture) +
                "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".db");
            db.Backup(path);
            return path;
        }

        /// <summary>
        /// Changes a session's measured time only if it still matches the state the user previewed.
        /// A backup is taken first, and its path is returned. Sessions with legacy readings are
        /// refused, and so is a new time equal to the current one compared in UTC.
        /// </summary>
        internal string CorrectMeasurementSessionTime(SessionMaintenanceInfo expected, DateTimeOffset newTime)
        {
            if (expected == null) throw new ArgumentNullException(nameof(expected));
            using (var db = OpenDb())
            {
                var repository = new MonitoringSessionRepository(db);
                SessionMaintenanceInfo current = repository.InspectForMaintenance(
                    expected.StationId, expected.SessionId);
                // This re-read guards against concurrent edits: a session whose stored time text
                // changed since the preview is left untouched.
                if (current.MeasuredUtcText != expected.MeasuredUtcText ||
                    current.LegacyReadingCount != 0)
                    throw new InvalidOperationException(
                        "Oturum önizlemeden sonra değişti veya eski okuma arşivine bağlı. İşlem yapılmadı.");
                if (newTime.ToUniversalTime() == current.MeasuredTime.ToUniversalTime())
                    throw new InvalidOperationException("Yeni tarih mevcut tarihle aynı.");
                string path = CreateSessionMaintenanceBackup(db, "DateChange");
                // A session used as a baseline source goes through its own repository method;
                // other sessions take the plain path.
                if (current.IsBaselineSource)
                    repository.ChangeBaselineSourceMeasuredTime(expected, newTime);
                else
                    repository.ChangeMeasuredTime(expected, newTime);
                return path;
            }
        }

        /// <summary>
        /// Removes an accepted session from the views only if the repository still reports it as
        /// modifiable and its time is unchanged since the preview. The database is backed up before
        /// the change, and the backup path is returned.
        /// </summary>
        internal string DeleteMeasurementSession(SessionMaintenanceInfo expected)
        {
            if (expected == null) throw new ArgumentNullException(nameof(expected));
            using (var db = OpenDb())
            {
                var repository = new MonitoringSessionRepository(db);
                SessionMaintenanceInfo current = repository.InspectForMaintenance(
                    expected.StationId, expected.SessionId);
                if (!current.CanModify ||
                    current.MeasuredUtcText != expected.MeasuredUtcText)
                    throw new InvalidOperationException(
                        "Bu oturum sıfıra/eskiden taşınmış okumaya bağlı veya önizlemeden sonra değişmiş. İşlem yapılmadı.");
                string path = CreateSessionMaintenanceBackup(db, "Delete");
                repository.RemoveAcceptedSessionFromViews(expected);
                return path;
            }
        }

        /// <summary>
        /// Writes a full copy of the current database to destination.
        /// </summary>
        internal void Backup(string destination)
        {
            using (var db = OpenDb()) db.Backup(destination);
        }

        /// <summary>
        /// Writes each pending baseline to its own XML archive file and marks the job done. It then
        /// asks the baseline service to retry archives for baseline sets, and throws if any set
        /// archive is still pending afterwards.
        /// </summary>
        internal void ExportBaselineArchives()
        {
            using (var db = OpenDb())
            {
                string archiveDirectory = Path.Combine(BackupsDirectory, "BaselineArchive");
                Directory.CreateDirectory(archiveDirectory);
                foreach (DataRow row in db.Query(
                    "SELECT BaselineId FROM BaselineArchiveJob WHERE State='Pending'").Rows)
                {
                    // Each archive holds the Baseline row and the Reading rows that were its
                    // members, written with the schema so it can be read back as a DataSet.
                    string id = (string)row[0];
                    string final = Path.Combine(archiveDirectory, id + ".xml");
                    // Writing goes to a .tmp file first, so an interrupted write never leaves a
                    // partial file under the final name.
                    string temporary = final + ".tmp";
                    try
                    {
                        var set = new DataSet("BaselineArchive");
                        DataTable baseline = db.Query("SELECT * FROM Baseline WHERE Id=@p0", id);
                        baseline.TableName = "Baseline";
                        set.Tables.Add(baseline);
                        DataTable members = db.Query(
                            "SELECT r.* FROM Reading r JOIN BaselineMember m ON m.ReadingId=r.Id WHERE m.BaselineId=@p0",
                            id);
                        members.TableName = "SelectedReadings";
                        set.Tables.Add(members);
                        set.WriteXml(temporary, XmlWriteMode.WriteSchema);
                        // If the final file already exists, the new copy is discarded and the
                        // existing archive is kept. The job is marked Archived in both cases.
                        if (!File.Exists(final)) File.Move(temporary, final); else File.Delete(temporary);
                        db.Execute("UPDATE BaselineArchiveJob SET State='Archived',LastError=NULL WHERE BaselineId=@p0", id);
                    }
                    catch (IOException ex)
                    {
                        // The error message is saved on the job, which stays Pending. The rethrow
                        // stops the loop, so the remaining jobs wait until the command is run
                        // again.
                        db.Execute("UPDATE BaselineArchiveJob SET LastError=@p1 WHERE BaselineId=@p0", id, ex.Message);
                        throw new IOException(
                            "Sıfır veritabanında korundu; ayrı arşiv dosyası bekliyor. Arşivle komutunu yeniden çalıştırın.", ex);
                    }
                }

                var baselines = new MonitoringBaselineService(db, BackupsDirectory);
                baselines.RetryPendingArchives();
                // Set-level archive jobs left Pending after the retry are counted, and the count
                // is reported in the exception.
                int pendingSets = Convert.ToInt32(db.Scalar(
                    "SELECT count(*) FROM BaselineSetArchiveJob WHERE State='Pending'"));
                if (pendingSets > 0)
                {
                    throw new IOException(pendingSets +
                        " sıfır seti veritabanında korundu; arşiv dosyası bekliyor.");
                }
            }
        }
    }
}
