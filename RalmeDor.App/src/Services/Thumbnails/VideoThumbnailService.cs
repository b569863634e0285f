/*
 * Produces a PNG of a video's first frame in a temp folder and returns its path, or null when the
 * input is blank or missing, extraction fails, or the work is cancelled. GetOrCreateAsync keys
 * each request by path, size and last-write ticks, so concurrent callers for the same unchanged
 * file share one task held in a static map until it finishes. CreateInternalAsync hashes that same
 * stamp into the file name, reuses an existing PNG, and otherwise has FfmpegHelper write it and
 * then checks that the file exists.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Helpers;
using Serilog;

namespace RalmeDor.App.Services.Thumbnails;

public sealed class VideoThumbnailService
{
    /// <summary>
    /// Static, so all instances share it; it holds only running tasks, while finished results
    /// persist as PNG files on disk.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<string?>> _inflight = new();

    public Task<string?> GetOrCreateAsync(string videoPath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(videoPath)) return Task.FromResult<string?>(null);

        string key = videoPath;
        // If reading metadata throws, the key falls back to the bare path.
        try
        {
            if (File.Exists(videoPath))
            {
                var fi = new FileInfo(videoPath);
                // For example "a.mp4|1000|5"; editing the file changes size or ticks, giving a new
                // key instead of joining an older request.
                key = $"{videoPath}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
            }
        }
        catch { key = videoPath; }

        // The first caller's token is passed to the shared work; later callers with the same key
        // receive that same task.
        var task = _inflight.GetOrAdd(key, _ => CreateInternalAsync(videoPath, ct));
        // Removal runs on any completion (path, null or fault), so a later call starts a fresh
        // task, which then finds the cached PNG.
        task.ContinueWith(_ =>
        {
            try { _inflight.TryRemove(key, out _); } catch { }
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        return task;
    }

    private async Task<string?> CreateInternalAsync(string videoPath, CancellationToken ct)
    {
        if (!File.Exists(videoPath)) {
            Log.Warning("[VS_THUMBNAIL_SKIP] Reason=MissingFile Path={Path}", videoPath);
            return null;
        }

        try
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "RalmeDor", "VideoThumbnails");
            Directory.CreateDirectory(tempDir);

            var fi = new FileInfo(videoPath);
            string stamp = $"{videoPath}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
            string hash;
            using (var sha1 = SHA1.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(stamp);
                // Keeps 12 hex characters, the first 6 digest bytes, lowercased, to tag the stamp
                // in the file name.
                hash = Convert.ToHexString(sha1.ComputeHash(bytes)).Substring(0, 12).ToLowerInvariant();
            }

            // For example "clip.mp4" becomes "clip_<hash>_firstframe.png".
            string fileName = Path.GetFileNameWithoutExtension(videoPath) + "_" + hash + "_firstframe.png";
            string thumbPath = Path.Combine(tempDir, fileName);

            if (File.Exists(thumbPath)) return thumbPath;

            if (!await FfmpegHelper.ExtractFirstVideoFrameAsync(videoPath, thumbPath, ct))
            {
                Log.Warning("[VS_THUMBNAIL_FAIL] Reason=ExtractFailed Path={Path} Fix=Check codec/path", videoPath);
                return null;
            }

            // A true result alone is not trusted; the output file must exist.
            if (!File.Exists(thumbPath))
            {
                Log.Warning("[VS_THUMBNAIL_FAIL] Reason=NoOutput Path={Path} Fix=Check codec/path", videoPath);
                return null;
            }

            Log.Debug("[VS_THUMBNAIL_OK] Path={Video} Thumb={Thumb}", videoPath, thumbPath);
            return thumbPath;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns null without logging, unlike the other failures.
            return null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[VS_THUMBNAIL_ERROR] Path={Path} Fix=Check codec/path", videoPath);
            return null;
        }
    }
}
