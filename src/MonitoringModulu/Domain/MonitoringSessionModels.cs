/*
 * Holds the data that moves between importing one measurement file, judging its observation
 * quality and committing it as a session. MeasurementSessionCommit carries the chosen time, raw
 * bytes, aggregation preview and conflict and chronology choices into a commit, and
 * MeasurementSessionResult reports the stored outcome. SessionAggregationPreview derives its used,
 * warning and blocking figures from its rows on every read. The tolerance profile and decision
 * drafts check their own values in Validate and throw ArgumentException. SessionConflictTimeState
 * must see Observe before RequireOriginal succeeds, and three exception types carry the ids or
 * assessment a caller needs to offer another choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.MonitoringModulu.Domain
{
    /// <summary>
    /// What the import dialog hands to the commit of one measurement file.
    /// </summary>
    internal sealed class MeasurementSessionCommit
    {
        internal string StationId { get; set; }
        internal DateTimeOffset MeasuredTime { get; set; }
        internal DateTimeOffset? ChangedMeasuredTime { get; set; }
        internal DateTimeOffset? FileTimeCandidate { get; set; }
        internal DateTimeOffset? FileNameCandidate { get; set; }
        internal SelectedTimeSource SelectedTimeSource { get; set; }
        internal string TimeCorrectionReason { get; set; }
        internal string SourceKind { get; set; }
        internal byte[] RawBytes { get; set; }
        internal string OriginalFileName { get; set; }
        internal SessionAggregationPreview Aggregation { get; set; }
        internal string Actor { get; set; }
        internal SessionConflictResolution ConflictResolution { get; set; }
        internal string ConflictResolutionReason { get; set; }
        internal SessionChronologyDisposition ChronologyDisposition { get; set; }
        internal string ChronologyReason { get; set; }
    }

    internal sealed class MeasurementSessionResult
    {
        internal string SessionId { get; set; }
        internal SessionStatus Status { get; set; }
        internal string ContentHash { get; set; }
        internal string ArchivePath { get; set; }
        internal string ArchiveRelativePath { get; set; }
        internal DateTimeOffset MeasuredTime { get; set; }
        internal int Revision { get; set; }
        internal int RawCount { get; set; }
        internal int UsedCount { get; set; }
        internal int WarningCount { get; set; }
        internal IReadOnlyList<string> AffectedSeriesIds { get; set; }
    }

    internal sealed class SessionAggregationPreview
    {
        internal SessionAggregationPreview(IReadOnlyList<ObservationQualityRow> rows,
            IReadOnlyDictionary<string, SessionAggregateDraft> aggregates,
            IReadOnlyList<ObservationDecisionDraft> decisionHistory)
        {
            Rows = rows;
            Aggregates = aggregates;
            DecisionHistory = decisionHistory;
        }

        internal IReadOnlyList<ObservationQualityRow> Rows { get; }
        internal IReadOnlyDictionary<string, SessionAggregateDraft> Aggregates { get; }
        internal IReadOnlyList<ObservationDecisionDraft> DecisionHistory { get; }
        /// <summary>
        /// True as soon as any row is Blocking; an empty Rows list gives false here and 0 for both
        /// counts below, while a null Rows makes each of these three members throw.
        /// </summary>
        internal bool HasBlockingIssues => Rows.Any(row => row.Quality == QualityState.Blocking);
        /// <summary>
        /// Counts the IsUsed flag alone, independently of Quality, so a used row with a warning
        /// counts in both totals. For example, rows (used, OK), (used, Warning) and (unused,
        /// Blocking) give UsedCount 2, WarningCount 1 and HasBlockingIssues true.
        /// </summary>
        internal int UsedCount => Rows.Count(row => row.IsUsed);
        internal int WarningCount => Rows.Count(row => row.Quality == QualityState.Warning);
    }

    internal sealed class SessionAggregateDraft
    {
        internal string SeriesId { get; set; }
        internal string TargetKey { get; set; }
        internal Coordinates Position { get; set; }
        internal int UsedCount { get; set; }
        internal int TotalCount { get; set; }
        internal ObservationResidual StandardDeviation { get; set; }
        internal double MaximumAbsoluteResidualMillimeters { get; set; }
        internal double MaximumSpatialResidualMillimeters { get; set; }
        internal double? FacePairDifferenceMillimeters { get; set; }
        internal QualityState Quality { get; set; }
        internal ObservationQualityIssue Issues { get; set; }
    }

    internal sealed class ObservationQualityRow
    {
        internal MeasurementImportRow Observation { get; set; }
        internal bool IsUsed { get; set; }
        internal ObservationDecisionDraft EffectiveDecision { get; set; }
        internal ObservationQualityIssue Issues { get; set; }
        internal QualityState Quality { get; set; }
        internal ObservationResidual Residual { get; set; }
    }

    internal sealed class ObservationToleranceProfile
    {
        internal string ProfileId { get; set; }
        internal string ProjectId { get; set; }
        internal string StationId { get; set; }
        internal double HorizontalResidualMillimeters { get; set; }
        internal double VerticalResidualMillimeters { get; set; }
        internal double SpatialResidualMillimeters { get; set; }
        internal double FacePairDifferenceMillimeters { get; set; }
        internal int MinimumObservationCount { get; set; }

        /// <summary>
        /// The negated form !(x &gt; 0) rejects zero, negative values and NaN, because every
        /// comparison with NaN is false; a plain x &lt;= 0 test would let NaN through.
        /// </summary>
        internal void Validate()
        {
            if (!(HorizontalResidualMillimeters > 0) || !(VerticalResidualMillimeters > 0) ||
                !(SpatialResidualMillimeters > 0) || !(FacePairDifferenceMillimeters > 0))
                throw new ArgumentException("Kalite toleransları sıfırdan büyük olmalı.");
            // A minimum of 0 or less is refused, so a valid profile always asks for at least one
            // observation.
            if (MinimumObservationCount < 1)
                throw new ArgumentException("En az gözlem sayısı 1 veya daha büyük olmalı.");
        }
    }

    internal sealed class ObservationDecisionDraft
    {
        internal int SourceLineNumber { get; set; }
        internal ObservationDecisionKind Decision { get; set; }
        internal string Actor { get; set; }
        internal DateTimeOffset DecidedUtc { get; set; }
        internal string Reason { get; set; }

        /// <summary>
        /// Line numbers are 1-based. Every decision needs an actor, but only Ignore needs a reason,
        /// and a whitespace-only reason counts as missing.
        /// </summary>
        internal void Validate()
        {
            if (SourceLineNumber < 1) throw new ArgumentException("Gözlem kararının satır numarası geçersiz.");
            if (string.IsNullOrWhiteSpace(Actor)) throw new ArgumentException("Gözlem kararını veren kullanıcı gerekli.");
            if (Decision == ObservationDecisionKind.Ignore && string.IsNullOrWhiteSpace(Reason))
                throw new ArgumentException("Ignore edilen satırlar için gerekçe yazın.");
        }
    }

    internal sealed class ObservationDetailPage
    {
        internal string AggregateId { get; set; }
        internal Coordinates AggregatePosition { get; set; }
        internal string AggregateQualityCode { get; set; }
        internal IReadOnlyList<ObservationDetailRow> Rows { get; set; }
        internal int Offset { get; set; }
        internal bool HasMore { get; set; }
    }

    internal sealed class SessionChronologyAssessment
    {
        internal SessionChronologyIssue Issues { get; set; }
        internal IReadOnlyList<string> ExistingSessionIds { get; set; }
        internal DateTimeOffset? ActiveBaselineEffectiveTime { get; set; }
        internal bool BlocksNormalMonitoring { get; set; }
        internal string Message { get; set; }
    }

    /// <summary>
    /// Remembers the time at which a same-timestamp conflict was found, so a "change time"
    /// resolution commits that original time and the newly picked one.
    /// </summary>
    internal sealed class SessionConflictTimeState
    {
        /// <summary>
        /// Stays null until an assessment reporting a same-timestamp conflict is observed.
        /// </summary>
        private DateTimeOffset? original;

        /// <summary>
        /// Clears the captured time so that the next conflicting Observe can capture a new one.
        /// </summary>
        internal void Reset() { original = null; }

        internal void Observe(DateTimeOffset assessedTime, SessionChronologyAssessment assessment)
        {
            // Only the first SameTimestamp assessment is captured. Later calls, for example a
            // re-check at the newly picked time, cannot overwrite it until Reset. A null
            // assessment, or one without that flag, is ignored.
            if (original == null && assessment != null && assessment.Issues.HasFlag(SessionChronologyIssue.SameTimestamp))
                original = assessedTime;
        }

        /// <summary>
        /// Returns the captured conflict time and throws InvalidOperationException when Observe has
        /// not captured one.
        /// </summary>
        internal DateTimeOffset RequireOriginal(DateTimeOffset selectedTime)
        {
            if (!original.HasValue)
                throw new InvalidOperationException("Saat düzeltmesi için önce çakışan özgün saat kontrol edilmeli.");
            return original.Value;
        }

        internal bool CanChangeTo(DateTimeOffset selectedTime)
        {
            // Both sides are compared in UTC, so 10:00+03:00 against 07:00Z counts as the same
            // time and gives false. With nothing captured, the result is false as well.
            return original.HasValue && original.Value.ToUniversalTime() != selectedTime.ToUniversalTime();
        }
    }

    internal sealed class SessionMaintenanceInfo
    {
        internal string SessionId { get; set; }
        internal string StationId { get; set; }
        internal string MeasuredUtcText { get; set; }
        internal DateTimeOffset MeasuredTime { get; set; }
        internal string FileName { get; set; }
        internal int RawCount { get; set; }
        internal int TargetCount { get; set; }
        internal int BaselineLinkCount { get; set; }
        internal int LegacyReadingCount { get; set; }
        /// <summary>
        /// Any link to a baseline makes the session a baseline source.
        /// </summary>
        internal bool IsBaselineSource => BaselineLinkCount > 0;
        /// <summary>
        /// Both conditions must hold. For example, no baseline links but 2 legacy readings still
        /// gives false.
        /// </summary>
        internal bool CanModify => !IsBaselineSource && LegacyReadingCount == 0;
    }

    internal sealed class DuplicateImportException : InvalidOperationException
    {
        /// <summary>
        /// Keeps the id of the session that already holds the same raw data, so the caller can
        /// point to it; the same id is also written into the message.
        /// </summary>
        internal DuplicateImportException(string existingSessionId)
            : base("Bu ham veri bu istasyonda daha önce kaydedilmiş (oturum " + existingSessionId + ").")
        {
            ExistingSessionId = existingSessionId;
        }

        internal string ExistingSessionId { get; }
    }

    internal sealed class SessionConflictException : InvalidOperationException
    {
        /// <summary>
        /// The conflicting session ids are joined into the message and also kept as a list for the
        /// caller.
        /// </summary>
        internal SessionConflictException(IReadOnlyList<string> sessionIds)
            : base("Aynı tarih ve saatte farklı içerikli oturum var (" + string.Join(", ", sessionIds) + "). Ayrı oturum, revizyon veya saat düzeltmesi seçin.")
        {
            SessionIds = sessionIds;
        }

        internal IReadOnlyList<string> SessionIds { get; }
    }

    internal sealed class SessionChronologyException : InvalidOperationException
    {
        /// <summary>
        /// The base message reads assessment.Message before the constructor body runs, so a null
        /// assessment throws NullReferenceException instead of creating the exception.
        /// </summary>
        internal SessionChronologyException(SessionChronologyAssessment assessment)
            : base(assessment.Message + " Sıfır adayı veya tarihsel kayıt seçin.")
        {
            Assessment = assessment;
        }

        internal SessionChronologyAssessment Assessment { get; }
    }
}
