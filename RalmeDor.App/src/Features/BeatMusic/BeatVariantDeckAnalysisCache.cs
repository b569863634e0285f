/*
 * Keeps recent deck analysis snapshots in a process-wide in-memory cache so a variant preview can
 * reuse an analysis stored earlier for the same file and card settings. Store builds a key, writes
 * a timestamped snapshot, then trims the oldest entries beyond eight. TryGet rebuilds the same key
 * and returns the snapshot only while it is under eight minutes old. Both calls quietly do nothing
 * when the card data is null or the source file does not exist.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using Serilog;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatVariantDeckAnalysisCache
{
    private const int MaxEntries = 8;

    /// <summary>
    /// The cache is shared by all callers and threads. The case-insensitive comparer matches keys
    /// regardless of letter case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BeatVariantDeckAnalysisSnapshot> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(BeatVariantDeckAnalysisCache));

    public static bool TryGet(
        BeatMusicCardData? data,
        string sourcePath,
        out BeatVariantDeckAnalysisSnapshot? snapshot)
    {
        snapshot = null;
        if (!TryBuildKey(data, sourcePath, out var key))
        {
            return false;
        }

        if (!Cache.TryGetValue(key, out var cached))
        {
            return false;
        }

        // Expiry is only checked here on read, and a stale entry is removed as it is found. Store
        // does not check age.
        if (DateTime.UtcNow - cached.BuiltAtUtc > TimeSpan.FromMinutes(8))
        {
            Cache.TryRemove(key, out _);
            return false;
        }

        snapshot = cached;
        ObvovoLogThrottle.Information(
            Log,
            "BEAT_4VAR_ANALYSIS_CACHE_HIT",
            "[BEAT_4VAR_ANALYSIS_CACHE_HIT] Source={Source} Start={Start:0.000} Duration={Duration:0.000} Profile={Profile} Reason=ReuseDeckTruthForVariantPreview",
            Path.GetFileName(snapshot.SourcePath),
            snapshot.SourceStartSeconds,
            snapshot.DurationSeconds,
            snapshot.Profile.Summary);
        return true;
    }

    public static void Store(
        BeatMusicCardData? data,
        string sourcePath,
        double sourceStart,
        double duration,
        BeatMusicDanceSourceProfile profile,
        string reason)
    {
        if (!TryBuildKey(data, sourcePath, out var key))
        {
            return;
        }

        // Storing under an existing key replaces the snapshot and resets BuiltAtUtc. This restarts
        // its eight-minute lifetime.
        Cache[key] = new BeatVariantDeckAnalysisSnapshot(
            sourcePath,
            sourceStart,
            duration,
            profile,
            reason,
            DateTime.UtcNow);
        Trim();

        ObvovoLogThrottle.Information(
            Log,
            "BEAT_4VAR_ANALYSIS_CACHE_PREPARED",
            "[BEAT_4VAR_ANALYSIS_CACHE_PREPARED] Source={Source} Start={Start:0.000} Duration={Duration:0.000} Profile={Profile} Reason={Reason}",
            Path.GetFileName(sourcePath),
            sourceStart,
            duration,
            profile.Summary,
            reason);
    }

    private static bool TryBuildKey(
        BeatMusicCardData? data,
        string sourcePath,
        out string key)
    {
        key = string.Empty;
        // The key needs an existing file because its length and last write time come from disk.
        // Rewriting the file changes the key, so older entries simply stop matching.
        if (data == null || string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return false;
        }

        var info = new FileInfo(sourcePath);
        key = string.Join(
            "|",
            "deck-analysis-v1",
            info.FullName.ToLowerInvariant(),
            info.Length.ToString(CultureInfo.InvariantCulture),
            info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture),
            Math.Round(Math.Max(1d, data.EffectiveShortDurationSeconds()), 3).ToString("0.000", CultureInfo.InvariantCulture),
            data.VariationGeneration.ToString(CultureInfo.InvariantCulture),
            data.SceneRerollSeed.ToString(CultureInfo.InvariantCulture),
            data.RhythmRerollSeed.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    private static void Trim()
    {
        if (Cache.Count <= MaxEntries)
        {
            return;
        }

        // Entries are evicted oldest-first by BuiltAtUtc. With eleven entries, three are removed,
        // bringing the count back to eight.
        foreach (var key in Cache
                     .OrderBy(x => x.Value.BuiltAtUtc)
                     .Select(x => x.Key)
                     .Take(Math.Max(1, Cache.Count - MaxEntries)))
        {
            Cache.TryRemove(key, out _);
        }
    }
}
