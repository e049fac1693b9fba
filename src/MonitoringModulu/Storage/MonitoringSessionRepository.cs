/*
 * Stores imported measurement sessions in SQLite and lets users correct or hide them afterwards.
 * Commit runs one chain of steps through database.Atomic: chronology and duplicate checks,
 * conflict and revision resolution, and mapping each observation key to a monitoring series,
 * creating target, incarnation and series rows when a provisional mapping is approved. It then
 * inserts the session as Staging with its raw rows, decisions and per-target aggregates, moves the
 * archive file and marks the session Accepted. The maintenance methods start from a snapshot
 * returned by InspectForMaintenance; the caller hands it back, and its MeasuredUtcText must still
 * match before any write. Times are stored as round-trip UTC text built by Utc, and each
 * successful write path adds an Audit row.
 */
using _valmeTia.MonitoringModulu.Application;
using _valmeTia.MonitoringModulu.Domain;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;

namespace _valmeTia.MonitoringModulu.Storage
{
    internal sealed class MonitoringSessionRepository
    {
        /// <summary>
        /// Shared by every method; the maintenance and commit methods pass their whole sequence of
        /// reads and writes to its Atomic method as a single lambda.
        /// </summary>
        private readonly MonitoringDatabase database;
        /// <summary>
        /// Builds the snapshot that the three maintenance methods later take back as their expected
        /// state. Only sessions still in Accepted or Committed status are found, so a Removed or
        /// Staging session is reported as gone.
        /// </summary>
        internal SessionMaintenanceInfo InspectForMaintenance(string stationId,
            string sessionId)
        {
            // Both identifiers are required; a blank one means the user has not picked a session
            // cell yet, and the method throws before querying.
            if (string.IsNullOrWhiteSpace(stationId) ||
                string.IsNullOrWhiteSpace(sessionId))
                throw new ArgumentException(
                    "Önce matriste bir oturum tarihini seçin.");
            // Each correlated subquery counts rows that depend on this session: raw observations,
            // per-target aggregates, baseline member links reached through those aggregates, and
            // Reading rows whose EpochId holds the session id. The Id and StationId filters
            // together keep a session id from being read under another station.
            DataTable table = database.Query(
                @"SELECT s.Id,s.StationId,s.MeasuredUtc,s.OriginalFileName,
                         (SELECT COUNT(*) FROM RawObservation r WHERE r.SessionId=s.Id) AS RawCount,
                         (SELECT COUNT(*) FROM SessionTargetAggregate a WHERE a.SessionId=s.Id) AS TargetCount,
                         (SELECT COUNT(*) FROM BaselineAggregateMember member
                          JOIN SessionTargetAggregate a ON a.Id=member.AggregateId
                          WHERE a.SessionId=s.Id) AS BaselineLinkCount,
                         (SELECT COUNT(*) FROM Reading r WHERE r.EpochId=s.Id) AS LegacyReadingCount
                  FROM MeasurementSession s
                  WHERE s.Id=@p0 AND s.StationId=@p1 AND s.Status IN('Accepted','Committed')",
                sessionId, stationId);
            // Zero rows means the session was removed, moved to another station or has an
            // unaccepted status; the station and id filters make more than one row unexpected.
            if (table.Rows.Count != 1)
                throw new InvalidOperationException(
                    "Seçilen ölçüm oturumu artık bulunamıyor; matrisi yenileyin.");
            DataRow row = table.Rows[0];
            // The raw text is kept next to the parsed value because later writes compare and
            // filter on this exact string, not on the time it represents.
            string measured = Convert.ToString(row["MeasuredUtc"]);
            // RoundtripKind keeps the offset written in the text, so a stored value ending in
            // +00:00 parses back as the same UTC instant.
            return new SessionMaintenanceInfo
            {
                SessionId = Convert.ToString(row["Id"]),
                StationId = Convert.ToString(row["StationId"]),
                MeasuredUtcText = measured,
                MeasuredTime = DateTimeOffset.Parse(measured,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
                FileName = Convert.ToString(row["OriginalFileName"]),
                RawCount = Convert.ToInt32(row["RawCount"],
                    CultureInfo.InvariantCulture),
                TargetCount = Convert.ToInt32(row["TargetCount"],
                    CultureInfo.InvariantCulture),
                BaselineLinkCount = Convert.ToInt32(row["BaselineLinkCount"],
                    CultureInfo.InvariantCulture),
                LegacyReadingCount = Convert.ToInt32(row["LegacyReadingCount"],
                    CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Reads the session again and accepts it only when its stored time text equals the
        /// snapshot's, it is not a baseline source and no legacy readings point to it. Throws on
        /// the first failed test; otherwise returns the fresh snapshot, whose counts may differ
        /// from the caller's.
        /// </summary>
        private SessionMaintenanceInfo Recheck(SessionMaintenanceInfo expected)
        {
            // InspectForMaintenance also throws here when the session has meanwhile left
            // Accepted/Committed status.
            SessionMaintenanceInfo current = InspectForMaintenance(
                expected.StationId, expected.SessionId);
            // Ordinal comparison of the stored text serves as the concurrency token: any change by
            // another operation, even to an equal instant written differently, fails this test.
            if (!string.Equals(current.MeasuredUtcText,
                    expected.MeasuredUtcText, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "Oturum tarihi başka bir işlemle değişti. Yenileyip tekrar deneyin.");
            // Baseline sources are refused here; their time can only move through
            // ChangeBaselineSourceMeasuredTime, which also updates the baseline correction table.
            if (current.IsBaselineSource)
                throw new InvalidOperationException(
                    "Bu oturum sıfır referansının kaynağı. Sıfır geçmişi korunması için tarih değiştirme/silme engellendi. Önce sıfır referansını güvenli biçimde yeniden düzenlemek gerekir.");
            // Any Reading row tied to the session blocks the operation, whatever the other counts
            // are.
            if (current.LegacyReadingCount > 0)
                throw new InvalidOperationException(
                    "Bu oturum eski/taşınmış okuma kayıtlarına bağlı. Eski okuma arşivini bozmamak için doğrudan işlem yapılamıyor.");
            return current;
        }

        /// <summary>
        /// Moves an ordinary accepted session to a new time after Recheck passes, refusing when
        /// another live session of the same station already has that exact time.
        /// </summary>
        internal void ChangeMeasuredTime(SessionMaintenanceInfo expected,
            DateTimeOffset newTime)
        {
            // Normalised before comparing or storing: a value at 14:30 with offset +03:00 becomes
            // 11:30 written with +00:00, matching the form that Utc produces.
            string targetUtc = newTime.ToUniversalTime().ToString("O",
                CultureInfo.InvariantCulture);
            database.Atomic(() =>
            {
                SessionMaintenanceInfo current = Recheck(expected);
                // The session's own row is excluded by Id, and only Accepted or Committed sessions
                // count, so a Removed session at the target time does not block the move.
                int conflict = Convert.ToInt32(database.Scalar(
                    @"SELECT COUNT(*) FROM MeasurementSession WHERE StationId=@p0 AND MeasuredUtc=@p1 AND Id<>@p2 AND Status IN('Accepted','Committed')",
                    current.StationId, targetUtc, current.SessionId),
                    CultureInfo.InvariantCulture);
                // Conflicting sessions are never merged; the user must pick a different time.
                if (conflict > 0)
                    throw new InvalidOperationException(
                        "Seçilen tarih/saatte başka bir oturum var. Çakışan oturumlar sessizce birleştirilmez; farklı saat seçin.");
                // The WHERE clause repeats the old MeasuredUtc text, so a row changed after
                // Recheck matches nothing and changed comes back 0. SelectedTimeSource is set to
                // 'User' to record that the time came from this correction.
                int changed = database.Execute(
                    @"UPDATE MeasurementSession SET MeasuredUtc=@p0,SelectedTimeSource='User' WHERE Id=@p1 AND StationId=@p2 AND MeasuredUtc=@p3",
                    targetUtc, current.SessionId, current.StationId,
                    current.MeasuredUtcText);
                // Exactly one row must change; anything else throws inside Atomic before the audit
                // row is written.
                if (changed != 1)
                    throw new InvalidOperationException(
                        "Tarih güncellenemedi; matris verisini yenileyin.");
                // The audit detail keeps both old and new UTC text and the original file name, so
                // the correction can be traced back.
                WriteMaintenanceAudit("MeasurementSessionTimeCorrected",
                    current.SessionId,
                    "Eski UTC=" + current.MeasuredUtcText +
                    "; Yeni UTC=" + targetUtc + "; Dosya=" + current.FileName);
            });
        }

        /// <summary>
        /// Moves the time of a session that a committed baseline set was computed from, and records
        /// the new effective time in BaselineTimeCorrection while BaselineSet keeps its original
        /// EffectiveUtc. Every guard below must pass before the first write.
        /// </summary>
        internal void ChangeBaselineSourceMeasuredTime(
            SessionMaintenanceInfo expected, DateTimeOffset newTime)
        {
            string targetUtc = newTime.ToUniversalTime().ToString("O",
                CultureInfo.InvariantCulture);
            // Recheck is not used here because it rejects baseline sources; the checks below
            // replace it with the opposite baseline test.
            database.Atomic(() =>
            {
                SessionMaintenanceInfo current = InspectForMaintenance(
                    expected.StationId, expected.SessionId);
                // The session must still be a baseline source, have no legacy readings and keep
                // the exact stored time text from the snapshot.
                if (current.LegacyReadingCount != 0 || !current.IsBaselineSource ||
                    !string.Equals(current.MeasuredUtcText,
                        expected.MeasuredUtcText, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "Kaynak oturum değişmiş veya eski okuma arşivine bağlı. Tarih değişmedi.");
                // Comparing instants rather than text rejects a new time that only differs from
                // the stored one in its offset.
                if (newTime.ToUniversalTime() ==
                    current.MeasuredTime.ToUniversalTime())
                    throw new InvalidOperationException("Tarih değişmedi.");
                // Same collision rule as ChangeMeasuredTime: only other Accepted or Committed
                // sessions of this station at the exact target text count.
                int conflict = Convert.ToInt32(database.Scalar(
                    @"SELECT COUNT(*) FROM MeasurementSession WHERE StationId=@p0 AND MeasuredUtc=@p1 AND Id<>@p2 AND Status IN('Accepted','Committed')",
                    current.StationId, targetUtc, current.SessionId),
                    CultureInfo.InvariantCulture);
                if (conflict > 0)
                    throw new InvalidOperationException(
                        "Seçilen tarihte başka bir oturum var; farklı tarih/saat seçin.");

                // Finds every committed baseline set of this station that has a member aggregate
                // from this session. Effective prefers an earlier correction over the set's own
                // EffectiveUtc, and SourceSessions counts the distinct sessions behind all of the
                // set's values.
                DataTable sets = database.Query(
                    @"SELECT DISTINCT b.Id,
                        COALESCE(tc.CorrectedEffectiveUtc,b.EffectiveUtc) AS Effective,
                        (SELECT COUNT(DISTINCT a.SessionId)
                         FROM BaselineTargetValue v
                         JOIN BaselineAggregateMember m ON m.BaselineTargetValueId=v.Id
                         JOIN SessionTargetAggregate a ON a.Id=m.AggregateId
                         WHERE v.BaselineSetId=b.Id) AS SourceSessions
                      FROM BaselineSet b
                      JOIN BaselineTargetValue v ON v.BaselineSetId=b.Id
                      JOIN BaselineAggregateMember m ON m.BaselineTargetValueId=v.Id
                      JOIN SessionTargetAggregate a ON a.Id=m.AggregateId
                      LEFT JOIN BaselineTimeCorrection tc ON tc.BaselineSetId=b.Id
                      WHERE a.SessionId=@p0 AND b.StationId=@p1 AND b.Status='Committed'",
                    current.SessionId, current.StationId);
                // A baseline source with no committed set behind it for this station is treated as
                // inconsistent and nothing is changed.
                if (sets.Rows.Count == 0)
                    throw new InvalidOperationException(
                        "Kaynak sıfır seti bulunamadı.");
                HashSet<string> sourceSetIds = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                // Each linked set must be built from this one session and must take effect at the
                // session's current time; both rules hold before any set is added to sourceSetIds.
                foreach (DataRow row in sets.Rows)
                {
                    // A set averaged from several sessions would need its effective time set apart
                    // from any one session, so a count other than 1 stops the change.
                    if (Convert.ToInt32(row["SourceSessions"],
                            CultureInfo.InvariantCulture) != 1)
                        throw new InvalidOperationException(
                            "Sıfır referansı birden fazla oturumdan hesaplanmış. Bunun tarihi ayrı bir sıfır revizyon işlemi gerektiriyor.");
                    string effective = Convert.ToString(row["Effective"]);
                    // If an earlier correction or the original time already makes the set's
                    // effective time differ from the session time, the set is not moved along with
                    // the session.
                    if (DateTimeOffset.Parse(effective,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind).ToUniversalTime() !=
                        current.MeasuredTime.ToUniversalTime())
                        throw new InvalidOperationException(
                            "Sıfır etkinlik tarihi kaynak oturumla aynı değil; otomatik tarih değiştirme güvenli değil.");
                    sourceSetIds.Add(Convert.ToString(row["Id"]));
                }

                // Loads every committed set of the station, with corrected times where they exist,
                // to test whether the move would pass another baseline period.
                DataTable allSets = database.Query(
                    @"SELECT b.Id,COALESCE(tc.CorrectedEffectiveUtc,b.EffectiveUtc) AS Effective
                      FROM BaselineSet b LEFT JOIN BaselineTimeCorrection tc ON tc.BaselineSetId=b.Id
                      WHERE b.StationId=@p0 AND b.Status='Committed'",
                    current.StationId);
                // lower and upper order the old and new times, so the check works in both
                // directions.
                DateTimeOffset oldTime = current.MeasuredTime;
                DateTimeOffset lower = newTime < oldTime ? newTime : oldTime;
                DateTimeOffset upper = newTime > oldTime ? newTime : oldTime;
                // The sets being moved are skipped. Any other set whose effective time lies in the
                // closed range blocks the move: old 10:00 and new 12:00 reject a set at 11:00 and
                // also one at exactly 12:00 or 10:00.
                foreach (DataRow row in allSets.Rows)
                {
                    if (sourceSetIds.Contains(Convert.ToString(row["Id"])))
                        continue;
                    DateTimeOffset effective = DateTimeOffset.Parse(
                        Convert.ToString(row["Effective"]),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind);
                    if (effective >= lower && effective <= upper)
                        throw new InvalidOperationException(
                            "Yeni tarih başka bir sıfır döneminin sınırını geçiyor. Güvenli düzeltme uygulanmadı.");
                }

                // Same guarded update as ChangeMeasuredTime: the old text in the WHERE clause
                // makes the write fail if the row changed since it was read.
                int changed = database.Execute(
                    @"UPDATE MeasurementSession SET MeasuredUtc=@p0,SelectedTimeSource='User' WHERE Id=@p1 AND StationId=@p2 AND MeasuredUtc=@p3",
                    targetUtc, current.SessionId, current.StationId,
                    current.MeasuredUtcText);
                if (changed != 1)
                    throw new InvalidOperationException(
                        "Oturum eşzamanlı değişmiş.");

                // Iterates the rows of the first query; the DISTINCT there leaves one row per set
                // id and effective value.
                foreach (DataRow row in sets.Rows)
                {
                    string setId = Convert.ToString(row["Id"]);
                    // INSERT OR IGNORE copies the set's untouched EffectiveUtc into
                    // OriginalEffectiveUtc when the row is added. If the insert is skipped because
                    // it would break a constraint, the stored row keeps its values and the UPDATE
                    // below still writes the new time.
                    database.Execute(
                        @"INSERT OR IGNORE INTO BaselineTimeCorrection(
                            BaselineSetId,OriginalEffectiveUtc,CorrectedEffectiveUtc,
                            SourceSessionId,CorrectedAtUtc,Actor)
                          SELECT Id,EffectiveUtc,@p0,@p1,@p2,@p3 FROM BaselineSet WHERE Id=@p4",
                        targetUtc, current.SessionId,
                        DateTimeOffset.UtcNow.ToString("O",
                            CultureInfo.InvariantCulture), Environment.UserName, setId);
                    // Runs whether the insert added a row or not, so a repeat correction
                    // overwrites CorrectedEffectiveUtc, time and actor while OriginalEffectiveUtc
                    // stays as first written.
                    database.Execute(
                        @"UPDATE BaselineTimeCorrection SET CorrectedEffectiveUtc=@p0,
                            CorrectedAtUtc=@p1,Actor=@p2 WHERE BaselineSetId=@p3",
                        targetUtc, DateTimeOffset.UtcNow.ToString("O",
                            CultureInfo.InvariantCulture),
                        Environment.UserName, setId);
                    // One audit row per moved set, keyed by the set id, noting that the archived
                    // baseline row itself was left as it was.
                    WriteMaintenanceAudit("BaselineSourceTimeAmended", setId,
                        "Kaynak oturum=" + current.SessionId + "; Eski UTC=" +
                        current.MeasuredUtcText + "; Yeni UTC=" + targetUtc +
                        "; Arşiv kaydı değişmedi; düzeltme tablosunda saklandı.");
                }
                // A final audit row keyed by the session id records the number of sets moved with
                // it.
                WriteMaintenanceAudit("MeasurementSessionTimeCorrected",
                    current.SessionId,
                    "Sıfır kaynağı; Eski UTC=" + current.MeasuredUtcText +
                    "; Yeni UTC=" + targetUtc +
                    "; Set=" + sourceSetIds.Count.ToString());
            });
        }

        /// <summary>
        /// Hides a session by setting its status to Removed; raw observations, aggregates and the
        /// archive file are not touched. InspectForMaintenance and the conflict checks in this
        /// class only look at Accepted or Committed sessions, so a Removed session drops out of
        /// them.
        /// </summary>
        internal void RemoveAcceptedSessionFromViews(
            SessionMaintenanceInfo expected)
        {
            database.Atomic(() =>
            {
                // Recheck blocks baseline sources and sessions with legacy readings, so those can
                // never be removed here.
                SessionMaintenanceInfo current = Recheck(expected);
                // The WHERE clause repeats id, station, old time text and live status, so a
                // session changed or already removed since Recheck updates no row.
                int changed = database.Execute(
                    @"UPDATE MeasurementSession SET Status='Removed' WHERE Id=@p0 AND StationId=@p1 AND MeasuredUtc=@p2 AND Status IN('Accepted','Committed')",
                    current.SessionId, current.StationId,
                    current.MeasuredUtcText);
                if (changed != 1)
                    throw new InvalidOperationException(
                        "Oturum kaldırılamadı; kayıtlar değişmiş olabilir.");
                // Counts from the fresh snapshot go into the audit detail so that what the hidden
                // session held is still on record.
                WriteMaintenanceAudit("MeasurementSessionRemoved", current.SessionId,
                    "Eski UTC=" + current.MeasuredUtcText + "; Dosya=" +
                    current.FileName + "; Hedef=" + current.TargetCount.ToString() +
                    "; Ham=" + current.RawCount.ToString() +
                    "; Ham veriler ve arşiv değişmez olarak korundu.");
            });
        }

        /// <summary>
        /// Adds one Audit row with a new GUID id, the current UTC time and the operating-system
        /// user name as actor; the columns are named, unlike the positional insert in InsertAudit.
        /// </summary>
        private void WriteMaintenanceAudit(string action, string entityId,
            string details)
        {
            database.Execute(
                @"INSERT INTO Audit(Id,OccurredUtc,Actor,Action,EntityId,Detail) VALUES(@p0,@p1,@p2,@p3,@p4,@p5)",
                Guid.NewGuid().ToString("D"),
                DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                Environment.UserName, action, entityId, details);
        }

        /// <summary>
        /// A null database throws at once. The unique index on StationId and ContentHash is created
        /// if absent, so the database itself refuses a second session with the same content for one
        /// station, even past the duplicate check in Commit.
        /// </summary>
        internal MonitoringSessionRepository(MonitoringDatabase database)
        {
            this.database = database ?? throw new ArgumentNullException(
                nameof(database));
            database.Execute(
                @"CREATE UNIQUE INDEX IF NOT EXISTS IX_MeasurementSession_StationHash
                  ON MeasurementSession(StationId,ContentHash)");
        }

        /// <summary>
        /// Imports one measurement session; sessionId, measuredTime, contentHash and the archive
        /// paths come from the caller. Every step runs inside one Atomic lambda, and any exception
        /// thrown there leaves Commit without returning a result.
        /// </summary>
        internal MeasurementSessionResult Commit(
            MeasurementSessionCommit command, string sessionId,
            DateTimeOffset measuredTime, string contentHash,
            string archiveRelativePath, string stagingPath, string finalPath)
        {
            // Assigned inside the lambda and returned after Atomic finishes.
            MeasurementSessionResult result = null;
            database.Atomic(() =>
            {
                // The chronology rules are checked first, before any duplicate or conflict lookup.
                new MonitoringSessionChronologyService(database)
                    .DemandAllowed(command, measuredTime, contentHash);

                // Looks at sessions in any status, including Removed and Staging, so content
                // imported once can never be imported again for that station.
                object hash = database.Scalar(
                    @"SELECT Id FROM MeasurementSession WHERE StationId=@p0 AND ContentHash=@p1 LIMIT 1",
                    command.StationId, contentHash);
                // Convert.ToString turns a missing result into an empty string, which passes; a
                // found id is passed on in DuplicateImportException.
                if (!string.IsNullOrWhiteSpace(Convert.ToString(hash)))
                    throw new DuplicateImportException(Convert.ToString(hash));

                // Conflicts are searched at the time carried by the command, which for a
                // ChangeTime resolution can differ from the measuredTime argument that
                // ResolveConflict checks again.
                List<string> originalConflicts = Conflicts(command.StationId,
                    command.MeasuredTime, contentHash);
                int revision = ResolveConflict(command, measuredTime, contentHash,
                    originalConflicts);
                // An unknown station is only detected here, after the conflict checks.
                DataTable stationTable = database.Query(
                    @"SELECT ProjectId FROM Station WHERE Id=@p0",
                    command.StationId);
                if (stationTable.Rows.Count != 1)
                    throw new ArgumentException("Geçerli istasyon seçin.");
                string projectId = Convert.ToString(
                    stationTable.Rows[0]["ProjectId"]);
                // May create target, incarnation and series rows while resolving; they are written
                // before the session row.
                Dictionary<string, string> resolvedSeries =
                    ResolveAndValidateSeries(command, measuredTime);
                // Confirms that the preview's aggregates match the resolved series and the current
                // row counts before anything about the session is written.
                ValidateAggregationShape(command.Aggregation, resolvedSeries);
                string createdUtc = Utc(DateTimeOffset.UtcNow);

                // The session is written as Staging first; it only becomes Accepted after all
                // child rows exist and the file has moved.
                database.Execute(
                    @"INSERT INTO MeasurementSession(
                        Id,ProjectId,StationId,MeasuredUtc,SourceKind,ContentHash,
                        OriginalFileName,ArchiveRelativePath,FileTimeCandidateUtc,
                        FileNameCandidateUtc,SelectedTimeSource,Revision,Status,CreatedUtc)
                      VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,'Staging',@p12)",
                    sessionId, projectId, command.StationId, Utc(measuredTime),
                    command.SourceKind, contentHash, command.OriginalFileName,
                    archiveRelativePath, NullableUtc(command.FileTimeCandidate),
                    NullableUtc(command.FileNameCandidate),
                    command.SelectedTimeSource.ToString(), revision, createdUtc);

                // Returns a map from source line number to the new raw observation id, which
                // InsertDecisions needs to link each decision.
                Dictionary<int, string> observationIds = InsertRawObservations(
                    command, sessionId, resolvedSeries, createdUtc);
                InsertDecisions(command, observationIds);
                InsertAggregates(command, sessionId, createdUtc,
                    resolvedSeries);

                // An existing archive file is never overwritten; the check runs after every
                // database insert and before the move.
                if (File.Exists(finalPath))
                    throw new IOException(
                        "Ham veri arşiv hedefi zaten var.");
                // The staged file is moved to its final archive path before the status changes to
                // Accepted.
                File.Move(stagingPath, finalPath);
                database.Execute(
                    @"UPDATE MeasurementSession SET Status='Accepted' WHERE Id=@p0",
                    sessionId);
                // originalConflicts.Count is the number found at the command's time, before
                // ResolveConflict ran.
                InsertAudit(command, sessionId, measuredTime, contentHash,
                    originalConflicts.Count, createdUtc);

                // Series ids from every resolved key, with duplicates removed and sorted, both
                // without regard to case.
                string[] affected = resolvedSeries.Values.Distinct(
                    StringComparer.OrdinalIgnoreCase).OrderBy(value => value,
                    StringComparer.OrdinalIgnoreCase).ToArray();
                // RawCount counts every preview row; UsedCount and WarningCount count only rows
                // flagged used or with Warning quality.
                result = new MeasurementSessionResult
                {
                    SessionId = sessionId,
                    Status = SessionStatus.Accepted,
                    ContentHash = contentHash,
                    ArchivePath = finalPath,
                    ArchiveRelativePath = archiveRelativePath,
                    MeasuredTime = measuredTime,
                    Revision = revision,
                    RawCount = command.Aggregation.Rows.Count,
                    UsedCount = command.Aggregation.Rows.Count(row => row.IsUsed),
                    WarningCount = command.Aggregation.Rows.Count(row =>
                        row.Quality == QualityState.Warning),
                    AffectedSeriesIds = affected
                };
            });
            return result;
        }

        /// <summary>
        /// Returns the revision number for the new session and throws when the chosen resolution
        /// does not fit the conflicts found. ChangeTime and None give 1; Revision gives one more
        /// than the highest stored revision at measuredTime.
        /// </summary>
        private int ResolveConflict(MeasurementSessionCommit command,
            DateTimeOffset measuredTime, string contentHash,
            IReadOnlyList<string> originalConflicts)
        {
            // ChangeTime requires a conflict at the command's original time and no conflict left
            // at measuredTime.
            if (command.ConflictResolution ==
                SessionConflictResolution.ChangeTime)
            {
                if (originalConflicts.Count == 0)
                {
                    throw new InvalidOperationException(
                        "Zaman düzeltmesi için özgün tarihte çakışan bir oturum bulunamadı.");
                }
                // The search is repeated at the corrected time; any session still there aborts
                // with its ids.
                List<string> remainingConflicts = Conflicts(command.StationId,
                    measuredTime, contentHash);
                if (remainingConflicts.Count > 0)
                    throw new SessionConflictException(remainingConflicts);
                return 1;
            }

            // With no chosen resolution, any conflict stops the import and reports the conflicting
            // ids.
            if (originalConflicts.Count > 0 &&
                command.ConflictResolution == SessionConflictResolution.None)
            {
                throw new SessionConflictException(originalConflicts);
            }
            // A revision needs an earlier session to revise; with existing revisions 1 and 2 at
            // that time the new session gets 3.
            if (command.ConflictResolution == SessionConflictResolution.Revision)
            {
                if (originalConflicts.Count == 0)
                    throw new InvalidOperationException(
                        "Revizyon için önceki oturum bulunamadı.");
                // The maximum covers sessions of any status at that station and exact time text;
                // no row gives null or DBNull, and the revision falls back to 1.
                object current = database.Scalar(
                    @"SELECT MAX(Revision) FROM MeasurementSession WHERE StationId=@p0 AND MeasuredUtc=@p1",
                    command.StationId, Utc(measuredTime));
                return current == null || current == DBNull.Value ? 1 :
                    Convert.ToInt32(current) + 1;
            }
            // Reached for None without conflicts and for any other resolution value.
            return 1;
        }

        /// <summary>
        /// Returns the ids of sessions at the same station and exact UTC text whose content hash
        /// differs, in any status, ordered by revision and then id.
        /// </summary>
        private List<string> Conflicts(string stationId,
            DateTimeOffset measuredTime, string contentHash)
        {
            return database.Query(
                @"SELECT Id FROM MeasurementSession WHERE StationId=@p0 AND MeasuredUtc=@p1 AND ContentHash<>@p2 ORDER BY Revision,Id",
                stationId, Utc(measuredTime), contentHash).Rows.Cast<DataRow>()
                .Select(row => Convert.ToString(row[0])).ToList();
        }

        /// <summary>
        /// Maps each target key in the preview to one series id, checking each row against the
        /// database as it stands now. Keys compare without regard to case, so differently cased
        /// spellings of one key share an entry.
        /// </summary>
        private Dictionary<string, string> ResolveAndValidateSeries(
            MeasurementSessionCommit command, DateTimeOffset measuredTime)
        {
            Dictionary<string, string> result = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            DataTable station = database.Query(
                @"SELECT ProjectId,RegionId FROM Station WHERE Id=@p0",
                command.StationId);
            if (station.Rows.Count != 1)
                throw new InvalidOperationException(
                    "Ölçüm kurulumu bulunamadı.");
            string projectId = Convert.ToString(station.Rows[0]["ProjectId"]);
            string regionId = Convert.ToString(station.Rows[0]["RegionId"]);

            foreach (ObservationQualityRow quality in
                command.Aggregation.Rows)
            {
                MeasurementImportRow row = quality.Observation;
                // Every preview row must carry an observation with a key; unmapped rows stop the
                // whole import.
                if (row == null || string.IsNullOrWhiteSpace(row.Key))
                    throw new InvalidOperationException(
                        "Eşlenmeyen ham gözlem kabul edilemez.");
                // The key must still be what MonitoringTextImport.Key produces from the row's
                // BaseName, so a row whose name changed after preview is rejected.
                if (!string.Equals(MonitoringTextImport.Key(row.BaseName),
                        row.Key, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        row.BaseName + ": fiziksel hedef anahtarı tutarsız.");
                }
                string resolved;
                // Later rows of an already resolved key must name the same series or still carry
                // the provisional marker for that key; they are not looked up again.
                if (result.TryGetValue(row.Key, out resolved))
                {
                    if (!MonitoringProvisionalTarget.Matches(row.SeriesId,
                            row.Key) &&
                        !string.Equals(row.SeriesId, resolved,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            row.BaseName + ": aynı hedefin birden fazla eşlemesi bulunuyor.");
                    }
                    continue;
                }

                // The active series is searched at the session's measured time, not at the current
                // time.
                DataTable active = FindActiveSeries(command.StationId,
                    row.Key, measuredTime);
                if (active.Rows.Count > 1)
                    throw new InvalidOperationException(
                        row.BaseName + ": birden fazla aktif hedef serisi var.");
                // One active series must be the one the preview chose; a different id means the
                // mapping changed since the preview.
                if (active.Rows.Count == 1)
                {
                    resolved = Convert.ToString(active.Rows[0]["Id"]);
                    if (!string.Equals(row.SeriesId, resolved,
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            row.BaseName + ": hedef, önizlemeden sonra değişmiş; yeniden eşleştirin.");
                }
                else
                {
                    // With no active series, the row must carry an approved provisional mapping
                    // for this key before anything is created.
                    if (!MonitoringProvisionalTarget.Matches(row.SeriesId,
                            row.Key))
                    {
                        throw new InvalidOperationException(
                            row.BaseName + ": yeni hedef eşleştirmesi onaylanmadı.");
                    }
                    // SingleOrDefault throws if two aggregates share the key; none, or one without
                    // a position, is rejected here since the new target takes its coordinates from
                    // that position.
                    SessionAggregateDraft aggregate = command.Aggregation
                        .Aggregates.Values.SingleOrDefault(
                            value => string.Equals(value.TargetKey, row.Key,
                                StringComparison.OrdinalIgnoreCase));
                    if (aggregate == null || aggregate.Position == null)
                        throw new InvalidOperationException(
                            row.BaseName +
                            ": geçerli hedef oturum ortalaması bulunamadı.");
                    resolved = CreatePhysicalTargetSeries(projectId, regionId,
                        command.StationId, row, aggregate);
                }
                // Only the first row of each key reaches this Add, so it cannot meet a duplicate
                // key.
                result.Add(row.Key, resolved);
            }
            return result;
        }

        /// <summary>
        /// Returns series of the station whose target has this name key and where both the series
        /// and its incarnation have started by the measured time and not ended by it. An end equal
        /// to the measured time counts as ended. The bounds are compared as text written by Utc.
        /// </summary>
        private DataTable FindActiveSeries(string stationId, string key,
            DateTimeOffset measuredTime)
        {
            return database.Query(
                @"SELECT s.Id
                  FROM MonitoringSeries s
                  JOIN TargetIncarnation i ON i.Id=s.IncarnationId
                  JOIN Target t ON t.Id=i.TargetId
                  WHERE s.StationId=@p0 AND t.NameKey=@p1
                    AND s.StartedUtc<=@p2
                    AND (s.EndedUtc IS NULL OR s.EndedUtc>@p2)
                    AND i.StartedUtc<=@p2
                    AND (i.EndedUtc IS NULL OR i.EndedUtc>@p2)",
                stationId, key, Utc(measuredTime));
        }

        /// <summary>
        /// Finds or creates the physical target for a key within the project, then adds a new
        /// series for the station on its open incarnation, starting at DateTimeOffset.MinValue so
        /// that FindActiveSeries finds it for any measured time.
        /// </summary>
        private string CreatePhysicalTargetSeries(string projectId,
            string regionId, string stationId,
            MeasurementImportRow row, SessionAggregateDraft aggregate)
        {
            DataTable existing = database.Query(
                @"SELECT Id,RegionId FROM Target WHERE ProjectId=@p0 AND NameKey=@p1",
                projectId, row.Key);
            // More than one target with the same name key in the project is left for the user to
            // sort out.
            if (existing.Rows.Count > 1)
                throw new InvalidOperationException(
                    row.BaseName +
                    ": aynı nokta adı birden fazla fiziksel hedefe ait.");
            string targetId, incarnationId;
            // A new target gets the trimmed BaseName, the key, the aggregate's mean coordinates
            // and the description; the values are positional, so their order must follow the
            // Target table's columns.
            if (existing.Rows.Count == 0)
            {
                targetId = Guid.NewGuid().ToString("D");
                incarnationId = Guid.NewGuid().ToString("D");
                database.Execute(
                    @"INSERT INTO Target VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8)",
                    targetId, projectId, regionId, row.BaseName.Trim(),
                    row.Key, aggregate.Position.X, aggregate.Position.Y,
                    aggregate.Position.Z, row.Description ?? string.Empty);
                // The first incarnation gets number 1, a start at the earliest possible time and
                // no end.
                database.Execute(
                    @"INSERT INTO TargetIncarnation VALUES(@p0,@p1,1,@p2,NULL)",
                    incarnationId, targetId,
                    Utc(DateTimeOffset.MinValue));
            }
            else
            {
                targetId = Convert.ToString(existing.Rows[0]["Id"]);
                // A target of the same name in another region is never merged into this station's
                // region.
                if (!string.Equals(Convert.ToString(existing.Rows[0]["RegionId"]),
                        regionId, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        row.BaseName +
                        ": başka bölgede aynı adlı hedef var. Otomatik birleştirme yapılmadı.");
                DataTable incarnations = database.Query(
                    @"SELECT Id FROM TargetIncarnation WHERE TargetId=@p0 AND EndedUtc IS NULL",
                    targetId);
                // Exactly one open incarnation must exist; none or several is treated as unclear
                // target history.
                if (incarnations.Rows.Count != 1)
                    throw new InvalidOperationException(
                        row.BaseName +
                        ": aktif hedef sürümü belirsiz. Hedef geçmişini kontrol edin.");
                incarnationId = Convert.ToString(
                    incarnations.Rows[0]["Id"]);
            }

            // Any series already linking this station to the incarnation means FindActiveSeries
            // should have found it, so the preview is stale.
            object peer = database.Scalar(
                @"SELECT COUNT(*) FROM MonitoringSeries WHERE StationId=@p0 AND IncarnationId=@p1",
                stationId, incarnationId);
            if (Convert.ToInt32(peer) != 0)
                throw new InvalidOperationException(
                    row.BaseName +
                    ": oturum önizlemesi değişmiş; yeniden yükleyin.");
            // The series row is positional too: id, station, incarnation, start time, and a null
            // end.
            string seriesId = Guid.NewGuid().ToString("D");
            database.Execute(
                @"INSERT INTO MonitoringSeries VALUES(@p0,@p1,@p2,@p3,NULL)",
                seriesId, stationId, incarnationId,
                Utc(DateTimeOffset.MinValue));
            return seriesId;
        }

        /// <summary>
        /// Checks that each aggregate's TargetKey resolves and that its TotalCount and UsedCount
        /// still equal the preview rows sharing its SeriesId; used must be at least 1. Example:
        /// three rows with that SeriesId, two of them used, need TotalCount 3 and UsedCount 2.
        /// </summary>
        private static void ValidateAggregationShape(
            SessionAggregationPreview aggregation,
            IReadOnlyDictionary<string, string> resolvedSeries)
        {
            HashSet<string> expected = new HashSet<string>(
                resolvedSeries.Values, StringComparer.OrdinalIgnoreCase);
            HashSet<string> aggregate = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (SessionAggregateDraft value in
                aggregation.Aggregates.Values)
            {
                string seriesId;
                if (value == null ||
                    !resolvedSeries.TryGetValue(value.TargetKey, out seriesId))
                    throw new InvalidOperationException(
                        "Oturum ortalaması için hedef bulunamadı.");
                aggregate.Add(seriesId);
                // Rows are matched by the preview's SeriesId, not by the resolved series id, so a
                // provisional id still counts its rows here.
                int total = aggregation.Rows.Count(row => string.Equals(
                    row.Observation.SeriesId, value.SeriesId,
                    StringComparison.OrdinalIgnoreCase));
                int used = aggregation.Rows.Count(row => row.IsUsed &&
                    string.Equals(row.Observation.SeriesId, value.SeriesId,
                        StringComparison.OrdinalIgnoreCase));
                if (value.TotalCount != total || value.UsedCount != used ||
                    used < 1)
                    throw new InvalidOperationException(
                        "Oturum ortalaması sayıları güncel değil.");
            }
            // Every resolved series must have an aggregate and the reverse; a key whose rows lack
            // an aggregate fails here.
            if (!expected.SetEquals(aggregate))
                throw new InvalidOperationException(
                    "Oturum ortalaması ile ham hedef eşlemeleri tutarsız.");
        }

        /// <summary>
        /// Inserts each preview row as a RawObservation with one prepared command whose parameter
        /// values are reset per row. Rows go in source line order, and a map from line number to
        /// the new id is returned.
        /// </summary>
        private Dictionary<int, string> InsertRawObservations(
            MeasurementSessionCommit command, string sessionId,
            IReadOnlyDictionary<string, string> resolvedSeries, string createdUtc)
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            using (SQLiteCommand insert = database.Prepare(
                @"INSERT INTO RawObservation(
                    Id,SessionId,SeriesId,LineNumber,OriginalName,BaseName,Face,
                    RepeatNumber,LocalX,LocalY,LocalZ,ProjectX,ProjectY,ProjectZ,
                    Description,CreatedUtc)
                  VALUES(@Id,@SessionId,@SeriesId,@LineNumber,@OriginalName,@BaseName,
                    @Face,@RepeatNumber,@LocalX,@LocalY,@LocalZ,@ProjectX,@ProjectY,
                    @ProjectZ,@Description,@CreatedUtc)"))
            {
                AddRawParameters(insert);
                insert.Prepare();
                foreach (ObservationQualityRow quality in command.Aggregation.Rows
                    .OrderBy(row => row.Observation.SourceLineNumber))
                {
                    MeasurementImportRow row = quality.Observation;
                    // Line numbers and repeat indexes are 1-based; zero or negative values abort
                    // the import.
                    if (row.SourceLineNumber < 1 || row.RepeatIndex < 1)
                        throw new InvalidOperationException(
                            "Ham satır sıra bilgisi geçersiz.");
                    string id = Guid.NewGuid().ToString("D");
                    // Two rows from the same source line would make decisions ambiguous, so a
                    // repeated line number aborts.
                    if (result.ContainsKey(row.SourceLineNumber))
                        throw new InvalidOperationException(
                            "Kaynak satır numarası yineleniyor.");
                    result.Add(row.SourceLineNumber, id);
                    insert.Parameters["@Id"].Value = id;
                    insert.Parameters["@SessionId"].Value = sessionId;
                    // Every key is in resolvedSeries, because ResolveAndValidateSeries added an
                    // entry for each row.
                    insert.Parameters["@SeriesId"].Value = resolvedSeries[row.Key];
                    insert.Parameters["@LineNumber"].Value = row.SourceLineNumber;
                    insert.Parameters["@OriginalName"].Value = row.OriginalName;
                    insert.Parameters["@BaseName"].Value = row.BaseName;
                    insert.Parameters["@Face"].Value = row.Face;
                    insert.Parameters["@RepeatNumber"].Value = row.RepeatIndex;
                    // Local coordinates are always stored as null; only the project coordinates
                    // from the row's position are written.
                    insert.Parameters["@LocalX"].Value = DBNull.Value;
                    insert.Parameters["@LocalY"].Value = DBNull.Value;
                    insert.Parameters["@LocalZ"].Value = DBNull.Value;
                    insert.Parameters["@ProjectX"].Value = row.Position.X;
                    insert.Parameters["@ProjectY"].Value = row.Position.Y;
                    insert.Parameters["@ProjectZ"].Value = row.Position.Z;
                    insert.Parameters["@Description"].Value = row.Description ??
                        string.Empty;
                    insert.Parameters["@CreatedUtc"].Value = createdUtc;
                    insert.ExecuteNonQuery();
                }
            }
            return result;
        }

        /// <summary>
        /// Declares the raw observation parameters and their types once, before Prepare; the names
        /// must match the placeholders in the INSERT.
        /// </summary>
        private static void AddRawParameters(SQLiteCommand command)
        {
            command.Parameters.Add("@Id", DbType.String);
            command.Parameters.Add("@SessionId", DbType.String);
            command.Parameters.Add("@SeriesId", DbType.String);
            command.Parameters.Add("@LineNumber", DbType.Int32);
            command.Parameters.Add("@OriginalName", DbType.String);
            command.Parameters.Add("@BaseName", DbType.String);
            command.Parameters.Add("@Face", DbType.Int32);
            command.Parameters.Add("@RepeatNumber", DbType.Int32);
            command.Parameters.Add("@LocalX", DbType.Double);
            command.Parameters.Add("@LocalY", DbType.Double);
            command.Parameters.Add("@LocalZ", DbType.Double);
            command.Parameters.Add("@ProjectX", DbType.Double);
            command.Parameters.Add("@ProjectY", DbType.Double);
            command.Parameters.Add("@ProjectZ", DbType.Double);
            command.Parameters.Add("@Description", DbType.String);
            command.Parameters.Add("@CreatedUtc", DbType.String);
        }

        /// <summary>
        /// Writes each entry of the preview's decision history, linked through its source line
        /// number to the raw observation just inserted. An empty history writes nothing.
        /// </summary>
        private void InsertDecisions(MeasurementSessionCommit command,
            IReadOnlyDictionary<int, string> observationIds)
        {
            using (SQLiteCommand insert = database.Prepare(
                @"INSERT INTO ObservationDecision(
                    Id,RawObservationId,Decision,Actor,DecidedUtc,Reason)
                  VALUES(@Id,@RawObservationId,@Decision,@Actor,@DecidedUtc,@Reason)"))
            {
                insert.Parameters.Add("@Id", DbType.String);
                insert.Parameters.Add("@RawObservationId", DbType.String);
                insert.Parameters.Add("@Decision", DbType.String);
                insert.Parameters.Add("@Actor", DbType.String);
                insert.Parameters.Add("@DecidedUtc", DbType.String);
                insert.Parameters.Add("@Reason", DbType.String);
                insert.Prepare();
                foreach (ObservationDecisionDraft decision in
                    command.Aggregation.DecisionHistory)
                {
                    string observationId;
                    // A decision whose line was not imported aborts the whole import instead of
                    // being dropped.
                    if (!observationIds.TryGetValue(
                            decision.SourceLineNumber, out observationId))
                        throw new InvalidOperationException(
                            "Gözlem kararının ham satırı bulunamadı.");
                    insert.Parameters["@Id"].Value = Guid.NewGuid().ToString("D");
                    insert.Parameters["@RawObservationId"].Value = observationId;
                    insert.Parameters["@Decision"].Value =
                        decision.Decision.ToString();
                    insert.Parameters["@Actor"].Value = decision.Actor;
                    insert.Parameters["@DecidedUtc"].Value =
                        Utc(decision.DecidedUtc);
                    insert.Parameters["@Reason"].Value = decision.Reason;
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes one SessionTargetAggregate per preview aggregate with its mean, counts, spread,
        /// maximum residual and quality code, keyed by the resolved series.
        /// </summary>
        private void InsertAggregates(MeasurementSessionCommit command,
            string sessionId, string createdUtc,
            IReadOnlyDictionary<string, string> resolvedSeries)
        {
            using (SQLiteCommand insert = database.Prepare(
                @"INSERT INTO SessionTargetAggregate(
                    Id,SessionId,SeriesId,MeanX,MeanY,MeanZ,UsedCount,TotalCount,
                    StdDevX,StdDevY,StdDevZ,MaxResidual,QualityCode,CreatedUtc)
                  VALUES(@Id,@SessionId,@SeriesId,@MeanX,@MeanY,@MeanZ,@UsedCount,
                    @TotalCount,@StdDevX,@StdDevY,@StdDevZ,@MaxResidual,@QualityCode,
                    @CreatedUtc)"))
            {
                AddAggregateParameters(insert);
                insert.Prepare();
                foreach (SessionAggregateDraft aggregate in
                    command.Aggregation.Aggregates.Values)
                {
                    insert.Parameters["@Id"].Value = Guid.NewGuid().ToString("D");
                    insert.Parameters["@SessionId"].Value = sessionId;
                    insert.Parameters["@SeriesId"].Value = resolvedSeries[
                        aggregate.TargetKey];
                    insert.Parameters["@MeanX"].Value = aggregate.Position.X;
                    insert.Parameters["@MeanY"].Value = aggregate.Position.Y;
                    insert.Parameters["@MeanZ"].Value = aggregate.Position.Z;
                    insert.Parameters["@UsedCount"].Value = aggregate.UsedCount;
                    insert.Parameters["@TotalCount"].Value = aggregate.TotalCount;
                    // A missing standard deviation, which the preview may leave null, is stored as
                    // null on all three axes.
                    insert.Parameters["@StdDevX"].Value =
                        aggregate.StandardDeviation == null ? DBNull.Value :
                        (object)aggregate.StandardDeviation.X;
                    insert.Parameters["@StdDevY"].Value =
                        aggregate.StandardDeviation == null ? DBNull.Value :
                        (object)aggregate.StandardDeviation.Y;
                    insert.Parameters["@StdDevZ"].Value =
                        aggregate.StandardDeviation == null ? DBNull.Value :
                        (object)aggregate.StandardDeviation.Z;
                    insert.Parameters["@MaxResidual"].Value =
                        aggregate.MaximumAbsoluteResidualMillimeters;
                    insert.Parameters["@QualityCode"].Value =
                        aggregate.Quality.ToString();
                    insert.Parameters["@CreatedUtc"].Value = createdUtc;
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Parameter names and types for the aggregate insert; they must match the placeholders
        /// above.
        /// </summary>
        private static void AddAggregateParameters(SQLiteCommand command)
        {
            command.Parameters.Add("@Id", DbType.String);
            command.Parameters.Add("@SessionId", DbType.String);
            command.Parameters.Add("@SeriesId", DbType.String);
            command.Parameters.Add("@MeanX", DbType.Double);
            command.Parameters.Add("@MeanY", DbType.Double);
            command.Parameters.Add("@MeanZ", DbType.Double);
            command.Parameters.Add("@UsedCount", DbType.Int32);
            command.Parameters.Add("@TotalCount", DbType.Int32);
            command.Parameters.Add("@StdDevX", DbType.Double);
            command.Parameters.Add("@StdDevY", DbType.Double);
            command.Parameters.Add("@StdDevZ", DbType.Double);
            command.Parameters.Add("@MaxResidual", DbType.Double);
            command.Parameters.Add("@QualityCode", DbType.String);
            command.Parameters.Add("@CreatedUtc", DbType.String);
        }

        /// <summary>
        /// Records the acceptance with the time evidence and decisions behind it. The reason
        /// prefers ConflictResolutionReason, then TimeCorrectionReason, then an empty string.
        /// </summary>
        private void InsertAudit(MeasurementSessionCommit command,
            string sessionId, DateTimeOffset measuredTime, string contentHash,
            int conflictCount, string occurredUtc)
        {
            string detail = string.Join("; ",
                "hash=" + contentHash,
                "measuredUtc=" + Utc(measuredTime),
                "selectedSource=" + command.SelectedTimeSource.ToString(),
                "fileTime=" + (NullableUtc(command.FileTimeCandidate) ?? ""),
                "fileNameTime=" + (NullableUtc(command.FileNameCandidate) ?? ""),
                "resolution=" + command.ConflictResolution.ToString(),
                "chronologyDisposition=" + command.ChronologyDisposition.ToString(),
                "chronologyReason=" + command.ChronologyReason,
                "conflicts=" + conflictCount.ToString(),
                "reason=" + (command.ConflictResolutionReason ??
                    command.TimeCorrectionReason ?? ""),
                "raw=" + command.Aggregation.Rows.Count.ToString());
            // Positional insert: the values must follow the Audit column order used by
            // WriteMaintenanceAudit. The actor comes from the command, not from the
            // operating-system user.
            database.Execute(
                @"INSERT INTO Audit VALUES(@p0,@p1,@p2,'MeasurementSessionAccepted',@p3,@p4)",
                Guid.NewGuid().ToString("D"), occurredUtc, command.Actor,
                sessionId, detail);
        }

        /// <summary>
        /// Returns null for a missing value, which the session insert stores as null and the audit
        /// detail turns into an empty string.
        /// </summary>
        private static object NullableUtc(DateTimeOffset? value)
        {
            return value.HasValue ? Utc(value.Value) : null;
        }

        /// <summary>
        /// Every stored time goes through this format, so equal instants give equal text. That is
        /// what the exact-text filters on MeasuredUtc rely on.
        /// </summary>
        private static string Utc(DateTimeOffset value)
        {
            return value.ToUniversalTime().ToString("O",
                CultureInfo.InvariantCulture);
        }
    }
}
