/*
 * Checks a new measurement session for a station against stored sessions and the station's latest
 * committed baseline. `AssessContentHash` queries `MeasurementSession` for an identical content
 * hash and for the same UTC timestamp with different content. It then compares the time with the
 * baseline and combines the findings into flags, session ids and a message. `Assess` first hashes
 * raw bytes with `MonitoringSessionImportService.ComputeContentHash`. `DemandAllowed` turns the
 * same assessment into exceptions in a fixed order, so duplicate content is reported before any
 * other issue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using _valmeTia.MonitoringModulu.Domain;
using _valmeTia.MonitoringModulu.Storage;

namespace _valmeTia.MonitoringModulu.Application
{
    internal sealed class MonitoringSessionChronologyService
    {
        private readonly MonitoringDatabase database;

        internal MonitoringSessionChronologyService(MonitoringDatabase database)
        {
            this.database = database ?? throw new ArgumentNullException(nameof(database));
        }

        internal SessionChronologyAssessment Assess(
            string stationId,
            DateTimeOffset measuredTime,
            byte[] rawBytes)
        {
            // Empty input is rejected before hashing, so no hash of zero bytes is ever looked up.
            if (rawBytes == null || rawBytes.Length == 0)
            {
                throw new ArgumentException("Ham veri boş olamaz.");
            }
            return AssessContentHash(
                stationId,
                measuredTime,
                MonitoringSessionImportService.ComputeContentHash(rawBytes));
        }

        internal void DemandAllowed(
            MeasurementSessionCommit command,
            DateTimeOffset effectiveMeasuredTime,
            string contentHash)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));

            // The measured time is passed in separately rather than read from the command.
            var assessment = AssessContentHash(command.StationId, effectiveMeasuredTime, contentHash);
            if (assessment.Issues.HasFlag(SessionChronologyIssue.DuplicateContent))
            {
                // No command option overrides duplicate content; the id reported is the lowest
                // matching `Id`, because duplicate ids are ordered by `Id` and added to the list
                // first.
                throw new DuplicateImportException(assessment.ExistingSessionIds.First());
            }
            // A same-timestamp clash passes when the command picks any conflict resolution other
            // than None.
            if (assessment.Issues.HasFlag(SessionChronologyIssue.SameTimestamp)
                && command.ConflictResolution == SessionConflictResolution.None)
            {
                throw new SessionConflictException(assessment.ExistingSessionIds);
            }
            // A time before or equal to the baseline blocks only NormalMonitoring; other
            // dispositions pass here but must carry a reason.
            if ((assessment.Issues.HasFlag(SessionChronologyIssue.BeforeActiveBaseline)
                    || assessment.Issues.HasFlag(SessionChronologyIssue.AtActiveBaseline))
                && command.ChronologyDisposition == SessionChronologyDisposition.NormalMonitoring)
            {
                throw new SessionChronologyException(assessment);
            }
            // A reason is required for every non-normal disposition, even when the assessment
            // found no issue.
            if (command.ChronologyDisposition != SessionChronologyDisposition.NormalMonitoring
                && string.IsNullOrWhiteSpace(command.ChronologyReason))
            {
                throw new ArgumentException("Sıfır adayı veya tarihsel kayıt için açıklama yazın.");
            }
        }

        private SessionChronologyAssessment AssessContentHash(
            string stationId,
            DateTimeOffset measuredTime,
            string contentHash)
        {
            if (string.IsNullOrWhiteSpace(stationId)) throw new ArgumentException("İstasyon seçin.");
            // `default(DateTimeOffset)` is treated as a missing time.
            if (measuredTime == default(DateTimeOffset)) throw new ArgumentException("Ölçüm zamanı gerekli.");
            if (string.IsNullOrWhiteSpace(contentHash)) throw new ArgumentException("Ham veri özeti gerekli.");

            var issues = SessionChronologyIssue.None;
            var matchingIds = new List<string>();
            var duplicate = database.Query(
                "SELECT Id FROM MeasurementSession WHERE StationId=@p0 AND ContentHash=@p1 ORDER BY Id",
                stationId,
                contentHash);
            if (duplicate.Rows.Count > 0)
            {
                issues |= SessionChronologyIssue.DuplicateContent;
                AddIds(matchingIds, duplicate);
            }

            // The timestamp is matched as text in the round-trip UTC format from `Utc`, so stored
            // values must use that same form. The `<>` on the hash keeps a duplicate-content
            // session from also counting here.
            var sameTimestamp = database.Query(
                "SELECT Id FROM MeasurementSession WHERE StationId=@p0 AND MeasuredUtc=@p1 AND ContentHash<>@p2 ORDER BY Revision,Id",
                stationId,
                Utc(measuredTime),
                contentHash);
            if (sameTimestamp.Rows.Count > 0)
            {
                issues |= SessionChronologyIssue.SameTimestamp;
                AddIds(matchingIds, sameTimestamp);
            }

            var baseline = LatestCommittedBaseline(stationId);
            if (baseline != null)
            {
                // Example: a measurement at 10:00 +03:00 against a baseline at 07:00 +00:00 is the
                // same instant and sets `AtActiveBaseline`.
                var measured = measuredTime.ToUniversalTime();
                var effective = baseline.Value.ToUniversalTime();
                if (measured < effective) issues |= SessionChronologyIssue.BeforeActiveBaseline;
                else if (measured == effective) issues |= SessionChronologyIssue.AtActiveBaseline;
            }

            // `BlocksNormalMonitoring` is true for any issue, including duplicate content and same
            // timestamp, not only baseline issues.
            return new SessionChronologyAssessment
            {
                Issues = issues,
                ExistingSessionIds = matchingIds,
                ActiveBaselineEffectiveTime = baseline,
                BlocksNormalMonitoring = issues != SessionChronologyIssue.None,
                Message = Message(issues)
            };
        }

        private DateTimeOffset? LatestCommittedBaseline(string stationId)
        {
            // A `BaselineTimeCorrection` row's `CorrectedEffectiveUtc` replaces the set's
            // `EffectiveUtc` when present. Only Committed sets count; the latest effective time
            // wins, with ties broken by newest `CreatedUtc`, then highest `Id`.
            var value = database.Scalar(
                @"SELECT COALESCE((SELECT tc.CorrectedEffectiveUtc FROM BaselineTimeCorrection tc WHERE tc.BaselineSetId=b.Id),b.EffectiveUtc)
              FROM BaselineSet b
              WHERE b.StationId=@p0 AND b.Status='Committed'
              ORDER BY COALESCE((SELECT tc.CorrectedEffectiveUtc FROM BaselineTimeCorrection tc WHERE tc.BaselineSetId=b.Id),b.EffectiveUtc) DESC,b.CreatedUtc DESC,b.Id DESC
              LIMIT 1",
                stationId);
            if (value == null || value == DBNull.Value) return null;
            // Parsed with `RoundtripKind`, matching the "O" format that `Utc` writes.
            return DateTimeOffset.Parse(
                Convert.ToString(value),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Appends ids in query order and skips any already present, so the list keeps first-seen
        /// order without repeats.
        /// </summary>
        private static void AddIds(ICollection<string> destination, System.Data.DataTable source)
        {
            foreach (System.Data.DataRow row in source.Rows)
            {
                var id = Convert.ToString(row[0]);
                if (!destination.Contains(id)) destination.Add(id);
            }
        }

        /// <summary>
        /// Messages are joined with spaces in a fixed flag order; with no issues a single message
        /// says the chronology suits normal monitoring.
        /// </summary>
        private static string Message(SessionChronologyIssue issues)
        {
            var messages = new List<string>();
            if (issues.HasFlag(SessionChronologyIssue.DuplicateContent))
            {
                messages.Add("Bu ham veri aynı istasyonda daha önce kaydedilmiş.");
            }
            if (issues.HasFlag(SessionChronologyIssue.SameTimestamp))
            {
                messages.Add("Aynı tarih ve saatte farklı içerikli bir oturum var.");
            }
            if (issues.HasFlag(SessionChronologyIssue.BeforeActiveBaseline))
            {
                messages.Add("Ölçüm aktif sıfır tarihinden önce.");
            }
            if (issues.HasFlag(SessionChronologyIssue.AtActiveBaseline))
            {
                messages.Add("Ölçüm aktif sıfır ile aynı tarih ve saatte.");
            }
            return messages.Count == 0 ? "Ölçüm kronolojisi normal monitoring için uygun." : string.Join(" ", messages);
        }

        /// <summary>
        /// Converts to UTC before formatting, so equal instants from different offsets give
        /// identical text ending in +00:00.
        /// </summary>
        private static string Utc(DateTimeOffset value) =>
            value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
    }
}
