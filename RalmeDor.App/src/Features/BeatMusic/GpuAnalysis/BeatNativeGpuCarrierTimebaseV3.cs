/*
 * Turns candidate source windows into back-to-back output segments, each a whole number of frames
 * at the given fps. Windows of 40 ms or less are dropped, and each remaining window's length is
 * snapped to the frame grid. A running cursor starts each segment where the previous one ended.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models.BeatMusic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RalmeDor.App.Features.BeatMusic.GpuAnalysis;

/// <summary>
/// Frame/timebase contract used by the native Feature-2 GPU carrier contact sheet.
/// Video time is "exact output frame by timestamp", frame count comes from fps,
/// and each candidate span gets an exact integer frame count.
/// </summary>
internal static class BeatNativeGpuCarrierTimebaseV3
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(BeatNativeGpuCarrierTimebaseV3));

    public static IReadOnlyList<BeatNativeGpuCarrierSegmentPlan> Build(
        IReadOnlyList<BeatMusicCandidateSourceWindow> windows,
        int fps)
    {
        var plans = new List<BeatNativeGpuCarrierSegmentPlan>();
        // An fps of zero or less becomes 1, so the division below always has a positive divisor.
        int safeFps = Math.Max(1, fps);
        double cursor = 0;
        foreach (var window in windows ?? Array.Empty<BeatMusicCandidateSourceWindow>())
        {
            double timelineDuration = Math.Max(0, window.TimelineEndSeconds - window.TimelineStartSeconds);
            double sourceDuration = Math.Max(0, window.SourceEndSeconds - window.SourceStartSeconds);
            // If both spans exceed 40 ms the shorter wins so the segment fits both; otherwise the
            // longer is used and checked below.
            double duration = timelineDuration > 0.040 && sourceDuration > 0.040
                ? Math.Min(timelineDuration, sourceDuration)
                : Math.Max(timelineDuration, sourceDuration);
            if (duration <= 0.040) continue;

            // At 30 fps, 1.25 s gives 37.5, which rounds away from zero to 38 frames, or 1.2667 s.
            int frames = Math.Max(1, (int)Math.Round(duration * safeFps, MidpointRounding.AwayFromZero));
            double durationSeconds = frames / (double)safeFps;
            plans.Add(new BeatNativeGpuCarrierSegmentPlan(
                window,
                durationSeconds,
                frames,
                Math.Max(0, window.SourceStartSeconds),
                cursor));
            // Starts come from summed snapped durations, not the window's TimelineStartSeconds.
            cursor += durationSeconds;
        }

        // Only the first five plans are written to the log.
        Log.Information(
            "[BEAT_NATIVE_GPU_CARRIER_TIMEBASE_V3] Segments={Segments} Fps={Fps} Frames={Frames} Duration={Duration:0.000} ExactFrameByTime=true Plan={Plan}",
            plans.Count,
            safeFps,
            plans.Sum(x => x.FrameCount),
            plans.Sum(x => x.DurationSeconds),
            string.Join(";", plans.Take(5).Select(x => x.FrameCount.ToString(CultureInfo.InvariantCulture) + "@src" + x.SourceStartSeconds.ToString("0.000", CultureInfo.InvariantCulture) + "=>out" + x.TimelineStartSeconds.ToString("0.000", CultureInfo.InvariantCulture))));
        return plans;
    }
}
