using System.Collections.Concurrent;
using System.IO;
using NAudio.Wave;
using RalmeDor.Core.Helpers;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>Probed facts about one media file.</summary>
internal sealed record BeatMusicMediaInfo(string Path, double DurationSeconds, bool IsAudio);

/// <summary>
/// Caches media durations per file, keyed by path, size and last write time, so a changed file is
/// probed again. Audio is read with NAudio; video and anything NAudio cannot open go through
/// ffmpeg. A duration of 0 means unknown.
/// </summary>
internal static class BeatMusicMediaInfoCache
{
    private static readonly ConcurrentDictionary<string, BeatMusicMediaInfo> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string[] AudioExtensions = { ".wav", ".mp3", ".aiff", ".aif", ".m4a", ".wma", ".aac" };

    public static double GetVideoDurationSeconds(string path) => Get(path).DurationSeconds;

    public static bool TryGetDurationSeconds(string path, out double seconds)
    {
        seconds = 0;
        var key = BuildKey(path);
        // Reads the cache only and never probes. A duration of 0.01 s or less counts as unknown.
        if (key.Length == 0 || !Cache.TryGetValue(key, out var info) || info.DurationSeconds <= 0.01)
        {
            return false;
        }

        seconds = info.DurationSeconds;
        return true;
    }

    public static Task<BeatMusicMediaInfo> GetAsync(string path, CancellationToken ct = default)
    {
        var key = BuildKey(path);
        if (key.Length > 0 && Cache.TryGetValue(key, out var cached))
        {
            return Task.FromResult(cached);
        }

        // A miss probes on the thread pool, because both NAudio and ffmpeg block.
        return Task.Run(() => Get(path), ct);
    }

    public static BeatMusicMediaInfo Get(string path)
    {
        var key = BuildKey(path);
        if (key.Length == 0)
        {
            // A blank or missing path gets a zero duration and is not cached.
            return new BeatMusicMediaInfo(path ?? string.Empty, 0, false);
        }

        // GetOrAdd can run Probe more than once for one key under concurrent callers. Only one
        // result is kept.
        return Cache.GetOrAdd(key, _ => Probe(path));
    }

    private static BeatMusicMediaInfo Probe(string path)
    {
        // The extension alone decides. If NAudio fails, ffmpeg is tried, and IsAudio stays true.
        var isAudio = AudioExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
        if (isAudio)
        {
            try
            {
                using var reader = new AudioFileReader(path);
                return new BeatMusicMediaInfo(path, Math.Max(0, reader.TotalTime.TotalSeconds), true);
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "[BEAT_MEDIA_INFO_NAUDIO_FALLBACK] Path={Path}", path);
            }
        }

        var seconds = FfmpegHelper.ProbeAudioDurationSeconds(path);
        // A non-finite or negative ffmpeg result becomes 0, meaning unknown.
        return new BeatMusicMediaInfo(path, double.IsFinite(seconds) ? Math.Max(0, seconds) : 0, isAudio);
    }

    private static string BuildKey(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return string.Empty;
        }

        var info = new FileInfo(path);
        // Example: "C:\a\b.mp4|1048576|638…". Resizing or touching the file gives a new key.
        return info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
    }
}
