using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Maps a derived file (a Beat Lab carrier or preview cut from source clips) back to the source
/// windows it was built from, so motion and pose analysis run on the original footage. Each
/// registration is kept in memory and in a sidecar next to the derived file.
/// </summary>
internal static class BeatAnalysisSourceIdentityV1
{
    private const string SidecarSuffix = ".beat-source.json";
    /// <summary>
    /// Keys are full paths compared ignoring case, so relative or differently cased forms of one
    /// file share a record.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AliasRecord> Aliases = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>One piece of the derived timeline, the parent window it plays and its place in the order.</summary>
    internal sealed record SourceAliasSegment(string ParentPath, double ParentStartSeconds, double DurationSeconds, double ChildStartSeconds, int Ordinal);

    private sealed record AliasRecord(List<SourceAliasSegment> Segments, double LogicalDurationSeconds);

    public static void RegisterDerivedCarrier(string derivedPath, IReadOnlyList<BeatMusicCandidateSourceWindow> windows, double durationSeconds)
    {
        if (string.IsNullOrWhiteSpace(derivedPath) || windows is null || windows.Count == 0)
        {
            return;
        }

        // Windows are laid end to end on the derived timeline in timeline order.
        var segments = new List<SourceAliasSegment>();
        // The running start of the next segment on the derived timeline.
        var child = 0.0;
        foreach (var window in windows.OrderBy(x => x.TimelineStartSeconds))
        {
            var length = Math.Max(0, window.SourceEndSeconds - window.SourceStartSeconds);
            // Without a usable source span (0.01 s or less), the timeline span is used. A window
            // is skipped if both spans are too short or it has no source path.
            if (length <= 0.01)
            {
                length = Math.Max(0, window.TimelineEndSeconds - window.TimelineStartSeconds);
            }
            if (string.IsNullOrWhiteSpace(window.SourcePath) || length <= 0.01)
            {
                continue;
            }

            // Example: kept windows of 2.5 s and 1.25 s get child starts 0 and 2.5, with ordinals
            // 0 and 1. Only kept windows count. Stored values are rounded to milliseconds, but
            // child sums the unrounded lengths.
            segments.Add(new SourceAliasSegment(window.SourcePath, Math.Max(0, window.SourceStartSeconds), Math.Round(length, 3), Math.Round(child, 3), segments.Count));
            child += length;
        }

        if (segments.Count == 0)
        {
            return;
        }

        // The logical duration is the caller's value when above 0.01 s, otherwise the summed
        // lengths (3.75 s in the example above).
        var record = new AliasRecord(segments, durationSeconds > 0.01 ? durationSeconds : child);
        // A new registration replaces any earlier record for the same path.
        Aliases[NormalizePath(derivedPath)] = record;
        try
        {
            // A failed sidecar write is only logged; the in-memory record still serves this
            // process.
            File.WriteAllText(derivedPath + SidecarSuffix, JsonSerializer.Serialize(record));
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[BEAT_SOURCE_IDENTITY_SIDECAR_WRITE_FAIL] Path={Path}", derivedPath);
        }
    }

    public static bool TryResolveAnalysisSegments(string? derivedPath, out IReadOnlyList<SourceAliasSegment> segments, out double logicalDurationSeconds, out string reason)
    {
        segments = Array.Empty<SourceAliasSegment>();
        logicalDurationSeconds = 0;
        if (!TryGetRecord(derivedPath, out var record, out reason))
        {
            return false;
        }

        segments = record.Segments;
        logicalDurationSeconds = record.LogicalDurationSeconds;
        reason = "derived carrier with " + record.Segments.Count.ToString(CultureInfo.InvariantCulture) + " segment(s)";
        return true;
    }

    /// <summary>Resolves a derived file that plays a single source window.</summary>
    public static bool TryResolveAnalysisSource(string? derivedPath, out string parentPath, out double parentStartSeconds, out double durationSeconds, out string reason)
    {
        parentPath = string.Empty;
        parentStartSeconds = 0;
        durationSeconds = 0;
        if (!TryGetRecord(derivedPath, out var record, out reason))
        {
            return false;
        }

        // Files built from several windows are refused here; TryResolveAnalysisSegments covers
        // them.
        if (record.Segments.Count != 1)
        {
            reason = "derived file spans " + record.Segments.Count.ToString(CultureInfo.InvariantCulture) + " segments";
            return false;
        }

        var segment = record.Segments[0];
        parentPath = segment.ParentPath;
        parentStartSeconds = segment.ParentStartSeconds;
        durationSeconds = segment.DurationSeconds;
        reason = "single source window";
        return true;
    }

    /// <summary>
    /// Values are clamped at 0 and rounded to milliseconds: start 1.23456 and duration -2 give
    /// "|1.235|0.000" after the full path.
    /// </summary>
    public static string BuildWindowKey(string? sourcePath, double startSeconds, double durationSeconds)
        => NormalizePath(sourcePath ?? string.Empty) + "|" +
           Math.Max(0, startSeconds).ToString("0.000", CultureInfo.InvariantCulture) + "|" +
           Math.Max(0, durationSeconds).ToString("0.000", CultureInfo.InvariantCulture);

    private static bool TryGetRecord(string? derivedPath, out AliasRecord record, out string reason)
    {
        // On failure, callers get this empty placeholder rather than null.
        record = new AliasRecord(new List<SourceAliasSegment>(), 0);
        if (string.IsNullOrWhiteSpace(derivedPath))
        {
            reason = "no path";
            return false;
        }

        var key = NormalizePath(derivedPath);
        // A record with no segments falls through to the sidecar.
        if (Aliases.TryGetValue(key, out var known) && known.Segments.Count > 0)
        {
            record = known;
            reason = "registered";
            return true;
        }

        var sidecar = derivedPath + SidecarSuffix;
        try
        {
            // A loaded sidecar is cached so later lookups skip the disk. A sidecar that is
            // missing, unreadable or empty counts as not derived.
            if (File.Exists(sidecar) && JsonSerializer.Deserialize<AliasRecord>(File.ReadAllText(sidecar)) is { Segments.Count: > 0 } loaded)
            {
                Aliases[key] = loaded;
                record = loaded;
                reason = "sidecar";
                return true;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[BEAT_SOURCE_IDENTITY_SIDECAR_READ_FAIL] Path={Path}", sidecar);
        }

        reason = "not a derived file";
        return false;
    }

    private static string NormalizePath(string path)
    {
        try
        {
            // If GetFullPath throws on an invalid path, the raw string is used as the key.
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }
}
