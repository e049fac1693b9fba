using System;
using System.Globalization;
using System.IO;

namespace _valmeTia.MonitoringModulu.Storage
{
    /// <summary>
    /// Brings a monitoring database to schema 5. A database that already holds tables is backed up
    /// first; legacy readings become accepted sessions whose means carry QualityCode LegacyNoRaw.
    /// </summary>
    internal static class MonitoringMigrations
    {
        internal const int CurrentVersion = 5;

        /// <summary>
        /// Every statement is CREATE TABLE IF NOT EXISTS, so rerunning the script is harmless. A
        /// table that already exists keeps its old column set, because nothing here alters it.
        /// MeasurementSession.Status accepts only the four values in its CHECK.
        /// </summary>
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS Project(Id TEXT PRIMARY KEY,Name TEXT NOT NULL,TimeZoneId TEXT NOT NULL,AxisX TEXT NOT NULL,AxisY TEXT NOT NULL,Revision INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS Region(Id TEXT PRIMARY KEY,ProjectId TEXT NOT NULL,Name TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Station(Id TEXT PRIMARY KEY,ProjectId TEXT NOT NULL,RegionId TEXT NOT NULL,Name TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Target(Id TEXT PRIMARY KEY,ProjectId TEXT NOT NULL,RegionId TEXT NOT NULL,Name TEXT NOT NULL,NameKey TEXT NOT NULL,X REAL,Y REAL,Z REAL,Description TEXT);
CREATE TABLE IF NOT EXISTS TargetIncarnation(Id TEXT PRIMARY KEY,TargetId TEXT NOT NULL,Number INTEGER NOT NULL,StartedUtc TEXT NOT NULL,EndedUtc TEXT);
CREATE TABLE IF NOT EXISTS MonitoringSeries(Id TEXT PRIMARY KEY,StationId TEXT NOT NULL,IncarnationId TEXT NOT NULL,StartedUtc TEXT NOT NULL,EndedUtc TEXT);
CREATE TABLE IF NOT EXISTS MeasurementSession(Id TEXT PRIMARY KEY,ProjectId TEXT NOT NULL,StationId TEXT NOT NULL,MeasuredUtc TEXT NOT NULL,SourceKind TEXT NOT NULL,ContentHash TEXT NOT NULL,OriginalFileName TEXT,ArchiveRelativePath TEXT,FileTimeCandidateUtc TEXT,FileNameCandidateUtc TEXT,SelectedTimeSource TEXT,Revision INTEGER NOT NULL DEFAULT 1,Status TEXT NOT NULL CHECK(Status IN('Staging','Accepted','Committed','Removed')),CreatedUtc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS RawObservation(Id TEXT PRIMARY KEY,SessionId TEXT NOT NULL,SeriesId TEXT NOT NULL,LineNumber INTEGER NOT NULL,OriginalName TEXT,BaseName TEXT,Face INTEGER NOT NULL,RepeatNumber INTEGER NOT NULL,LocalX REAL,LocalY REAL,LocalZ REAL,ProjectX REAL NOT NULL,ProjectY REAL NOT NULL,ProjectZ REAL NOT NULL,Description TEXT,CreatedUtc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS ObservationDecision(Id TEXT PRIMARY KEY,RawObservationId TEXT NOT NULL,Decision TEXT NOT NULL,Actor TEXT,DecidedUtc TEXT NOT NULL,Reason TEXT);
CREATE TABLE IF NOT EXISTS SessionTargetAggregate(Id TEXT PRIMARY KEY,SessionId TEXT NOT NULL,SeriesId TEXT NOT NULL,MeanX REAL NOT NULL,MeanY REAL NOT NULL,MeanZ REAL NOT NULL,UsedCount INTEGER NOT NULL,TotalCount INTEGER NOT NULL,StdDevX REAL,StdDevY REAL,StdDevZ REAL,MaxResidual REAL,QualityCode TEXT,CreatedUtc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS BaselineSet(Id TEXT PRIMARY KEY,ProjectId TEXT NOT NULL,StationId TEXT NOT NULL,EffectiveUtc TEXT NOT NULL,CreatedUtc TEXT NOT NULL,Actor TEXT,Reason TEXT,Status TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS BaselineTargetValue(Id TEXT PRIMARY KEY,BaselineSetId TEXT NOT NULL,SeriesId TEXT NOT NULL,X0 REAL NOT NULL,Y0 REAL NOT NULL,Z0 REAL NOT NULL,AvailableCount INTEGER NOT NULL,SelectedCount INTEGER NOT NULL,Coverage TEXT NOT NULL,CreatedUtc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS BaselineAggregateMember(BaselineTargetValueId TEXT NOT NULL,AggregateId TEXT NOT NULL,SeriesId TEXT NOT NULL,PRIMARY KEY(BaselineTargetValueId,AggregateId));
CREATE TABLE IF NOT EXISTS BaselineTimeCorrection(BaselineSetId TEXT PRIMARY KEY,OriginalEffectiveUtc TEXT NOT NULL,CorrectedEffectiveUtc TEXT NOT NULL,SourceSessionId TEXT,CorrectedAtUtc TEXT NOT NULL,Actor TEXT);
CREATE TABLE IF NOT EXISTS RegionAlarmProfile(RegionId TEXT PRIMARY KEY,XMin REAL,XMax REAL,YMin REAL,YMax REAL,ZMin REAL,ZMax REAL,D3Min REAL,D3Max REAL,MinimumColorArgb INTEGER,MaximumColorArgb INTEGER,AlarmLineWidth REAL,ZeroLineColorArgb INTEGER,ZeroLineWidth REAL,ZeroLineOrder TEXT,UpdatedUtc TEXT,UpdatedBy TEXT);
CREATE TABLE IF NOT EXISTS TargetGroup(Id TEXT PRIMARY KEY,ProjectId TEXT NOT NULL,Name TEXT NOT NULL,NameKey TEXT NOT NULL,CreatedUtc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS TargetGroupMember(GroupId TEXT NOT NULL,TargetId TEXT NOT NULL,PRIMARY KEY(GroupId,TargetId));
CREATE TABLE IF NOT EXISTS Audit(Id TEXT PRIMARY KEY,OccurredUtc TEXT NOT NULL,Actor TEXT,Action TEXT NOT NULL,EntityId TEXT,Detail TEXT);
CREATE TABLE IF NOT EXISTS Reading(Id TEXT PRIMARY KEY,SeriesId TEXT NOT NULL,EpochId TEXT NOT NULL,MeasuredUtc TEXT NOT NULL,X REAL NOT NULL,Y REAL NOT NULL,Z REAL NOT NULL,BaselineId TEXT);
CREATE TABLE IF NOT EXISTS Baseline(Id TEXT PRIMARY KEY,SeriesId TEXT NOT NULL,EffectiveUtc TEXT,X0 REAL,Y0 REAL,Z0 REAL,Reason TEXT,Actor TEXT,CreatedUtc TEXT);
CREATE TABLE IF NOT EXISTS BaselineMember(BaselineId TEXT NOT NULL,ReadingId TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS BaselineArchiveJob(BaselineId TEXT PRIMARY KEY,State TEXT NOT NULL DEFAULT 'Pending',LastError TEXT);";

        // Each legacy epoch becomes one accepted session and each reading one session mean.
        private const string LegacySessions = @"
INSERT OR IGNORE INTO MeasurementSession(Id,ProjectId,StationId,MeasuredUtc,SourceKind,ContentHash,OriginalFileName,ArchiveRelativePath,SelectedTimeSource,Revision,Status,CreatedUtc)
SELECT r.EpochId,st.ProjectId,s.StationId,MIN(r.MeasuredUtc),'LegacyCompatibility','legacy:'||r.EpochId,'','','User',1,'Accepted',@p0
FROM Reading r JOIN MonitoringSeries s ON s.Id=r.SeriesId JOIN Station st ON st.Id=s.StationId GROUP BY r.EpochId;
INSERT OR IGNORE INTO SessionTargetAggregate(Id,SessionId,SeriesId,MeanX,MeanY,MeanZ,UsedCount,TotalCount,QualityCode,CreatedUtc)
SELECT r.Id,r.EpochId,r.SeriesId,r.X,r.Y,r.Z,1,1,'LegacyNoRaw',@p0 FROM Reading r;";

        internal static void EnsureCurrent(MonitoringDatabase db, string backupPath)
        {
            // A freshly created database file reports user_version 0.
            int version = db.SchemaVersion;
            // An up-to-date database returns before any backup or transaction is started.
            if (version >= CurrentVersion) return;
            // A new, empty file has no tables, so it gets neither a backup nor a legacy copy.
            bool hasTables = Convert.ToInt32(db.Scalar("SELECT count(*) FROM sqlite_master WHERE type='table'")) > 0;
            // An existing backup file is never replaced, so after a failed upgrade the copy made
            // before the first attempt survives the retry.
            if (hasTables && !File.Exists(backupPath))
                db.Backup(backupPath);
            // Schema creation, legacy copy and version stamp commit or roll back as one unit. If
            // any step throws, the version stays below CurrentVersion.
            db.Atomic(() =>
            {
                db.Execute(Schema);
                // Each legacy epoch becomes a session whose Id is the EpochId and whose time is
                // the earliest reading in it. Because SQLite takes bare columns from the row that
                // holds the MIN, the station and project come from that earliest reading. Every
                // reading becomes a mean with counts 1/1. INSERT OR IGNORE skips ids that already
                // exist, and @p0, the migration time, is used as CreatedUtc.
                if (hasTables)
                    db.Execute(LegacySessions, DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                // The version is written last, inside the same transaction, so it is only
                // committed together with the tables and copied rows.
                db.SchemaVersion = CurrentVersion;
            });
        }
    }
}
