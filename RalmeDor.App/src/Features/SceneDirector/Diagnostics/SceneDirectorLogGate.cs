/*
 * Gates Scene Director log writes through LogThrottle under a combined "tag|key" name, so the same
 * tag with different keys is throttled separately. Debug, Information and Warning all route
 * through Write. Write checks the gate, then writes a debug summary of how many calls the throttle
 * dropped, then writes the message at the chosen level. The key is trimmed, flattened to one line
 * and capped in length, both for throttling and for the summary.
 */
using System;

using Serilog;

using RalmeDor.Core.Infrastructure;

namespace RalmeDor.App.Features.SceneDirector.Diagnostics;

/// <summary>
/// Small adapter around <see cref="LogThrottle"/> so SceneDirector-specific
/// hot paths can emit a useful summary instead of being spammed or forcibly
/// downgraded.  It does not change application behavior.
/// </summary>
internal static class SceneDirectorLogGate
{
    public static bool ShouldLog(string tag, string? key, TimeSpan interval, out int suppressed)
    {
        // A blank tag becomes "SD_LOG", the same fallback the summary uses, so both refer to the
        // same gate.
        string safeTag = string.IsNullOrWhiteSpace(tag) ? "SD_LOG" : tag.Trim();
        string safeKey = NormalizeKey(key);
        return LogThrottle.ShouldLog(safeTag + "|" + safeKey, interval, out suppressed);
    }

    public static void Debug(ILogger log, string tag, string? key, TimeSpan interval, string messageTemplate, params object?[] values)
    {
        Write(log, LogLevel.Debug, tag, key, interval, messageTemplate, values);
    }

    public static void Information(ILogger log, string tag, string? key, TimeSpan interval, string messageTemplate, params object?[] values)
    {
        Write(log, LogLevel.Information, tag, key, interval, messageTemplate, values);
    }

    public static void Warning(ILogger log, string tag, string? key, TimeSpan interval, string messageTemplate, params object?[] values)
    {
        Write(log, LogLevel.Warning, tag, key, interval, messageTemplate, values);
    }

    private static void Write(ILogger log, LogLevel level, string tag, string? key, TimeSpan interval, string messageTemplate, params object?[] values)
    {
        // Returns before consulting the gate, so a null logger or an empty template never consumes
        // a throttle slot.
        if (log is null || string.IsNullOrWhiteSpace(messageTemplate))
        {
            return;
        }

        if (!ShouldLog(tag, key, interval, out int suppressed))
        {
            return;
        }

        WriteSuppressedSummary(log, tag, key, suppressed, interval);

        switch (level)
        {
            case LogLevel.Warning:
                log.Warning(messageTemplate, values);
                break;
            case LogLevel.Information:
                log.Information(messageTemplate, values);
                break;
            // Any level not matched above is written at Debug.
            default:
                log.Debug(messageTemplate, values);
                break;
        }
    }

    public static void WriteSuppressedSummary(ILogger log, string tag, string? key, int suppressed, TimeSpan interval)
    {
        // The summary is written only when at least one call was dropped, and always at Debug
        // whatever the level of the message that follows. A negative interval is reported as 0
        // seconds.
        if (log is null || suppressed <= 0)
        {
            return;
        }

        log.Debug(
            "[SD_LOG_THROTTLED] Tag={Tag} Key={Key} Suppressed={Suppressed} WindowSec={WindowSec:F0}",
            string.IsNullOrWhiteSpace(tag) ? "SD_LOG" : tag.Trim(),
            NormalizeKey(key),
            suppressed,
            Math.Max(0, interval.TotalSeconds));
    }

    public static bool IsCancellationStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return false;
        }

        // These are case-insensitive substring matches. Both spellings are listed because
        // "canceled" is not a substring of "cancelled". For example, "Render Cancelled by user"
        // returns true.
        return status.IndexOf("canceled", StringComparison.OrdinalIgnoreCase) >= 0
            || status.IndexOf("cancelled", StringComparison.OrdinalIgnoreCase) >= 0
            || status.IndexOf("newer preview request", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static string NormalizeKey(string? key, int maxLength = 180)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return "<none>";
        }

        // Carriage returns and newlines become spaces so that a key cannot split a log line.
        var normalized = key.Trim().Replace('\r', ' ').Replace('\n', ' ');
        // With the default limit of 180, a 200-character key keeps its first 180 characters plus
        // an ellipsis, and a key of 180 or fewer is returned as is.
        return normalized.Length <= maxLength
            ? normalized
            : normalized[..Math.Max(16, maxLength)] + "…";
    }

    private enum LogLevel
    {
        Debug = 0,
        Information = 1,
        Warning = 2,
    }
}
