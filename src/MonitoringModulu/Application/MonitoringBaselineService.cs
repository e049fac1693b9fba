/*
 * Builds and commits monitoring baselines in two steps. Preview validates and trims a station,
 * session and target selection, then loads the matching sessions, series and aggregates from the
 * repository. It groups the aggregates under each series and adds a fingerprint of the selection.
 * Commit passes a preview to the repository and then tries to archive the new set into the backups
 * directory. Sets whose archive hit an IO error are retried through RetryPendingArchives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using _valmeTia.MonitoringModulu.Domain;
using _valmeTia.MonitoringModulu.Storage;

namespace _valmeTia.MonitoringModulu.Application
{
    internal sealed class MonitoringBaselineService
    {
        private readonly MonitoringBaselineRepository repository;
        /// <summary>
        /// Archive target for both Commit and RetryPendingArchives; the constructor rejects null,
        /// empty or whitespace-only paths.
        /// </summary>
        private readonly string backupsDirectory;

        internal MonitoringBaselineService(MonitoringDatabase database, string backupsDirectory)
        {
            repository = new MonitoringBaselineRepository(database);
            if (string.IsNullOrWhiteSpace(backupsDirectory))
                throw new ArgumentException("Yedek klasörü gerekli.");
            this.backupsDirectory = backupsDirectory;
        }

        internal BaselinePreview Preview(BaselineSelection selection)
        {
            var normalized = Normalize(selection);
            return BuildPreview(normalized, repository.Load(normalized));
        }

        internal BaselineCommitResult Commit(
            BaselinePreview preview,
            string reason,
            string actor)
        {
            if (preview == null) throw new ArgumentNullException("preview");
            if (string.IsNullOrWhiteSpace(actor))
                throw new ArgumentException("Sıfırı oluşturan kullanıcı gerekli.");
            // A null reason is stored as empty and both texts are trimmed. Only an IOException
            // from archiving is caught below; any other exception propagates after the repository
            // commit has already returned.
            var result = repository.Commit(preview, (reason ?? string.Empty).Trim(), actor.Trim());
            try
            {
                result.ArchivePath = repository.Archive(result.BaselineSetId, backupsDirectory);
                result.ArchiveState = BaselineArchiveState.Archived;
                result.ArchiveMessage = "Sıfır ve kaynak oturumlar arşivlendi.";
            }
            catch (System.IO.IOException error)
            {
                // The baseline is already committed. A failed archive is marked
                // pending so that it can be retried later.
                result.ArchiveState = BaselineArchiveState.Pending;
                result.ArchiveMessage = error.Message;
            }
            return result;
        }

        internal int RetryPendingArchives()
        {
            return repository.RetryPendingArchives(backupsDirectory);
        }

        private static BaselinePreview BuildPreview(
            BaselineSelection selection,
            BaselineSourceSnapshot source)
        {
            var items = new List<BaselinePreviewItem>();
            // Keyed case-insensitively so aggregates whose session IDs differ only in case still
            // find their time. Sessions whose IDs differ only in case make ToDictionary throw, and
            // an aggregate whose session is absent makes the lookup below throw.
            var sessionTimes = source.Sessions.ToDictionary(
                item => item.SessionId,
                item => item.MeasuredTime,
                StringComparer.OrdinalIgnoreCase);
            foreach (var series in source.Series)
            {
                // Each series takes only its own aggregates, ordered by session time and then
                // session ID so equal times still give a fixed order. Every member starts
                // included, and the item gets the total session count rather than its member
                // count.
                var members = source.Aggregates
                    .Where(item => string.Equals(item.SeriesId, series.SeriesId, StringComparison.OrdinalIgnoreCase))
                    .Select(item => new BaselinePreviewMember
                    {
                        AggregateId = item.AggregateId,
                        SessionId = item.SessionId,
                        MeasuredTime = sessionTimes[item.SessionId],
                        Position = item.Position,
                        Included = true
                    })
                    .OrderBy(item => item.MeasuredTime)
                    .ThenBy(item => item.SessionId, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                items.Add(new BaselinePreviewItem(
                    series.SeriesId,
                    series.TargetName,
                    series.TargetVersion,
                    source.Sessions.Count,
                    members));
            }

            var latest = source.Sessions.Max(item => item.MeasuredTime);
            // Covers the normalized selection and every loaded aggregate ID in load order, across
            // all series.
            var fingerprint = MonitoringBaselineFingerprint.Calculate(
                selection,
                source.Aggregates.Select(item => item.AggregateId));
            return new BaselinePreview(selection, source.Sessions, items.AsReadOnly(), latest, fingerprint);
        }

        private static BaselineSelection Normalize(BaselineSelection selection)
        {
            if (selection == null) throw new ArgumentNullException("selection");
            if (string.IsNullOrWhiteSpace(selection.StationId))
                throw new ArgumentException("İstasyon seçin.");
            var sessions = NormalizeIds(selection.SessionIds, "oturum");
            var series = NormalizeIds(selection.SeriesIds, "hedef");
            return new BaselineSelection
            {
                StationId = selection.StationId.Trim(),
                SessionIds = sessions,
                SeriesIds = series
            };
        }

        private static string[] NormalizeIds(IReadOnlyList<string> source, string label)
        {
            if (source == null || source.Count == 0)
                throw new ArgumentException("En az bir " + label + " seçin.");
            // IDs are trimmed but keep their case and order. Duplicates are checked
            // case-insensitively afterwards, so " S1" and "s1" are rejected together. A null or
            // empty list, or any blank entry, fails first.
            var normalized = source.Select(value => value == null ? null : value.Trim()).ToArray();
            if (normalized.Any(string.IsNullOrWhiteSpace))
                throw new ArgumentException("Boş " + label + " kimliği olamaz.");
            if (normalized.Distinct(StringComparer.OrdinalIgnoreCase).Count() != normalized.Length)
                throw new ArgumentException("Yinelenen " + label + " seçimi olamaz.");
            return normalized;
        }
    }
}
