/*
 * Sends pending usage counters through the license heartbeat, driven by a one-shot timer whose
 * callback runs on a thread-pool thread. NotifyUsageQueued arms the timer. OnTimer claims the
 * single send slot, checks consent, the activation id and the cached CIVIL version, then drains
 * the counters and sends them, restoring them if the send fails. When a send finishes, the timer
 * is rearmed while anything is still pending, with the longer retry delay after a failure. Sync
 * guards the timer, both flags, the last-send time and the cached version.
 */
using System;

namespace _valmeTia.Telemetry
{
    /// <summary>
    /// Debounced flush of the aggregated counters. Runs on a timer
    /// thread; if a send is still in progress, the flush is rescheduled.
    /// Drained batches are restored on transient failure so counts are
    /// not lost.
    /// </summary>
    internal static class UsageTelemetryFlushService
    {
        /// <summary>
        /// This lock is separate from UsageTelemetry's. OnTimer reads HasPending while holding it,
        /// and UsageTelemetry never calls in here while holding its own lock.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>The most recent successful product-event send.</summary>
        private static DateTime _lastSuccessfulSendUtc = DateTime.MinValue;

        /// <summary>
        /// CIVIL version is stable for an installed plugin build. Cache
        /// it once instead of capturing it for every flush.
        /// </summary>
        private static string _cachedCivilVersion = string.Empty;

        /// <summary>Debounce timer used after product usage events.</summary>
        private static System.Threading.Timer _timer;

        /// <summary>True while one debounce timer is already armed.</summary>
        private static bool _timerArmed;

        /// <summary>True while a usage network request owns the queue.</summary>
        private static bool _sendInProgress;

        /// <summary>Keeps rapid usage bursts in one request.</summary>
        private static readonly TimeSpan FirstSendDelay =
            TimeSpan.FromSeconds(2);

        /// <summary>Minimum spacing between automatic usage requests.</summary>
        private static readonly TimeSpan MinimumSendInterval =
            TimeSpan.FromSeconds(20);

        /// <summary>Retry delay when a debounce attempt has to wait.</summary>
        private static readonly TimeSpan RetryDelay =
            TimeSpan.FromSeconds(15);

        /// <summary>
        /// Called after a real product usage event is queued. It must be
        /// cheap and non-blocking: only a timer is armed here.
        /// </summary>
        public static void NotifyUsageQueued()
        {
            // Exceptions are swallowed so that recording a usage event never fails because of
            // scheduling.
            try
            {
                if (!UsageTelemetry.HasPending()) return;
                Schedule(retry: false);
            }
            catch { }
        }

        private static void Schedule(bool retry)
        {
            lock (Sync)
            {
                // While a timer is armed, further requests are ignored, so a burst of clicks
                // shares one send; the armed delay is neither shortened nor extended.
                if (_timerArmed) return;

                TimeSpan delay = retry ? RetryDelay : FirstSendDelay;
                // Only non-retry arming respects the spacing. For example, a last success 5 s ago
                // gives a 15 s wait, which beats the 2 s delay; retries always use 15 s.
                if (!retry && _lastSuccessfulSendUtc != DateTime.MinValue)
                {
                    TimeSpan sinceLast =
                        DateTime.UtcNow.Subtract(_lastSuccessfulSendUtc);
                    if (sinceLast < MinimumSendInterval)
                    {
                        TimeSpan waitForInterval =
                            MinimumSendInterval - sinceLast;
                        if (waitForInterval > delay)
                        {
                            delay = waitForInterval;
                        }
                    }
                }

                if (delay < TimeSpan.FromMilliseconds(250))
                {
                    delay = TimeSpan.FromMilliseconds(250);
                }

                if (_timer == null)
                {
                    // The period is infinite, so each arming fires once, and Change rearms the
                    // same timer for the next time.
                    _timer = new System.Threading.Timer(
                        OnTimer, null, delay, System.Threading.Timeout.InfiniteTimeSpan);
                }
                else
                {
                    try
                    {
                        _timer.Change(delay, System.Threading.Timeout.InfiniteTimeSpan);
                    }
                    catch
                    {
                        // If Change throws, a new timer replaces the old one so that scheduling
                        // still happens.
                        _timer = new System.Threading.Timer(
                            OnTimer, null, delay, System.Threading.Timeout.InfiniteTimeSpan);
                    }
                }

                _timerArmed = true;
            }
        }

        private static void OnTimer(object state)
        {
            lock (Sync)
            {
                // Cleared first so that a Schedule call from here or from the finally block can
                // arm the timer again.
                _timerArmed = false;
                if (_sendInProgress)
                {
                    // A send is running right now. Keep the queue intact
                    // and try again shortly after.
                    if (UsageTelemetry.HasPending()) Schedule(retry: false);
                    return;
                }

                // Claims the send slot. The finally block releases it on every path, including the
                // early returns.
                _sendInProgress = true;
            }

            string drained = string.Empty;
            bool success = false;
            bool schedulesRetry = false;
            try
            {
                LicenseV2.LicenseV2State state2 =
                    LicenseV2.LicenseV2State.Load();
                // Without consent, pending counters are wiped rather than sent. Because nothing
                // was drained, no send time is recorded.
                if (state2 == null || !state2.AnalyticsConsent)
                {
                    UsageTelemetry.Clear();
                    success = true;
                    return;
                }

                string activationId = state2.ActivationId ?? string.Empty;
                if (string.IsNullOrWhiteSpace(activationId))
                {
                    // A missing activation id or version returns before the drain, so the counters
                    // stay queued and the finally block retries after RetryDelay.
                    schedulesRetry = true;
                    return;
                }

                string civil = GetCivilVersion();
                if (string.IsNullOrWhiteSpace(civil))
                {
                    schedulesRetry = true;
                    return;
                }

                // The drain happens only after every precondition passes, so the early returns
                // above never lose counters.
                drained = UsageTelemetry.DrainBatch();
                if (string.IsNullOrWhiteSpace(drained))
                {
                    success = true;
                    return;
                }

                LicenseV2.V2Response response =
                    LicenseV2.LicenseV2Client.Heartbeat(
                        activationId,
                        string.Empty,
                        true,
                        drained,
                        civil);
                success = response != null && response.TransportOk && response.IsTrue("ok");

                try
                {
                    LicenseV2.LicenseV2Client.DebugLog(
                        "USAGE FAST FLUSH | transport=" +
                        (response != null && response.TransportOk) +
                        " | ok=" + (response == null ? string.Empty : response["ok"]) +
                        " | usage=" + drained +
                        " | error=" + (response == null ? "NULL_RESPONSE" : response.Error));
                }
                catch { }

                if (!success)
                {
                    // RestoreBatch checks consent and the caps again, so the restored counts can
                    // be smaller, or nothing at all.
                    UsageTelemetry.RestoreBatch(drained);
                    schedulesRetry = true;
                }
            }
            catch (Exception ex)
            {
                // drained is non-empty only when the exception came after DrainBatch, so only then
                // is there anything to give back.
                if (!string.IsNullOrWhiteSpace(drained))
                {
                    try { UsageTelemetry.RestoreBatch(drained); }
                    catch { }
                }
                schedulesRetry = true;
                try
                {
                    LicenseV2.LicenseV2Client.DebugLog(
                        "USAGE FAST FLUSH EXCEPTION | " + ex);
                }
                catch { }
            }
            finally
            {
                lock (Sync)
                {
                    _sendInProgress = false;
                    // The send time is recorded only for an accepted, non-empty batch, so wiped or
                    // empty flushes do not hold back the next send.
                    if (success && !string.IsNullOrWhiteSpace(drained))
                    {
                        _lastSuccessfulSendUtc = DateTime.UtcNow;
                    }
                }
                try
                {
                    if (UsageTelemetry.HasPending())
                    {
                        // Rearms outside the lock. A retry uses the 15 s delay; otherwise the 2 s
                        // delay applies, stretched to keep 20 s between successful sends.
                        Schedule(schedulesRetry);
                    }
                }
                catch { }
            }
        }

        private static string GetCivilVersion()
        {
            lock (Sync)
            {
                // The version is cached only once it is non-empty, so an empty capture is tried
                // again on the next flush.
                if (!string.IsNullOrWhiteSpace(_cachedCivilVersion))
                {
                    return _cachedCivilVersion;
                }
            }

            string civil = string.Empty;
            try
            {
                // Capture runs outside the lock. Only OnTimer calls this method, after claiming
                // the send slot, so captures do not overlap.
                LicenseV2.HardwareSnapshot hw =
                    LicenseV2.HardwareSnapshotService.Capture();
                if (hw != null) civil = hw.CivilVersion ?? string.Empty;
            }
            catch (Exception ex)
            {
                try
                {
                    LicenseV2.LicenseV2Client.DebugLog(
                        "USAGE CIVIL VERSION EXCEPTION | " + ex.Message);
                }
                catch { }
                // Failure returns an empty string, which makes OnTimer retry later.
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(civil))
            {
                lock (Sync)
                {
                    _cachedCivilVersion = civil;
                }
            }
            return civil;
        }
    }
}
