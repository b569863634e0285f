/*
 * Decides whether a beat-music card is built as a Performance clip (one continuous video with beat
 * accents) or a Montage. In Performance mode it fits the target length and music window to the
 * single video. NormalizeForCurrentInputs is the entry point: it fills defaults, stores the
 * resolved mode and a user-facing reason, and then applies the duration rules when Performance is
 * chosen. IsPerformance and IsMontage only compare the stored resolved mode, so they reflect the
 * inputs as of the last normalize call.
 */
using System.IO;

using RalmeDor.Core.Helpers;

using RalmeDor.Core.Obdemex.Models.BeatMusic;

using RalmeDor.Core.Services;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicFlowModeService
{
    /// <summary>
    /// A new context logger is created on each access.
    /// </summary>
    private static Serilog.ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicFlowModeService));

    /// <summary>
    /// A null card is ignored; otherwise the card is mutated in place.
    /// </summary>
    public static void NormalizeForCurrentInputs(BeatMusicCardData data)
    {
        if (data is null)
        {
            return;
        }

        data.EnsureFlowModeDefaults();
        var resolved = ResolveMode(data);
        data.ResolvedFlowMode = resolved.Mode;
        data.FlowModeReason = resolved.Reason;

        if (IsPerformance(data))
        {
            ApplyPerformanceDurationTruth(data);
        }
    }

    public static bool IsPerformance(BeatMusicCardData data)
    {
        data.EnsureFlowModeDefaults();
        return string.Equals(data.ResolvedFlowMode, "Performance", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsMontage(BeatMusicCardData data)
    {
        data.EnsureFlowModeDefaults();
        return string.Equals(data.ResolvedFlowMode, "Montage", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An explicit creator choice wins, matched case-insensitively. Otherwise only paths that exist
    /// on disk count: exactly one clip and no images gives Performance, and anything else,
    /// including no media at all, gives Montage. Example: two clip paths, one missing, and no
    /// images counts as one clip, so Performance.
    /// </summary>
    private static (string Mode, string Reason) ResolveMode(BeatMusicCardData data)
    {
        if (string.Equals(data.CreatorFlowMode, "Performance", StringComparison.OrdinalIgnoreCase))
        {
            return ("Performance", "You chose Performance Clip. Video stays smooth; beats only add accents.");
        }

        if (string.Equals(data.CreatorFlowMode, "Montage", StringComparison.OrdinalIgnoreCase))
        {
            return ("Montage", "You chose Montage. Obvovo may cut, jump and remix media on drops.");
        }

        var clipCount = data.ClipPaths.Count(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x));
        var imageCount = data.ImagePaths.Count(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x));
        if (clipCount == 1 && imageCount == 0)
        {
            return ("Performance", "Auto picked Performance Clip: one video clip should stay fluid.");
        }

        return ("Montage", "Auto picked Montage: multiple media items can be remixed on drops.");
    }

    /// <summary>
    /// Uses the first clip that exists on disk. A duration of 0.35 s or less is treated as
    /// unreadable, and the card is left unchanged.
    /// </summary>
    private static void ApplyPerformanceDurationTruth(BeatMusicCardData data)
    {
        var clip = data.ClipPaths.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x));
        if (string.IsNullOrWhiteSpace(clip))
        {
            return;
        }

        var videoDuration = ResolveVideoDurationSeconds(clip);
        if (videoDuration <= 0.35)
        {
            return;
        }

        // Example: a 75 s video is treated as 60 s, so a 90 s target drops to 60. The 0.10 s
        // tolerance leaves targets that are only slightly over untouched.
        var cappedVideoDuration = Math.Clamp(videoDuration, 1, 60);
        if (data.TargetShortDurationSeconds > cappedVideoDuration + 0.10)
        {
            data.TargetShortDurationSeconds = Math.Round(cappedVideoDuration, 3);
            data.LastQuickFix = $"Performance Clip Mode: video length locked to {cappedVideoDuration:0.0}s so the move stays smooth.";
        }

        // A target shorter than the video is kept as it is.
        var wanted = Math.Min(data.TargetShortDurationSeconds, cappedVideoDuration);
        // Keeps the window inside the audio. Example: audio 40 s, wanted 30 s, start 25 gives
        // maxStart 10, so start becomes 10 and end 40. If the audio is shorter than wanted, the
        // start becomes 0 and the end is the audio length.
        if (data.AudioDurationSeconds > 0.1)
        {
            var maxStart = Math.Max(0, data.AudioDurationSeconds - wanted);
            data.MusicSegmentStartSeconds = Math.Clamp(data.MusicSegmentStartSeconds, 0, maxStart);
            data.MusicSegmentEndSeconds = Math.Min(data.AudioDurationSeconds, data.MusicSegmentStartSeconds + wanted);
        }
        else
        {
            // With no known audio length, the window simply starts at zero.
            data.MusicSegmentStartSeconds = 0;
            data.MusicSegmentEndSeconds = wanted;
        }

        // Logged only when a usable clip duration was found.
        RalmeDor.Core.Diagnostics.ObvovoLogThrottle.Information(Log, "BEAT_FLOW_MODE_OK", "[BEAT_FLOW_MODE_OK] Mode={Mode} Locked={Locked} ClipDuration={ClipDuration:0.000} Target={Target:0.000} Reason={Reason}",
            data.ResolvedFlowMode,
            data.CreatorFlowModeLocked,
            videoDuration,
            data.TargetShortDurationSeconds,
            data.FlowModeReason);
    }

    /// <summary>
    /// Durations come from the shared media info cache.
    /// </summary>
    internal static double ResolveVideoDurationSeconds(string path)
    {
        return BeatMusicMediaInfoCache.GetVideoDurationSeconds(path);
    }

    private static double TryReadWithFfprobe(string path)
    {
        return BeatMusicMediaInfoCache.GetVideoDurationSeconds(path);
    }

    private static string ResolveFfprobePath()
    {
        var ffmpeg = FfmpegHelper.GetResolvedFfmpegPath();
        if (string.IsNullOrWhiteSpace(ffmpeg))
        {
            ffmpeg = RalmeDor.Core.Services.SettingsService.Current?.FfmpegPath ?? string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(ffmpeg))
        {
            if (File.Exists(ffmpeg))
            {
                var folder = Path.GetDirectoryName(ffmpeg);
                var candidate = string.IsNullOrWhiteSpace(folder) ? string.Empty : Path.Combine(folder, "ffprobe.exe");
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }
            else if (Directory.Exists(ffmpeg))
            {
                var direct = Path.Combine(ffmpeg, "ffprobe.exe");
                var nested = Path.Combine(ffmpeg, "bin", "ffprobe.exe");
                if (File.Exists(direct))
                {
                    return direct;
                }

                if (File.Exists(nested))
                {
                    return nested;
                }
            }
        }

        var bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg", "ffprobe.exe");
        return File.Exists(bundled) ? bundled : string.Empty;
    }
}
