/*
 * Limits log lines per string key. ShouldLog lets one call through per interval and counts the
 * calls it refuses in between. It reports that count on the next call it lets through. State for
 * each key lives in a concurrent dictionary, so different threads can share a key.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace RalmeDor.Core.Infrastructure
{
    public static class LogThrottle
    {
        private static readonly ConcurrentDictionary<string, DateTime> _lastLog = new();

        // Keep stateful interval tracker for high-volume diag logs
        private sealed class Entry
        {
            public DateTime LastUtc;
            /// <summary>
            /// Counts refused calls since the last call that was let through. It is changed only
            /// through Interlocked, so concurrent refusals are not lost.
            /// </summary>
            public int Suppressed;
        }

        private static readonly ConcurrentDictionary<string, Entry> _state = new();

        /// <summary>
        /// A zero or negative interval lets every call through, because the elapsed time is never
        /// less than it.
        /// </summary>
        public static bool ShouldLog(string key, TimeSpan interval, out int suppressedSinceLast)
        {
            var now = DateTime.UtcNow;
            while (true)
            {
                // Example with a one-second interval: calls at 0.0 s, 0.3 s and 0.6 s return true,
                // false and false. A call at 1.2 s returns true with suppressedSinceLast 2 and
                // starts a new window.
                if (_state.TryGetValue(key, out var e))
                {
                    if ((now - e.LastUtc) < interval)
                    {
                        Interlocked.Increment(ref e.Suppressed);
                        suppressedSinceLast = 0;
                        return false;
                    }

                    suppressedSinceLast = Interlocked.Exchange(ref e.Suppressed, 0);
                    e.LastUtc = now;
                    return true;
                }

                var fresh = new Entry { LastUtc = now, Suppressed = 0 };
                // The first call for a key returns true. If another thread added the key first,
                // the loop reads that entry and applies the interval check to it.
                if (_state.TryAdd(key, fresh))
                {
                    suppressedSinceLast = 0;
                    return true;
                }
                // lost the race → loop and read the newly added entry
            }
        }

        // Back-compat for existing callers that don't need suppressed info
        public static bool ShouldLog(string key, TimeSpan interval)
            => ShouldLog(key, interval, out _);
    }
}
