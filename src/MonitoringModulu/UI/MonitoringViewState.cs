/*
 * Holds the position of a monitoring view: region and station, offsets, scroll position, current
 * and selected ids, search text and a history flag. Capture copies the state into a new instance
 * through Restore. The two RestoreAfter methods build on Capture to return a copy pointed at a
 * newly created region or station. Selected-id lists are normalized on each assignment, so they
 * never hold null, blank or case-insensitive duplicate entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace _valmeTia.MonitoringModulu.UI
{
    internal sealed class MonitoringViewState
    {
        internal string RegionId { get; set; }
        internal string StationId { get; set; }
        internal int TargetOffset { get; set; }
        internal int SessionOffset { get; set; }
        internal int ScrollRow { get; set; }
        internal int ScrollColumn { get; set; }
        internal string CurrentSeriesId { get; set; }
        internal string CurrentSessionId { get; set; }
        internal string SearchText { get; set; }
        internal bool IncludeHistory { get; set; }

        /// <summary>
        /// The setter stores a normalized copy, so ["A", " ", "a", null, "B"] becomes ["A", "B"].
        /// </summary>
        internal IReadOnlyList<string> SelectedSeriesIds
        {
            get { return selectedSeriesIds; }
            set { selectedSeriesIds = Normalize(value); }
        }

        internal IReadOnlyList<string> SelectedSessionIds
        {
            get { return selectedSessionIds; }
            set { selectedSessionIds = Normalize(value); }
        }

        private IReadOnlyList<string> selectedSeriesIds = new string[0];
        private IReadOnlyList<string> selectedSessionIds = new string[0];

        /// <summary>
        /// Capture reuses Restore, so a field that Restore does not copy is also lost from every
        /// snapshot.
        /// </summary>
        internal MonitoringViewState Capture()
        {
            MonitoringViewState snapshot = new MonitoringViewState();
            snapshot.Restore(this);
            return snapshot;
        }

        internal void Restore(MonitoringViewState snapshot)
        {
            if (snapshot == null) throw new System.ArgumentNullException(nameof(snapshot));
            RegionId = snapshot.RegionId;
            StationId = snapshot.StationId;
            TargetOffset = snapshot.TargetOffset;
            SessionOffset = snapshot.SessionOffset;
            ScrollRow = snapshot.ScrollRow;
            ScrollColumn = snapshot.ScrollColumn;
            CurrentSeriesId = snapshot.CurrentSeriesId;
            CurrentSessionId = snapshot.CurrentSessionId;
            SearchText = snapshot.SearchText;
            IncludeHistory = snapshot.IncludeHistory;
            // Assigning through the property runs Normalize again, so the target gets its own
            // array instead of sharing the source's list.
            SelectedSeriesIds = snapshot.SelectedSeriesIds;
            SelectedSessionIds = snapshot.SelectedSessionIds;
        }

        /// <summary>
        /// Returns a new state and leaves this one unchanged. Station and current ids are cleared,
        /// while offsets, scroll, search and selections carry over. A null or whitespace id throws.
        /// </summary>
        internal MonitoringViewState RestoreAfterDelta(string createdRegionId)
        {
            if (string.IsNullOrWhiteSpace(createdRegionId))
                throw new System.ArgumentException("Yeni bölge kimliği gerekli.");

            MonitoringViewState snapshot = Capture();
            snapshot.RegionId = createdRegionId;
            snapshot.StationId = null;
            snapshot.CurrentSeriesId = null;
            snapshot.CurrentSessionId = null;
            return snapshot;
        }

        /// <summary>
        /// Keeps RegionId and, unlike RestoreAfterDelta, clears only the current series and session
        /// ids.
        /// </summary>
        internal MonitoringViewState RestoreAfterStationDelta(string createdStationId)
        {
            if (string.IsNullOrWhiteSpace(createdStationId))
                throw new System.ArgumentException("Yeni istasyon kimliği gerekli.");

            MonitoringViewState snapshot = Capture();
            snapshot.StationId = createdStationId;
            snapshot.CurrentSeriesId = null;
            snapshot.CurrentSessionId = null;
            return snapshot;
        }

        private static IReadOnlyList<string> Normalize(IReadOnlyList<string> source)
        {
            // Null input yields an empty array, so the getters never return null.
            if (source == null) return new string[0];
            return source
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

    }
}
