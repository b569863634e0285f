/*
 * Caches one decoded window of CPU frames for the beat-variant video fallback, so a repeated
 * request for the same source file, output size, frame rate, offset, duration and frame count
 * skips a second decode. GetOrDecodeAsync builds a key and a size estimate in TryBuildKey. When no
 * key can be built or the estimate is too large, it calls the supplied decoder directly. Otherwise
 * one Lazy task per key runs the decoder, stores a copy of the frames and hands each caller its
 * own copy. After a successful lookup, every other key is evicted.
 */
using System.Collections.Concurrent;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using Serilog;
using RalmeDor.Core.Diagnostics;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

internal static class BeatVariantCpuDecodeFallbackCache
{
    /// <summary>
    /// Upper bound on the estimated window size. For example, 1920x1080 at four bytes per pixel
    /// over 120 frames estimates 995,328,000 bytes, which is over this bound, so that window
    /// bypasses the cache.
    /// </summary>
    private const long MaxCachedBytes = 943_718_400;
    private static readonly ConcurrentDictionary<string, Lazy<Task<CacheEntry>>> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(BeatVariantCpuDecodeFallbackCache));

    public static async Task<IReadOnlyList<FrameContainer>> GetOrDecodeAsync(
        VideoMediaSource vid,
        SlideRenderInfo slide,
        RenderJob job,
        int targetFrameCount,
        Func<Task<List<FrameContainer>>> decodeFactory,
        System.Threading.CancellationToken ct)
    {
        if (!TryBuildKey(vid, slide, job, targetFrameCount, out var key, out var estimatedBytes) || estimatedBytes > MaxCachedBytes)
            return await decodeFactory().ConfigureAwait(false);

        var created = false;
        // GetOrAdd may run this factory more than once under contention but stores a single Lazy.
        // ExecutionAndPublication then lets only that stored Lazy start the decoder. The created
        // flag is used only to decide whether a hit is logged.
        var lazy = Cache.GetOrAdd(key, _ =>
        {
            created = true;
            return new Lazy<Task<CacheEntry>>(async () =>
            {
                var frames = CloneCpuFrames(await decodeFactory().ConfigureAwait(false));
                var bytes = CountBytes(frames);
                ObvovoLogThrottle.Information(Log,
                    "BEAT_4VAR_CPU_DECODE_CACHE_MISS",
                    "[BEAT_4VAR_CPU_DECODE_CACHE_MISS] Job={JobId} Variant={Variant} Frames={Frames} MiB={MiB:0.0} Reason=FirstCpuDecodeFallbackForSharedVariantWindow",
                    job.JobId,
                    job.NativeGpuBeatVariantName,
                    frames.Count,
                    bytes / 1024d / 1024d);
                return new CacheEntry(frames, bytes, DateTime.UtcNow);
            }, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        });

        try
        {
            var entry = await lazy.Value.ConfigureAwait(false);
            if (!created)
                ObvovoLogThrottle.Information(Log,
                    "BEAT_4VAR_CPU_DECODE_CACHE_HIT",
                    "[BEAT_4VAR_CPU_DECODE_CACHE_HIT] Job={JobId} Variant={Variant} Frames={Frames} MiB={MiB:0.0} SavedDecode=true Reason=ReuseCpuRgbaFallbackFramesForSameVariantWindow",
                    job.JobId,
                    job.NativeGpuBeatVariantName,
                    entry.Frames.Count,
                    entry.Bytes / 1024d / 1024d);
            Trim(key);
            // Each caller gets fresh buffers, so a caller that modifies pixels does not change
            // what the next hit returns.
            return CloneCpuFrames(entry.Frames);
        }
        catch
        {
            // Without this removal, a faulted task would stay cached and rethrow for every later
            // caller of this key. Removing it lets the next request decode again.
            Cache.TryRemove(key, out _);
            throw;
        }
    }

    /// <summary>
    /// Returns false with an empty key when the source has no path, the file does not exist or the
    /// job has no output settings. The key includes the lowercased full path, the file length and
    /// the last-write ticks, so editing the file gives a new key. Width and height are at least 1,
    /// a non-positive frame rate becomes 30, and offset and duration are floored at 0. Numbers use
    /// invariant "0.###" formatting, so 29.97 gives "29.97" and 30 gives "30".
    /// </summary>
    private static bool TryBuildKey(VideoMediaSource vid, SlideRenderInfo slide, RenderJob job, int targetFrameCount, out string key, out long estimatedBytes)
    {
        key = string.Empty;
        estimatedBytes = 0;
        var path = vid?.VideoPath ?? vid?.PhysicalPath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || job?.OutputSettings == null)
            return false;
        var info = new FileInfo(path);
        var width = Math.Max(1, job.OutputSettings.Width);
        var height = Math.Max(1, job.OutputSettings.Height);
        var fps = job.OutputSettings.FrameRate > 0 ? job.OutputSettings.FrameRate : 30d;
        var startOffset = Math.Max(0d, vid.StartOffsetSeconds);
        estimatedBytes = (long)width * height * 4L * Math.Max(1, targetFrameCount);
        key = string.Join("|",
        [
            "4var-cpu-decode-v1",
            info.FullName.ToLowerInvariant(),
            info.Length,
            info.LastWriteTimeUtc.Ticks,
            width,
            height,
            fps.ToString("0.###", CultureInfo.InvariantCulture),
            startOffset.ToString("0.###", CultureInfo.InvariantCulture),
            Math.Max(0d, slide.DurationSeconds).ToString("0.###", CultureInfo.InvariantCulture),
            Math.Max(1, targetFrameCount),
        ]);
        return true;
    }

    private sealed record CacheEntry(IReadOnlyList<FrameContainer> Frames, long Bytes, DateTime BuiltAtUtc);

    private static List<FrameContainer> CloneCpuFrames(IReadOnlyList<FrameContainer> frames)
        => frames.Select((f, i) => CloneFrame(f, i, frames.Count)).ToList();

    /// <summary>
    /// Copies the pixel bytes into a new array and renumbers the frame by its list position, with
    /// Total at least 1. Frames with no bytes, a non-positive size or a blank pixel format are
    /// rebuilt through property setters instead of the RawFrame constructor. In that path a null
    /// pixel format becomes an empty string and a missing frame becomes a default RawFrame.
    /// </summary>
    private static FrameContainer CloneFrame(FrameContainer source, int index, int total)
    {
        var raw = source.Frame ?? new RawFrame();
        var bytes = raw.Data == null ? Array.Empty<byte>() : raw.Data.ToArray();
        if (bytes.Length == 0 || raw.Width <= 0 || raw.Height <= 0 || string.IsNullOrWhiteSpace(raw.PixelFormat))
        {
            return new FrameContainer
            {
                Index = index,
                Total = Math.Max(1, total),
                Frame = new RawFrame
                {
                    Data = bytes,
                    Width = raw.Width,
                    Height = raw.Height,
                    PixelFormat = raw.PixelFormat ?? string.Empty,
                    Timestamp = raw.Timestamp,
                },
            };
        }
        return new FrameContainer(index, Math.Max(1, total), new RawFrame(bytes, raw.Width, raw.Height, raw.PixelFormat, raw.Timestamp));
    }

    /// <summary>
    /// Sums as long so that large windows cannot overflow int. Frames without data count as zero.
    /// </summary>
    private static long CountBytes(IReadOnlyList<FrameContainer> frames) => frames.Sum(x => (long)(x.Frame?.Data?.Length ?? 0));

    private static void Trim(string keepKey)
    {
        foreach (var old in Cache.Where(x => !string.Equals(x.Key, keepKey, StringComparison.OrdinalIgnoreCase)).ToList())
            Cache.TryRemove(old.Key, out _);
    }
}
