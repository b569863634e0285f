/*
 * Builds a folder of thumbnail candidate images for an upload pack. It copies the user's chosen
 * cover, unless its path looks like one of this extractor's own outputs, and then pulls stills
 * from the final video by running an external ffmpeg process. Scene-change frames are extracted
 * first, then frames at the times planned by BuildThumbnailFramePlan, all appended to one list
 * that CreateCandidatesAsync filters and caps. Each ffmpeg run reports failure only through logs
 * and is stopped on cancellation by killing its process tree. Numeric name prefixes (00, 10, 20
 * and up) keep the manual cover, scene changes and timed samples sorted in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RalmeDor.App.Publishing.Models;
using RalmeDor.Core.Helpers;

namespace RalmeDor.App.Publishing.Services;

/// <summary>
/// Upload-kit-only helper. It extracts temporary stills from the final MP4 if direct
/// user-selected images are unavailable. These files are not Obvovo's preview frames
/// and are not the cover source used for YouTube upload.
/// </summary>
public sealed partial class PublishPackThumbnailExtractor
{
    /// <summary>
    /// Applied only at the end of CreateCandidatesAsync, after the existence and duplicate
    /// filtering, so more files than this may be written to the folder.
    /// </summary>
    private const int MaxPublishCandidates = 10;

    /// <summary>
    /// Returns paths in insertion order: manual cover, then scene-change frames, then timed frames.
    /// Failures in any source are logged or swallowed, so an empty list is a normal result rather
    /// than an error.
    /// </summary>
    public async Task<IReadOnlyList<string>> CreateCandidatesAsync(PublishDraft draft, string packRoot, System.Threading.CancellationToken ct)
    {
        var result = new List<string>();
        var folder = Path.Combine(packRoot, "thumbnail_candidates");
        // Files already in the folder are left in place and are overwritten only when a name
        // collides.
        Directory.CreateDirectory(folder);

        // 0) Best source: the user-selected cover in the Publish tab.
        try
        {
            // Skipping images that match generated-name patterns keeps an earlier extracted
            // candidate from being imported again as the manual cover.
            if (!string.IsNullOrWhiteSpace(draft.ThumbnailPath) && File.Exists(draft.ThumbnailPath) && !LooksLikeGeneratedPackThumbnail(draft.ThumbnailPath))
            {
                // Only the extension in the file name is normalized; the bytes are copied
                // unchanged.
                var ext = SafeImageExtension(Path.GetExtension(draft.ThumbnailPath));
                var selectedPath = Path.Combine(folder, "00_manual_cover" + ext);
                await CopyAsync(draft.ThumbnailPath, selectedPath, ct).ConfigureAwait(false);
                result.Add(selectedPath);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[PUBLISH_PACK_THUMB_SELECTED_FAIL] Source={Source}",
                draft.ThumbnailPath ?? string.Empty);
        }

        // 1) Real full-resolution stills extracted from the delivered MP4, not old L1 pack previews.
        if (!string.IsNullOrWhiteSpace(draft.OutputVideoPath) && File.Exists(draft.OutputVideoPath))
        {
            await FfmpegHelper.CheckStatusAsync().ConfigureAwait(false);
            // The probed duration only drives the timed-sample plan; a value of 1 second or less,
            // or NaN, reduces that plan to a single early frame.
            var durationSeconds = FfmpegHelper.ProbeAudioDurationSeconds(draft.OutputVideoPath);
            Serilog.Log.Information(
                "[PUBLISH_PACK_THUMB_PLAN] Video={Video} Duration={Duration:0.00} Strategy=SceneChangePlusTimedSamples",
                draft.OutputVideoPath,
                durationSeconds);

            // Best quality short-cut for social covers: prefer visually distinct moments
            // before falling back to evenly spaced timed samples.
            var sceneChangeFrames = await TryExtractSceneChangeFramesAsync(
                draft.OutputVideoPath,
                folder,
                maxFrames: 8,
                ct).ConfigureAwait(false);
            // This adds up to 8 frames, so with a manual cover there are up to 9 entries before
            // timed sampling starts.
            result.AddRange(sceneChangeFrames);

            var timedPlan = BuildThumbnailFramePlan(durationSeconds);
            // Timed extraction stops once 13 entries exist. For example, 1 manual cover plus 8
            // scene frames leaves room for 4 timed frames, and the final Take(10) then trims the
            // list to 10.
            for (var i = 0; i < timedPlan.Count && result.Count < 13; i++)
            {
                var plan = timedPlan[i];
                // The prefix is the plan index plus 20, so index 0 writes 20_opening_00s.png and
                // timed frames sort after the 00_ and 10_ files.
                var output = Path.Combine(folder, $"{i + 20:00}_{plan.Label}.png");
                await TryExtractTimedFrameAsync(draft.OutputVideoPath, plan.Seconds, output, result, ct).ConfigureAwait(false);
            }
        }

        // File.Exists drops paths whose file has vanished, and the case-insensitive Distinct
        // removes repeats before the MaxPublishCandidates cap.
        return result
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxPublishCandidates)
            .ToList();
    }

    /// <summary>
    /// Produces up to eight seek times at fixed fractions of the duration, each clamped and
    /// de-duplicated by the local Add. For 30 s the times are 0.12, 3, 6.6, 10.8, 15, 19.2, 23.4
    /// and 27 s. For 2 s the 0.4 s spacing rule keeps only 0.12, 0.72, 1.28 and 1.8 s.
    /// </summary>
    private static IReadOnlyList<ThumbnailFramePlanItem> BuildThumbnailFramePlan(double durationSeconds)
    {
        var result = new List<ThumbnailFramePlanItem>();

        if (durationSeconds > 1)
        {
            Add("opening_00s", 0.12);
            Add("early_10pct", durationSeconds * 0.10);
            Add("hook_22pct", durationSeconds * 0.22);
            Add("turn_36pct", durationSeconds * 0.36);
            Add("mid_50pct", durationSeconds * 0.50);
            Add("payoff_64pct", durationSeconds * 0.64);
            Add("late_78pct", durationSeconds * 0.78);
            Add("end_90pct", durationSeconds * 0.90);
        }
        else
        {
            // Do not sample result.mp4 or any old L1 pack preview.
            Add("opening_00s", 0.12);
        }

        return result.ToList();

        void Add(string label, double seconds)
        {
            // Unusable times are rejected before clamping so that NaN never reaches the
            // comparisons below.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                return;

            // Keeps the seek at least 0.12 s before the end, but never below 0.05, so a duration
            // of 10 caps at 9.88. Durations of 0.25 s or less skip this clamp.
            if (durationSeconds > 0.25)
                seconds = Math.Min(seconds, Math.Max(0.05, durationSeconds - 0.12));

            // Any time within 0.4 s of an already planned time is dropped, so the first label to
            // claim that region is kept.
            if (result.Any(x => Math.Abs(x.Seconds - seconds) < 0.4))
                return;

            // The 0.05 s floor applies here as well, even when the clamp above was skipped.
            result.Add(new ThumbnailFramePlanItem(label, Math.Max(0.05, seconds)));
        }
    }

    /// <summary>
    /// Extracts visually different frames using FFmpeg scene detection.
    /// </summary>
    private static async Task<IReadOnlyList<string>> TryExtractSceneChangeFramesAsync(
        string videoPath,
        string folder,
        int maxFrames,
        System.Threading.CancellationToken ct)
    {
        var result = new List<string>();
        try
        {
            await FfmpegHelper.CheckStatusAsync().ConfigureAwait(false);

            var ffmpeg = FfmpegHelper.GetResolvedFfmpegPath();
            if (string.IsNullOrWhiteSpace(ffmpeg))
            {
                Serilog.Log.Warning("[PUBLISH_PACK_THUMB_SCENE_SKIP] Reason=NoFfmpeg Video={Video}", videoPath);
                return result;
            }
            // A bare "ffmpeg" name is not a file path, so the existence check only applies to
            // resolved paths.
            if (!string.Equals(ffmpeg, "ffmpeg", StringComparison.OrdinalIgnoreCase) && !File.Exists(ffmpeg))
            {
                Serilog.Log.Warning("[PUBLISH_PACK_THUMB_SCENE_SKIP] Reason=FfmpegMissing Path={Ffmpeg} Video={Video}", ffmpeg, videoPath);
                return result;
            }

            // ffmpeg expands %02d to 01, 02 and so on for each frame it writes.
            var output = Path.Combine(folder, "10_scene_change_%02d.png");
            // The select filter passes only frames whose scene score exceeds 0.075. Scale sets the
            // width to 720 and picks an even height that keeps the aspect ratio. Vfr writes only
            // the selected frames, and -frames:v caps their count.
            var args = new[]
            {
                "-y", "-i", videoPath,
                "-vf", "select='gt(scene,0.075)',scale=720:-2",
                "-vsync", "vfr",
                "-frames:v", maxFrames.ToString(CultureInfo.InvariantCulture),
                output
            };

            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);

            using var proc = new Process { StartInfo = psi, EnableRaisingEvents = false };
            if (!proc.Start())
                return result;

            // Cancellation kills ffmpeg and its children; any error from the kill, such as the
            // process having already exited, is ignored.
            using var reg = ct.Register(() =>
            {
                try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            });

            // Both pipes are drained at the same time, before the wait, so a full output buffer
            // cannot stall ffmpeg and leave WaitForExitAsync hanging.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            // On cancellation this throws OperationCanceledException, and the catch below then
            // returns the still-empty list.
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            _ = await stdoutTask.ConfigureAwait(false);

            if (proc.ExitCode != 0)
            {
                // Only the last 260 characters of stderr are logged, which keeps the warning
                // short.
                var tail = string.IsNullOrWhiteSpace(stderr)
                    ? string.Empty
                    : stderr.Length <= 260 ? stderr : stderr[^260..];
                Serilog.Log.Warning("[PUBLISH_PACK_THUMB_SCENE_FAIL] ExitCode={ExitCode} Video={Video} ErrorTail={ErrorTail}",
                    proc.ExitCode, videoPath, tail);
                return result;
            }

            // Frames are collected by listing the folder rather than from ffmpeg's output, so
            // every matching file there is picked up, sorted by name and capped at maxFrames.
            result.AddRange(Directory.EnumerateFiles(folder, "10_scene_change_*.png")
                .Where(File.Exists)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .Take(maxFrames));

            Serilog.Log.Information("[PUBLISH_PACK_THUMB_SCENE_OK] Video={Video} Frames={Count}", videoPath, result.Count);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[PUBLISH_PACK_THUMB_SCENE_SKIP] Video={Video}", videoPath);
        }

        return result;
    }

    /// <summary>
    /// Appends outputPath to the caller's shared list only when ffmpeg exits with 0 and the file
    /// exists; otherwise it logs and leaves the list unchanged.
    /// </summary>
    private static async Task TryExtractTimedFrameAsync(
        string videoPath,
        double seconds,
        string outputPath,
        List<string> result,
        System.Threading.CancellationToken ct)
    {
        try
        {
            await FfmpegHelper.CheckStatusAsync().ConfigureAwait(false);

            var ffmpeg = FfmpegHelper.GetResolvedFfmpegPath();
            if (string.IsNullOrWhiteSpace(ffmpeg))
            {
                Serilog.Log.Warning("[PUBLISH_PACK_THUMB_TIMED_SKIP] Reason=NoFfmpeg Video={Video} Seconds={Seconds:0.00}", videoPath, seconds);
                return;
            }
            if (!string.Equals(ffmpeg, "ffmpeg", StringComparison.OrdinalIgnoreCase) && !File.Exists(ffmpeg))
            {
                Serilog.Log.Warning("[PUBLISH_PACK_THUMB_TIMED_SKIP] Reason=FfmpegMissing Path={Ffmpeg} Video={Video} Seconds={Seconds:0.00}", ffmpeg, videoPath, seconds);
                return;
            }

            // Putting -ss before -i makes ffmpeg seek in the input before decoding. The seconds
            // value is formatted with the invariant culture, so a comma decimal separator never
            // reaches the command line.
            var args = new[]
            {
                "-y", "-ss", seconds.ToString(CultureInfo.InvariantCulture),
                "-i", videoPath,
                "-frames:v", "1",
                "-q:v", "2",
                outputPath
            };
            var psi = new ProcessStartInfo
            {
                FileName = ffmpeg,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);

            using var proc = new Process { StartInfo = psi, EnableRaisingEvents = false };
            if (!proc.Start())
                return;

            using var reg = ct.Register(() =>
            {
                try
                {
                    if (!proc.HasExited)
                        proc.Kill(entireProcessTree: true);
                }
                catch
                {
                    // Best effort only.
                }
            });

            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();

            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            _ = await stdoutTask.ConfigureAwait(false);

            // Both checks are needed: a zero exit code that leaves no file behind still counts as
            // a failure.
            if (proc.ExitCode == 0 && File.Exists(outputPath))
            {
                result.Add(outputPath);
                Serilog.Log.Information("[PUBLISH_PACK_THUMB_EXTRACT_OK] Seconds={Seconds:0.00} Output={Output}", seconds, outputPath);
            }
            else
            {
                var tail = string.IsNullOrWhiteSpace(stderr)
                    ? string.Empty
                    : stderr.Length <= 260 ? stderr : stderr[^260..];
                Serilog.Log.Warning(
                    "[PUBLISH_PACK_THUMB_EXTRACT_FAIL] ExitCode={ExitCode} Seconds={Seconds:0.00} Output={Output} ErrorTail={ErrorTail}",
                    proc.ExitCode,
                    seconds,
                    outputPath,
                    tail);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "[PUBLISH_PACK_THUMB_TIMED_SKIP] Video={Video} Seconds={Seconds}", videoPath, seconds);
        }
    }

    /// <summary>
    /// File.Create truncates an existing target, so a later run overwrites the earlier
    /// 00_manual_cover copy.
    /// </summary>
    private static async Task CopyAsync(string source, string target, System.Threading.CancellationToken ct)
    {
        await using var src = File.OpenRead(source);
        await using var dst = File.Create(target);
        await src.CopyToAsync(dst, ct).ConfigureAwait(false);
    }

    private static string SafeImageExtension(string extension)
    {
        // A null extension becomes .png, and an empty one also falls back to .png because it is
        // not in the allowed set. Lowercasing maps .JPG to .jpg.
        extension = (extension ?? ".png").ToLowerInvariant();
        return extension is ".jpg" or ".jpeg" or ".png" or ".webp" ? extension : ".png";
    }


/// <summary>
/// Immutable pair of a file-name label and a seek time in seconds, created only by
/// BuildThumbnailFramePlan.
/// </summary>
private sealed class ThumbnailFramePlanItem
{
    public ThumbnailFramePlanItem(string label, double seconds)
    {
        Label = label;
        Seconds = seconds;
    }

    public string Label { get; }

    public double Seconds { get; }
}

    /// <summary>
    /// Flags paths made by pack generation, matched by folder segment or by name fragments that
    /// include the scene-change prefix and several timed-plan labels. Any exception returns false,
    /// so the image is then treated as chosen by the user.
    /// </summary>
    private static bool LooksLikeGeneratedPackThumbnail(string path)
    {
        try
        {
            // Backslashes become forward slashes so the folder checks match Windows-style and
            // Unix-style paths alike.
            var normalized = path.Replace('\\', '/').ToLowerInvariant();
            var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();

            return normalized.Contains("/uploadpacks/", StringComparison.Ordinal) ||
                   normalized.Contains("/thumbnail_finisher/", StringComparison.Ordinal) ||
                   name.StartsWith("thumbnail_finisher_", StringComparison.Ordinal) ||
                   name.StartsWith("thumbnail_frame", StringComparison.Ordinal) ||
                   name.Contains("selected_candidate", StringComparison.Ordinal) ||
                   name.Contains("opening_", StringComparison.Ordinal) ||
                   name.Contains("scene_change", StringComparison.Ordinal) ||
                   name.Contains("early_", StringComparison.Ordinal) ||
                   name.Contains("hook_", StringComparison.Ordinal) ||
                   name.Contains("mid_", StringComparison.Ordinal) ||
                   name.Contains("payoff_", StringComparison.Ordinal) ||
                   name.Contains("late_", StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }
}
