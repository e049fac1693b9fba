/*
 * Builds baseline "zero" sets for a monitoring station and keeps an XML archive of each one. Load
 * validates a station, session and series selection against the database and gathers the
 * per-session target aggregates. Commit reloads that data inside one database.Atomic call and
 * rejects the preview if its fingerprint or series set no longer match. It then writes the set,
 * its per-series mean positions, their member aggregates, a Pending archive job and an audit row.
 * Archive and RetryPendingArchives later turn each Pending job into an XML file and mark it
 * Archived, leaving it Pending with the error text when file access fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using _valmeTia.MonitoringModulu.Domain;

namespace _valmeTia.MonitoringModulu.Storage
{
    /// <summary>
    /// Holds only the database handle, so all state lives in the tables; the constructor creates
    /// the archive job table as a side effect.
    /// </summary>
    internal sealed class MonitoringBaselineRepository
    {
        private const int QueryChunkSize = 400;

        private readonly MonitoringDatabase database;

        internal MonitoringBaselineRepository(MonitoringDatabase database)
        {
            if (database == null) throw new ArgumentNullException("database");
            this.database = database;
            // Each archive job row is keyed by its baseline set, so a set has at most one job, and
            // State is limited to Pending or Archived.
            database.Execute(
                @"CREATE TABLE IF NOT EXISTS BaselineSetArchiveJob(
                    BaselineSetId TEXT PRIMARY KEY REFERENCES BaselineSet(Id),
                    State TEXT NOT NULL DEFAULT 'Pending'
                        CHECK(State IN('Pending','Archived')),
                    LastError TEXT)");
            // The index on (State, BaselineSetId) matches RetryPendingArchives, which filters on
            // State and orders by BaselineSetId.
            database.Execute(
                "CREATE INDEX IF NOT EXISTS IX_BaselineSetArchiveJob_State ON BaselineSetArchiveJob(State,BaselineSetId)");
        }

        internal BaselineSourceSnapshot Load(BaselineSelection selection)
        {
            // The station row must exist exactly once; its ProjectId is copied into the snapshot.
            DataTable station = database.Query(
                "SELECT ProjectId FROM Station WHERE Id=@p0",
                selection.StationId);
            if (station.Rows.Count != 1)
                throw new ArgumentException("Geçerli istasyon seçin.");
            // Sessions are loaded before aggregates, so an unknown, foreign or unaccepted session
            // id throws before any aggregate is read.
            List<BaselineSessionSource> sessions = LoadSessions(selection);
            List<BaselineSeriesSource> series = LoadSeries(selection);
            // The case-insensitive set is passed to LoadAggregates, which drops aggregates of
            // unselected series in memory rather than in SQL.
            HashSet<string> selectedSeries = new HashSet<string>(
                selection.SeriesIds,
                StringComparer.OrdinalIgnoreCase);
            List<BaselineAggregateSource> aggregates = LoadAggregates(
                selection,
                selectedSeries);
            return new BaselineSourceSnapshot {
                ProjectId = Convert.ToString(station.Rows[0][0]),
                StationId = selection.StationId,
                Sessions = sessions,
                Series = series,
                Aggregates = aggregates
            };
        }

        /// <summary>
        /// Returns the result built inside the Atomic delegate; any exception thrown there reaches
        /// the caller and result is never returned.
        /// </summary>
        internal BaselineCommitResult Commit(
            BaselinePreview preview,
            string reason,
            string actor)
        {
            BaselineCommitResult result = null;
            database.Atomic(delegate {
                // Reloads the selection instead of trusting the preview, so the checks below
                // compare against current data.
                BaselineSourceSnapshot current = Load(preview.Selection);
                // The fingerprint covers the selection and the aggregate ids now present; any
                // change since the preview gives a different value and the commit stops as stale.
                string computed = MonitoringBaselineFingerprint.Calculate(
                    preview.Selection,
                    current.Aggregates.Select(item => item.AggregateId));
                if (!string.Equals(
                        computed,
                        preview.Fingerprint,
                        StringComparison.Ordinal))
                {
                    throw new StaleBaselinePreviewException();
                }
                // ToDictionary throws ArgumentException if the preview lists the same series
                // twice, even when the two ids differ only in case.
                Dictionary<string, BaselinePreviewItem> selected =
                    preview.Items.ToDictionary(
                        item => item.SeriesId,
                        StringComparer.OrdinalIgnoreCase);
                HashSet<string> availableSeries = new HashSet<string>(
                    current.Series.Select(item => item.SeriesId),
                    StringComparer.OrdinalIgnoreCase);
                // After this set equality check, the indexer on the next lines cannot miss,
                // because each current series has exactly one preview item.
                if (!availableSeries.SetEquals(selected.Keys))
                    throw new StaleBaselinePreviewException();
                List<BaselineCommitItem> included =
                    new List<BaselineCommitItem>();
                foreach (BaselineSeriesSource source in current.Series) {
                    // Series are visited in the order LoadSeries returns, by target name and then
                    // version.
                    BaselinePreviewItem item = selected[source.SeriesId];
                    List<BaselineAggregateSource> members = current.Aggregates
                        .Where(row => string.Equals(
                            row.SeriesId, source.SeriesId,
                            StringComparison.OrdinalIgnoreCase))
                        .OrderBy(
                            row => row.SessionId,
                            StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    HashSet<string> selectedAggregateIds =
                        new HashSet<string>(
                            item.AggregateIds,
                            StringComparer.OrdinalIgnoreCase);
                    List<BaselineAggregateSource> selectedMembers =
                        members.Where(
                            candidate => selectedAggregateIds.Contains(
                                candidate.AggregateId)).ToList();
                    // Runs before the Include check, so an excluded series still makes the commit
                    // stale if one of its chosen aggregate ids no longer exists.
                    if (selectedMembers.Count != selectedAggregateIds.Count)
                        throw new StaleBaselinePreviewException();
                    // Called with the chosen aggregate count first and the session count second.
                    // Example with four sessions: 0 chosen gives Unavailable, 1 gives Single, 4
                    // gives Complete, and 2 gives Partial.
                    CoverageCode code = Coverage(
                        selectedMembers.Count,
                        current.Sessions.Count);
                    // Excluded series skip validation and averaging, so Mean is never called on an
                    // empty member list.
                    if (!item.Include) continue;
                    if (code == CoverageCode.Unavailable)
                        throw new InvalidOperationException(
                            "Verisi olmayan hedef sıfıra dahil edilemez.");
                    // A single-session zero is allowed only with explicit approval on the preview
                    // item.
                    if (code == CoverageCode.Single && !item.SingleApproved)
                        throw new InvalidOperationException(
                            source.TargetName +
                            ": tek oturumlu sıfır için açık onay gerekli.");
                    included.Add(new BaselineCommitItem {
                        Series = source,
                        Members = selectedMembers,
                        Coverage = code,
                        Zero = Mean(selectedMembers)
                    });
                }
                // At least one series must be included; this also keeps EffectiveTimeFor from
                // taking Max of an empty sequence.
                if (included.Count == 0)
                    throw new InvalidOperationException(
                        "Sıfır için en az bir uygun hedef seçin.");
                string id = Guid.NewGuid().ToString("D");
                string now = Utc(DateTimeOffset.UtcNow);
                // The effective time is the latest measurement time among the sessions used, not
                // the commit time held in now.
                DateTimeOffset effective = EffectiveTimeFor(
                    included,
                    current.Sessions);
                database.Execute(
                    @"INSERT INTO BaselineSet(
                        Id,ProjectId,StationId,EffectiveUtc,CreatedUtc,Actor,Reason,Status)
                      VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,'Committed')",
                    id, current.ProjectId, current.StationId,
                    Utc(effective), now, actor, reason);
                // Each included series gets a fresh value id; its members are linked to that id
                // and repeat the series id.
                foreach (BaselineCommitItem target in included) {
                    string valueId = Guid.NewGuid().ToString("D");
                    database.Execute(
                        @"INSERT INTO BaselineTargetValue(
                            Id,BaselineSetId,SeriesId,X0,Y0,Z0,AvailableCount,
                            SelectedCount,Coverage,CreatedUtc)
                          VALUES(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9)",
                        valueId, id, target.Series.SeriesId,
                        target.Zero.X, target.Zero.Y, target.Zero.Z,
                        target.Members.Count, current.Sessions.Count,
                        target.Coverage.ToString(), now);
                    // The member insert has no column list, so it depends on the table's column
                    // order: value id, aggregate id, series id.
                    foreach (BaselineAggregateSource member in target.Members)
                        database.Execute(
                            "INSERT INTO BaselineAggregateMember VALUES(@p0,@p1,@p2)",
                            valueId, member.AggregateId, target.Series.SeriesId);
                }
                // Every committed set starts with a Pending archive job, which Archive or
                // RetryPendingArchives later handles outside this call.
                database.Execute(
                    "INSERT INTO BaselineSetArchiveJob(BaselineSetId,State) VALUES(@p0,'Pending')",
                    id);
                // The audit detail joins the reason with the included target count, the session
                // count and the fingerprint.
                database.Execute(
                    "INSERT INTO Audit VALUES(@p0,@p1,@p2,'BaselineSetCreated',@p3,@p4)",
                    Guid.NewGuid().ToString("D"), now, actor, id,
                    reason + "; hedef=" + included.Count.ToString(CultureInfo.InvariantCulture) +
                    "; oturum=" + current.Sessions.Count.ToString(CultureInfo.InvariantCulture) +
                    "; fingerprint=" + computed);
                result = new BaselineCommitResult {
                    BaselineSetId = id,
                    EffectiveTime = effective,
                    TargetCount = included.Count,
                    SkippedCount = current.Series.Count - included.Count,
                    ArchiveState = BaselineArchiveState.Pending,
                    ArchiveMessage = "Sıfır veritabanına kaydedildi; arşiv dosyası bekliyor."
                };
            });
            return result;
        }

        /// <summary>
        /// Returns the final file path; calling it again for an archived set finds the file and
        /// only re-marks the job as Archived.
        /// </summary>
        internal string Archive(
            string baselineSetId,
            string backupsDirectory)
        {
            if (string.IsNullOrWhiteSpace(backupsDirectory))
                throw new ArgumentException("Yedek klasörü gerekli.");
            string root = Path.GetFullPath(backupsDirectory);
            string directory = Path.Combine(root, "BaselineSetArchive");
            string final = Path.Combine(
                directory,
                baselineSetId + ".xml");
            // A random suffix gives each attempt its own temporary file, so a failed write is
            // never left at the final path.
            string temp = final + ".creating-" + Guid.NewGuid().ToString("N");
            try {
                object state = database.Scalar(
                    "SELECT count(*) FROM BaselineSetArchiveJob WHERE BaselineSetId=@p0",
                    baselineSetId);
                // A set without a job row throws ArgumentException, which the catch below does not
                // handle, so the job state is left as it is.
                if (Convert.ToInt32(state, CultureInfo.InvariantCulture) != 1)
                    throw new ArgumentException("Sıfır arşiv işi bulunamadı.");
                Directory.CreateDirectory(directory);
                // If the final file already exists, it is kept and not rewritten.
                if (!File.Exists(final)) {
                    DataSet snapshot = BuildArchiveSnapshot(baselineSetId);
                    // WriteSchema puts the table schema into the same XML file as the rows.
                    snapshot.WriteXml(temp, XmlWriteMode.WriteSchema);
                    // File.Move throws IOException if the target appeared in the meantime; that
                    // goes through the catch and leaves the job Pending.
                    File.Move(temp, final);
                }
                database.Execute(
                    "UPDATE BaselineSetArchiveJob SET State='Archived',LastError=NULL WHERE BaselineSetId=@p0",
                    baselineSetId);
                return final;
            } catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException)
            {
                // Removes any partial temporary file before recording the error message on the
                // job.
                SafeDelete(temp);
                database.Execute(
                    "UPDATE BaselineSetArchiveJob SET State='Pending',LastError=@p1 WHERE BaselineSetId=@p0",
                    baselineSetId, ex.Message);
                // The wrapped error tells the caller the set is still stored in the database and
                // its archive file is still waiting.
                throw new IOException(
                    "Sıfır veritabanında korundu; arşiv dosyası bekliyor.",
                    ex);
            }
        }

        internal int RetryPendingArchives(string backupsDirectory)
        {
            // The ids are read into an array first, so the loop does not read the query result
            // while Archive updates job rows.
            string[] ids = database.Query(
                    "SELECT BaselineSetId FROM BaselineSetArchiveJob WHERE State='Pending' ORDER BY BaselineSetId")
                .Rows.Cast<DataRow>()
                .Select(row => Convert.ToString(row[0]))
                .ToArray();
            int archived = 0;
            // Each failure is logged on its job by Archive and then skipped, so one bad job does
            // not stop the rest; exceptions other than IOException still end the loop.
            foreach (string id in ids) {
                try {
                    Archive(id, backupsDirectory);
                    archived++;
                } catch (IOException) {
                }
            }
            // Counts only jobs archived on this pass. Example: five pending jobs with two failing
            // returns 3.
            return archived;
        }

        /// <summary>
        /// Collects six named tables for one set. Every query is ordered, so the same data gives
        /// the same XML.
        /// </summary>
        private DataSet BuildArchiveSnapshot(string baselineSetId)
        {
            DataSet dataSet = new DataSet("BaselineSetArchive");
            AddTable(dataSet, "BaselineSet", database.Query(
                "SELECT * FROM BaselineSet WHERE Id=@p0", baselineSetId));
            AddTable(dataSet, "BaselineTargetValues", database.Query(
                "SELECT * FROM BaselineTargetValue WHERE BaselineSetId=@p0 ORDER BY SeriesId",
                baselineSetId));
            AddTable(dataSet, "AggregateMembers", database.Query(
                @"SELECT m.*
                      FROM BaselineAggregateMember m
                      JOIN BaselineTargetValue v ON v.Id=m.BaselineTargetValueId
                      WHERE v.BaselineSetId=@p0
                      ORDER BY m.SeriesId,m.AggregateId", baselineSetId));
            // DISTINCT is needed because one session can reach the set through several member
            // rows, one for each series.
            AddTable(dataSet, "SelectedSessions", database.Query(
                @"SELECT DISTINCT s.*
                      FROM MeasurementSession s
                      JOIN SessionTargetAggregate a ON a.SessionId=s.Id
                      JOIN BaselineAggregateMember m
                        ON m.AggregateId=a.Id AND m.SeriesId=a.SeriesId
                      JOIN BaselineTargetValue v ON v.Id=m.BaselineTargetValueId
                      WHERE v.BaselineSetId=@p0
                      ORDER BY s.MeasuredUtc,s.Id", baselineSetId));
            AddTable(dataSet, "SelectedAggregates", database.Query(
                @"SELECT a.*
                      FROM SessionTargetAggregate a
                      JOIN BaselineAggregateMember m
                        ON m.AggregateId=a.Id AND m.SeriesId=a.SeriesId
                      JOIN BaselineTargetValue v ON v.Id=m.BaselineTargetValueId
                      WHERE v.BaselineSetId=@p0
                      ORDER BY a.SeriesId,a.SessionId", baselineSetId));
            // Raw observations are matched by both session and series of a member aggregate and
            // ordered by line number within each pair.
            AddTable(dataSet, "SourceRawObservations", database.Query(
                @"SELECT DISTINCT r.*
                      FROM RawObservation r
                      JOIN SessionTargetAggregate a
                        ON a.SessionId=r.SessionId AND a.SeriesId=r.SeriesId
                      JOIN BaselineAggregateMember m
                        ON m.AggregateId=a.Id AND m.SeriesId=a.SeriesId
                      JOIN BaselineTargetValue v ON v.Id=m.BaselineTargetValueId
                      WHERE v.BaselineSetId=@p0
                      ORDER BY r.SessionId,r.SeriesId,r.LineNumber", baselineSetId));
            return dataSet;
        }

        private List<BaselineSessionSource> LoadSessions(
            BaselineSelection selection)
        {
            List<BaselineSessionSource> sessions =
                new List<BaselineSessionSource>();
            // The station id always takes @p0 and the chunk ids follow from @p1. Example: 950 ids
            // give chunks of 400, 400 and 150.
            foreach (string[] chunk in Chunks(selection.SessionIds)) {
                object[] values = new object[chunk.Length + 1];
                values[0] = selection.StationId;
                Array.Copy(chunk, 0, values, 1, chunk.Length);
                DataTable table = database.Query(
                    "SELECT Id,MeasuredUtc,OriginalFileName FROM MeasurementSession WHERE StationId=@p0 AND Status IN('Accepted','Committed') AND Id IN(" +
                    Parameters(1, chunk.Length) + ")",
                    values);
                sessions.AddRange(table.Rows.Cast<DataRow>().Select(
                    row => new BaselineSessionSource {
                        SessionId = Convert.ToString(row["Id"]),
                        MeasuredTime = ParseUtc(
                            Convert.ToString(row["MeasuredUtc"])),
                        OriginalFileName = Convert.ToString(
                            row["OriginalFileName"])
                    }));
            }
            // The count check catches ids that belong to another station, have another status or
            // do not exist. A duplicate id in the selection matches only one row, so it also fails
            // here.
            if (sessions.Count != selection.SessionIds.Count)
                throw new ArgumentException(
                    "Seçili oturumlardan biri bu istasyona ait veya kabul edilmiş değil.");
            // Sessions are ordered by measurement time, and ties are broken by id.
            return sessions
                .OrderBy(item => item.MeasuredTime)
                .ThenBy(item => item.SessionId, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private List<BaselineSeriesSource> LoadSeries(
            BaselineSelection selection)
        {
            List<BaselineSeriesSource> series =
                new List<BaselineSeriesSource>();
            foreach (string[] chunk in Chunks(selection.SeriesIds)) {
                object[] values = new object[chunk.Length + 1];
                values[0] = selection.StationId;
                Array.Copy(chunk, 0, values, 1, chunk.Length);
                DataTable table = database.Query(
                    @"SELECT s.Id,t.Name,i.Number
                      FROM MonitoringSeries s
                      JOIN TargetIncarnation i ON i.Id=s.IncarnationId
                      JOIN Target t ON t.Id=i.TargetId
                      WHERE s.StationId=@p0 AND s.Id IN(" +
                    Parameters(1, chunk.Length) + ")",
                    values);
                series.AddRange(table.Rows.Cast<DataRow>().Select(
                    row => new BaselineSeriesSource {
                        SeriesId = Convert.ToString(row[0]),
                        TargetName = Convert.ToString(row[1]),
                        TargetVersion = Convert.ToInt32(row[2])
                    }));
            }
            // As with sessions, a missing, foreign or duplicated series id makes the counts
            // differ.
            if (series.Count != selection.SeriesIds.Count)
                throw new ArgumentException(
                    "Seçili hedeflerden biri bu istasyona ait değil.");
            return series
                .OrderBy(item => item.TargetName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.TargetVersion)
                .ToList();
        }

        private List<BaselineAggregateSource> LoadAggregates(
            BaselineSelection selection,
            ISet<string> selectedSeries)
        {
            List<BaselineAggregateSource> result =
                new List<BaselineAggregateSource>();
            foreach (string[] chunk in Chunks(selection.SessionIds)) {
                object[] values = new object[chunk.Length + 1];
                values[0] = selection.StationId;
                Array.Copy(chunk, 0, values, 1, chunk.Length);
                // The join restricts rows to the station; session status was already checked by
                // LoadSessions.
                DataTable table = database.Query(
                    @"SELECT a.Id,a.SessionId,a.SeriesId,a.MeanX,a.MeanY,a.MeanZ
                      FROM SessionTargetAggregate a
                      JOIN MeasurementSession s ON s.Id=a.SessionId
                      WHERE s.StationId=@p0 AND a.SessionId IN(" +
                    Parameters(1, chunk.Length) + ") ORDER BY a.SessionId,a.SeriesId",
                    values);
                foreach (DataRow row in table.Rows) {
                    string seriesId = Convert.ToString(row["SeriesId"]);
                    // Rows for series outside the selection are dropped here, so only selected
                    // series can reach the fingerprint and the commit.
                    if (!selectedSeries.Contains(seriesId)) continue;
                    result.Add(new BaselineAggregateSource {
                        AggregateId = Convert.ToString(row["Id"]),
                        SessionId = Convert.ToString(row["SessionId"]),
                        SeriesId = seriesId,
                        Position = new Coordinates(
                            Convert.ToDouble(row["MeanX"]),
                            Convert.ToDouble(row["MeanY"]),
                            Convert.ToDouble(row["MeanZ"]))
                    });
                }
            }
            return result;
        }

        private static IEnumerable<string[]> Chunks(
            IReadOnlyList<string> values)
        {
            for (int offset = 0; offset < values.Count; offset += QueryChunkSize)
                yield return values
                    .Skip(offset)
                    .Take(QueryChunkSize)
                    .ToArray();
        }

        private static string Parameters(int start, int count)
        {
            return string.Join(
                ",",
                Enumerable.Range(start, count)
                    .Select(index => "@p" + index.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Zero and one are checked before the equality test, so one member is Single even when
        /// there is only one session.
        /// </summary>
        private static CoverageCode Coverage(int available, int selected)
        {
            if (available == 0) return CoverageCode.Unavailable;
            if (available == 1) return CoverageCode.Single;
            return available == selected
                ? CoverageCode.Complete
                : CoverageCode.Partial;
        }

        /// <summary>
        /// Averages each axis on its own. Example: members at (1,2,3) and (3,4,5) give (2,3,4). It
        /// throws on an empty list.
        /// </summary>
        private static Coordinates Mean(
            IReadOnlyList<BaselineAggregateSource> members)
        {
            return new Coordinates(
                members.Average(item => item.Position.X),
                members.Average(item => item.Position.Y),
                members.Average(item => item.Position.Z));
        }

        /// <summary>
        /// Member session ids always come from the loaded sessions, so the lookup finds them; the
        /// result is the latest time among all included members.
        /// </summary>
        private static DateTimeOffset EffectiveTimeFor(
            IReadOnlyList<BaselineCommitItem> included,
            IReadOnlyList<BaselineSessionSource> sessions)
        {
            Dictionary<string, DateTimeOffset> sessionTimes =
                sessions.ToDictionary(
                    item => item.SessionId,
                    item => item.MeasuredTime,
                    StringComparer.OrdinalIgnoreCase);
            return included.SelectMany(item => item.Members)
                .Select(member => sessionTimes[member.SessionId])
                .Max();
        }

        /// <summary>
        /// Renames the query result so the XML elements get stable names. A DataTable can belong to
        /// only one DataSet, so each query result is added once.
        /// </summary>
        private static void AddTable(
            DataSet dataSet,
            string name,
            DataTable table)
        {
            table.TableName = name;
            dataSet.Tables.Add(table);
        }

        /// <summary>
        /// RoundtripKind keeps the offset stored in the text, such as the +00:00 written by Utc.
        /// </summary>
        private static DateTimeOffset ParseUtc(string value)
        {
            return DateTimeOffset.Parse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Converts to UTC before the round-trip "O" format. Example: a value at +03:00 is written
        /// with its clock moved back three hours and a +00:00 offset.
        /// </summary>
        private static string Utc(DateTimeOffset value)
        {
            return value.ToUniversalTime()
                .ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Swallows only IO and access errors, so a failed cleanup does not replace the exception
        /// that caused it.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// One included series with its chosen aggregates in session order, its coverage code and
        /// its averaged zero position.
        /// </summary>
        private sealed class BaselineCommitItem
        {
            internal BaselineSeriesSource Series;
            internal List<BaselineAggregateSource> Members;
            internal CoverageCode Coverage;
            internal Coordinates Zero;
        }
    }
}
