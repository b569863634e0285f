/*
 * Rate-limits repeated diagnostics per key within a fixed five-minute window. The first call for a
 * key is written normally, the next call writes one summary line instead, and later calls are
 * dropped until the window expires. Every public overload goes through Write with its level and
 * optional exception.
 */
using System;
using System.Collections.Concurrent;
using Serilog;
using Serilog.Events;

namespace RalmeDor.Core.Diagnostics
{
    /// <summary>
    /// Throttle for hot-loop diagnostics.
    /// Keeps first occurrence, suppresses repeats in a time window, and writes one compact summary.
    /// </summary>
    public static class ObvovoLogThrottle
    {
        private const int PassThroughCount = 1;

        private sealed class Entry
        {
            public int Count;
            public bool SummaryWritten;
            public DateTime WindowStartedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Shared across the process. Keys that differ only in case share one entry, and an entry
        /// stays once added.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Entry> Entries = new(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

        public static void Information(ILogger log, string key, string messageTemplate, params object?[] values)
        {
            Write(log, LogEventLevel.Information, key, messageTemplate, values);
        }

        /// <summary>
        /// The first logger and the tag are ignored; only the second logger receives output.
        /// </summary>
        public static void Information(ILogger _unusedLogger, string _unusedTag, ILogger log, string key, string messageTemplate, params object?[] values)
        {
            Write(log, LogEventLevel.Information, key, messageTemplate, values);
        }

        public static void Debug(ILogger log, string key, string messageTemplate, params object?[] values)
        {
            Write(log, LogEventLevel.Debug, key, messageTemplate, values);
        }

        public static void Warning(ILogger log, string key, string messageTemplate, params object?[] values)
        {
            Write(log, LogEventLevel.Warning, key, messageTemplate, values);
        }

        public static void Warning(ILogger log, Exception exception, string key, string messageTemplate, params object?[] values)
        {
            Write(log, LogEventLevel.Warning, key, messageTemplate, values, exception);
        }

        public static void Debug(ILogger log, Exception exception, string key, string messageTemplate, params object?[] values)
        {
            Write(log, LogEventLevel.Debug, key, messageTemplate, values, exception);
        }

        private static void Write(ILogger log, LogEventLevel level, string key, string messageTemplate, object?[] values, Exception? exception = null)
        {
            if (log == null)
                return;

            // A blank key falls back to the message template, so calls without a key are throttled
            // per template text.
            key = string.IsNullOrWhiteSpace(key) ? messageTemplate : key.Trim();
            var entry = Entries.GetOrAdd(key, _ => new Entry());
            var now = DateTime.UtcNow;

            bool shouldWriteValue;
            bool shouldWriteSummary;
            int suppressed;
            // The per-entry lock keeps the reset, the count and the summary flag consistent across
            // threads logging the same key. Writing happens after the lock is released.
            lock (entry)
            {
                // The window is fixed, not sliding: it resets only after more than five minutes
                // since WindowStartedUtc, however recent the last call was.
                if (now - entry.WindowStartedUtc > Window)
                {
                    entry.Count = 0;
                    entry.WindowStartedUtc = now;
                    entry.SummaryWritten = false;
                }

                // With PassThroughCount 1: call 1 gives Count 1 and is written. Call 2 gives Count
                // 2 and suppressed 1, and writes the summary. Call 3 onward is silent because
                // SummaryWritten is set.
                entry.Count++;
                shouldWriteValue = entry.Count <= PassThroughCount;
                suppressed = Math.Max(0, entry.Count - 1);
                shouldWriteSummary = !shouldWriteValue && !entry.SummaryWritten;
                if (shouldWriteSummary)
                    entry.SummaryWritten = true;
            }

            if (shouldWriteValue)
            {
                log.Write(level, exception, messageTemplate, values);
                return;
            }

            if (!shouldWriteSummary)
                return;

            // A summary reporting 100 or more suppressed calls goes out at Warning, anything less
            // at Debug; the window is given in whole seconds.
            var critical = suppressed >= 100;
            var summaryTemplate = "[LOG_THROTTLED_REPEATED] Key={Key} Suppressed={Suppressed} WindowSeconds={WindowSeconds} Critical={Critical} Reason=Repeated hot-loop diagnostic suppressed; first entry was kept.";
            if (critical)
                log.Warning(summaryTemplate, key, suppressed, (int)Window.TotalSeconds, true);
            else
                log.Debug(summaryTemplate, key, suppressed, (int)Window.TotalSeconds, false);
        }
    }
}
