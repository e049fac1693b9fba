/*
 * Counts product feature uses in memory, keyed by a normalized id, and only while the stored
 * license state grants analytics consent. TrackFeature filters the id, ignores repeats within 300
 * ms, increments a capped counter and then asks the flush service to schedule a send. The flush
 * service removes the counters with DrainBatch as an "ID:count;ID:count" string. If sending fails,
 * it hands the same string back to RestoreBatch, which checks every entry again. One lock guards
 * both dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace _valmeTia.Telemetry
{
    /// <summary>
    /// Privacy-safe local feature usage counter.
    ///
    /// Important: this class must never wait for network I/O. Counters are
    /// accumulated immediately and drained by the flush service.
    /// </summary>
    internal static class UsageTelemetry
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Counts per id waiting to be sent. Entries are only ever stored with values from 1 to
        /// 1,000,000.
        /// </summary>
        private static readonly Dictionary<string, int> Counts =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the last accepted hit per id, used only for the duplicate window. DrainBatch
        /// leaves it as is and Clear empties it.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastAcceptedUtc =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        private static readonly TimeSpan DuplicateWindow =
            TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// Three of these ids already fail the "1E1" prefix test; this set is what excludes the two
        /// that start with it.
        /// </summary>
        private static readonly HashSet<string> SystemFeatureIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "DERSNET",
                "PLUGIN_ACTIVITY",
                "UI",
                "1E1_GIZLILIK",
                "1E1_ANALITIK_DURUM"
            };

        public static void TrackMenu(string featureId)
        {
            TrackFeature(featureId);
        }

        public static void TrackFeature(string featureId)
        {
            bool consent;
            try
            {
                // Any failure while loading the license state drops the event, the same as having
                // no consent.
                consent = LicenseV2.LicenseV2State.Load().AnalyticsConsent;
            }
            catch
            {
                return;
            }
            if (!consent) return;

            string normalized = NormalizeFeatureId(featureId);
            if (!IsSafeProductFeatureId(normalized))
            {
                return;
            }

            if (SystemFeatureIds.Contains(normalized))
            {
                // System and background activity ids are never counted
                // as product usage.
                return;
            }

            DateTime now = DateTime.UtcNow;
            bool queued = false;
            lock (Sync)
            {
                DateTime previous;
                if (LastAcceptedUtc.TryGetValue(normalized, out previous))
                {
                    TimeSpan gap = now.Subtract(previous);
                    // The gap >= Zero test means that if the clock moved backwards, the negative
                    // gap is not treated as a duplicate and the hit counts.
                    if (gap >= TimeSpan.Zero && gap < DuplicateWindow)
                    {
                        // Protect counters from double-click/menu-message
                        // duplicates. A 300 ms gap is short enough to feel
                        // instant but avoids counting one physical click twice.
                        return;
                    }
                }

                // The timestamp is refreshed even when the cap below refuses the hit, so capped
                // ids still restart their duplicate window.
                LastAcceptedUtc[normalized] = now;
                int current;
                Counts.TryGetValue(normalized, out current);
                // Counts stop at 1,000,000 per id. At the cap the hit is dropped and no flush is
                // requested.
                if (current < 1000000)
                {
                    Counts[normalized] = current + 1;
                    queued = true;
                }
            }

            // Logging and notification run outside the lock, and failures of either are swallowed
            // so tracking does not throw to the caller.
            if (!queued) return;
            try
            {
                LicenseV2.LicenseV2Client.DebugLog(
                    "USAGE QUEUED | feature=" + normalized);
            }
            catch { }

            // Schedule a short debounce so usage is sent quickly while
            // rapid repeated clicks still batch into one request.
            try { UsageTelemetryFlushService.NotifyUsageQueued(); }
            catch { }
        }

        public static bool IsSafeProductFeatureId(string featureId)
        {
            string normalized = NormalizeFeatureId(featureId);
            // Rejects an empty id, such as one from null, blank or symbol-only input.
            if (normalized.Length == 0 || normalized.Length > 90)
            {
                return false;
            }
            if (SystemFeatureIds.Contains(normalized))
            {
                return false;
            }
            // Only product/command identifiers with the 1E1 prefix count
            // as usage.
            return normalized.StartsWith("1E1", StringComparison.OrdinalIgnoreCase);
        }

        public static string DrainBatch()
        {
            lock (Sync)
            {
                // Returns an empty string when nothing is pending, and the flush service treats
                // that as nothing to send.
                if (Counts.Count == 0) return string.Empty;
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, int> kv in Counts)
                {
                    // Example output: "1E1_A:3;1E1_B:1", in dictionary enumeration order.
                    if (kv.Value <= 0) continue;
                    if (sb.Length > 0) sb.Append(';');
                    sb.Append(kv.Key);
                    sb.Append(':');
                    sb.Append(kv.Value.ToString(
                        CultureInfo.InvariantCulture));
                }
                // Counters leave at drain time, so a failed send must return them through
                // RestoreBatch or they are lost.
                Counts.Clear();
                return sb.ToString();
            }
        }

        public static void RestoreBatch(string batch)
        {
            if (string.IsNullOrWhiteSpace(batch)) return;

            bool consent;
            try
            {
                consent = LicenseV2.LicenseV2State.Load().AnalyticsConsent;
            }
            catch
            {
                return;
            }
            // Without consent the whole batch is discarded rather than restored.
            if (!consent) return;

            // Restore only drained counters that are established product
            // feature ids. Consent may have been revoked while a network
            // request was in flight; those are discarded too.
            string[] parts = batch.Split(
                new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            lock (Sync)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    // Splits at the last colon. Entries with nothing before the colon or nothing
                    // after it are skipped; for example, "1E1_A:3" splits at index 5 into "1E1_A"
                    // and "3".
                    int split = parts[i].LastIndexOf(':');
                    if (split <= 0 || split >= parts[i].Length - 1) continue;
                    string id = NormalizeFeatureId(parts[i].Substring(0, split));
                    if (!IsSafeProductFeatureId(id)) continue;
                    int count;
                    if (!int.TryParse(parts[i].Substring(split + 1),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out count)) continue;
                    if (count <= 0) continue;
                    // A single entry restores at most 10,000. The merged total is summed in long
                    // and capped at 1,000,000, so the addition cannot overflow int.
                    if (count > 10000) count = 10000;
                    int current;
                    Counts.TryGetValue(id, out current);
                    long combined = (long)current + count;
                    if (combined > 1000000) combined = 1000000;
                    Counts[id] = (int)combined;
                }
            }
        }

        public static bool HasPending()
        {
            lock (Sync) { return Counts.Count > 0; }
        }

        public static int PendingFeatureCount()
        {
            lock (Sync) { return Counts.Count; }
        }

        public static int PendingOperationCount()
        {
            lock (Sync)
            {
                long total = 0;
                foreach (KeyValuePair<string, int> kv in Counts)
                {
                    total += kv.Value;
                }
                // The sum is held in a long and clamped to int.MaxValue.
                if (total > int.MaxValue) return int.MaxValue;
                return (int)total;
            }
        }

        public static void Clear()
        {
            lock (Sync)
            {
                Counts.Clear();
                // Clearing the timestamps also resets every duplicate window.
                LastAcceptedUtc.Clear();
            }
        }

        public static string NormalizeFeatureId(string featureId)
        {
            if (string.IsNullOrWhiteSpace(featureId))
            {
                return string.Empty;
            }
            // Uppercases the input, keeps only A to Z, 0 to 9 and '_', stops at 90 kept
            // characters, then strips leading underscores. For example, " 1e1-Menu.Open " becomes
            // "1E1MENUOPEN" and "__ui" becomes "UI".
            string raw = featureId.Trim().ToUpperInvariant();
            StringBuilder clean = new StringBuilder();
            foreach (char c in raw)
            {
                if ((c >= 'A' && c <= 'Z') ||
                    (c >= '0' && c <= '9') ||
                    c == '_')
                {
                    clean.Append(c);
                }
                // The cap counts kept characters, so stripping leading underscores afterwards can
                // leave the result shorter than 90.
                if (clean.Length >= 90)
                {
                    break;
                }
            }
            string result = clean.ToString();
            while (result.StartsWith("_", StringComparison.Ordinal))
            {
                result = result.Substring(1);
            }
            return result;
        }
    }
}
