/*
 * Keeps a counter so that only the latest request acts. Begin supersedes earlier versions, and
 * IsCurrent checks whether a version is still the latest. DebounceAsync waits, then runs the
 * action only if nothing newer started in the meantime.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace _valmeTia.MonitoringModulu.UI
{
    internal sealed class MonitoringRequestGate : IDisposable
    {
        private long version;
        private int disposed;

        internal long Begin()
        {
            if (Volatile.Read(ref disposed) != 0) throw new ObjectDisposedException(nameof(MonitoringRequestGate));
            return Interlocked.Increment(ref version);
        }

        internal bool IsCurrent(long requestVersion)
        {
            return Volatile.Read(ref disposed) == 0 && Interlocked.Read(ref version) == requestVersion;
        }

        internal async Task DebounceAsync(Func<long, Task> action, int delayMilliseconds)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            if (delayMilliseconds < 0) throw new ArgumentOutOfRangeException(nameof(delayMilliseconds));

            long requestVersion = Begin();
            await Task.Delay(delayMilliseconds);
            // If Begin runs again during the delay (version 5 becomes 6), this call's 5 no longer
            // matches, so the action is skipped.
            if (IsCurrent(requestVersion)) await action(requestVersion);
        }

        public void Dispose()
        {
            // Exchange makes a repeated Dispose do nothing, and the increment makes every
            // outstanding version stale.
            if (Interlocked.Exchange(ref disposed, 1) == 0) Interlocked.Increment(ref version);
        }
    }
}
