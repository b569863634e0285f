/*
 * Finds up to eight moments of strong performer motion in a video file and caches them by path,
 * file write time and rounded duration. Detect tries three sources in turn and keeps the first
 * non-empty result: GPU motion samples, motion events already in the shared media evidence
 * profile, and a CPU frame-differencing pass through OpenCV. The CPU pass returns four
 * fixed-position fallback peaks when the video can't be read or yields no peaks. Peaks that are
 * not fallbacks are republished as shared motion-peak evidence before the result is cached.
 */
using System.Collections.Concurrent;
using System.IO;
using OpenCvSharp;
using RalmeDor.App.Features.BeatMusic.GpuAnalysis;
using RalmeDor.App.Features.MediaEvidence;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicPerformanceMotionPeakService
{
    /// <summary>
    /// Guarded by locking on the dictionary itself, and paths compare case-insensitively. Nothing
    /// in this class removes entries.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<BeatMusicPerformanceMotionPeak>> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns an empty list for a blank or missing path. The lookup and the store are separate
    /// lock sections, so two concurrent calls with the same key can both compute, and the later
    /// write wins.
    /// </summary>
    public static IReadOnlyList<BeatMusicPerformanceMotionPeak> Detect(string videoPath, double durationSeconds)
    {
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            return Array.Empty<BeatMusicPerformanceMotionPeak>();
        }

        // Duration is floored at 0.5 s, so zero or negative input still produces a usable sampling
        // window.
        var safeDuration = Math.Max(0.5, durationSeconds);
        // The write-time ticks make a rewritten file miss the cache. Rounding to two decimals
        // means 12.341 s and 12.344 s share one entry.
        var key = string.Concat(videoPath, "|", File.GetLastWriteTimeUtc(videoPath).Ticks, "|", Math.Round(safeDuration, 2));
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }

        // Each earlier source returns an empty list on failure, which is what moves control to the
        // next source.
        var peaks = DetectFromGpuMotion(videoPath, safeDuration);
        if (peaks.Count == 0)
        {
            peaks = DetectFromSharedEvidence(videoPath, safeDuration);
        }
        if (peaks.Count == 0)
        {
            peaks = DetectCore(videoPath, safeDuration);
        }

        // Data bridge only: publish accepted motion observations as shared evidence.
        // This must not replace the runtime proxy; it just stops other systems from re-guessing motion.
        var observedPeaks = peaks.Where(x => x.Reason?.StartsWith("Fallback ", StringComparison.Ordinal) != true).ToList();
        // Only BuildFallbackPeaks writes reasons starting with "Fallback ", so this filter drops
        // exactly the synthetic peaks. If every peak is synthetic, nothing is published.
        if (observedPeaks.Count > 0)
        {
            PublishSharedMotionPeakEvidence(videoPath, safeDuration, observedPeaks);
        }
        lock (Cache)
        {
            // Fallback results are cached too, so they are reused until the file's write time or
            // the rounded duration changes.
            Cache[key] = peaks;
        }

        return peaks;
    }

    /// <summary>
    /// Publishes the strongest peaks, at most twelve, at a fixed frame position of 0.50, 0.56.
    /// Confidence grows with strength, e.g. strength 0.7 gives 0.36 + 0.308 = 0.668.
    /// </summary>
    private static void PublishSharedMotionPeakEvidence(string videoPath, double duration, IReadOnlyList<BeatMusicPerformanceMotionPeak> peaks)
    {
        try
        {
            var profile = new MediaTargetEvidenceProfile();
            foreach (var peak in peaks.OrderByDescending(x => x.Strength).Take(12))
            {
                profile.Events.Add(new MediaTargetEvidenceEvent
                {
                    Kind = MediaTargetEvidenceKind.MotionPeak,
                    SourceKind = MediaTargetEvidenceSourceKind.ObservedRuntime,
                    SourceSystem = nameof(BeatMusicPerformanceMotionPeakService),
                    TimeSeconds = peak.TimeSeconds,
                    Strength = peak.Strength,
                    Confidence = Math.Clamp(0.36 + peak.Strength * 0.44, 0, 1),
                    PreferredTargetKind = MediaTargetEvidenceKind.Performer,
                    XNorm = 0.50,
                    YNorm = 0.56,
                    Reason = "Shared Beat motion peak: " + peak.Reason,
                    Tags = new List<string> { "beat-motion-peak" }
                });
            }
            // The count is of all peaks passed in, not only those turned into events.
            profile.Diagnostics.Add($"Beat motion peak shared bridge: peaks={peaks.Count}.");
            // The profile spans the whole window from 0 to the duration.
            SharedTargetEvidenceRegistry.Publish("BeatMotionPeak", videoPath, 0, duration, profile.Normalize());
        }
        catch
        {
            // Best-effort data bridge only. Never signal this failure to users.
        }
    }

    /// <summary>
    /// Works like DetectCore, but scores come from the GPU sampler and the threshold and spacing
    /// are looser.
    /// </summary>
    private static IReadOnlyList<BeatMusicPerformanceMotionPeak> DetectFromGpuMotion(string videoPath, double duration)
    {
        try
        {
            // Eight samples per second, clamped to 24–96. For example, 5 s gives 40 samples, 2 s
            // is raised to 24, and 20 s is capped at 96.
            var sampleCount = Math.Clamp((int)Math.Round(duration * 8.0), 24, 96);
            if (!BeatGpuMotionSamplerV3.TryReadMotionSamples(videoPath, 0, duration, sampleCount, out var samples, out _))
            {
                return Array.Empty<BeatMusicPerformanceMotionPeak>();
            }

            var scents = samples
                .Select(x =>
                {
                    // Takes the busiest body zone, so motion in one zone counts even when the
                    // overall total is low.
                    var central = Math.Max(x.Core, Math.Max(x.Hips, Math.Max(x.Feet, x.Center)));
                    var strength = Math.Clamp(x.Total * 0.42 + central * 0.58, 0, 1);
                    return (TimeSeconds: x.TimeSeconds, Strength: strength);
                })
                .ToList();

            // Too few samples for statistics. Returning empty hands control to the shared evidence
            // source.
            if (scents.Count < 6)
            {
                return Array.Empty<BeatMusicPerformanceMotionPeak>();
            }

            var avg = scents.Average(x => x.Strength);
            var sd = Math.Sqrt(scents.Average(x => Math.Pow(x.Strength - avg, 2)));
            // Mean plus 0.22 standard deviations, clamped. For example, a mean of 0.20 with sd
            // 0.10 gives a threshold of 0.222.
            var threshold = Math.Clamp(avg + sd * 0.22, 0.055, 0.58);
            var result = new List<BeatMusicPerformanceMotionPeak>();
            // The first and last samples can never be peaks. Equal neighbours both pass the check,
            // and spacing below removes the duplicates.
            for (var index = 1; index < scents.Count - 1; index++)
            {
                var current = scents[index];
                if (current.Strength < threshold || current.Strength < scents[index - 1].Strength || current.Strength < scents[index + 1].Strength)
                {
                    continue;
                }

                // Scores map to 0.34 + 0.86·s, so s = 0.5 becomes 0.77.
                result.Add(new BeatMusicPerformanceMotionPeak(
                    Math.Round(current.TimeSeconds, 3),
                    Math.Round(Math.Clamp(0.34 + current.Strength * 0.86, 0, 1), 3),
                    "GPU zone-reduction motion peak"));
            }

            // Greedy spacing: peaks are visited strongest first, and each is kept only if it is at
            // least minGap from every peak already kept. For 5 s, minGap is 0.714. After sorting
            // by time, Take(8) keeps the earliest eight, not the strongest.
            var minGap = Math.Clamp(duration / 7.0, 0.42, 1.2);
            return result
                .OrderByDescending(x => x.Strength)
                .Aggregate(new List<BeatMusicPerformanceMotionPeak>(), (acc, peak) =>
                {
                    if (acc.All(x => Math.Abs(x.TimeSeconds - peak.TimeSeconds) >= minGap))
                    {
                        acc.Add(peak);
                    }

                    return acc;
                })
                .OrderBy(x => x.TimeSeconds)
                .Take(8)
                .ToList();
        }
        catch
        {
            // Any sampler or math exception is treated as "no GPU result".
            return Array.Empty<BeatMusicPerformanceMotionPeak>();
        }
    }

    /// <summary>
    /// Ranks by 0.58·strength + 0.42·confidence, keeps the top eight within the window plus 0.05 s,
    /// then reorders them by time. A null profile yields an empty list. The reasons never start
    /// with "Fallback ", so these peaks get republished.
    /// </summary>
    private static IReadOnlyList<BeatMusicPerformanceMotionPeak> DetectFromSharedEvidence(string videoPath, double duration)
    {
        try
        {
            var profile = SharedMediaEvidenceResolver.Shared.AnalyzeMedia(videoPath, 0, storyText: null, forceRefresh: false).TargetEvidence;
            return profile?.Events
                .Where(x => x.Kind == MediaTargetEvidenceKind.MotionPeak || x.Kind == MediaTargetEvidenceKind.PerformerDynamics || x.Kind == MediaTargetEvidenceKind.ChoreographyEnergy)
                .Where(x => x.TimeSeconds >= 0 && x.TimeSeconds <= duration + 0.05)
                .OrderByDescending(x => x.Strength * 0.58 + x.Confidence * 0.42)
                .Take(8)
                .OrderBy(x => x.TimeSeconds)
                .Select(x => new BeatMusicPerformanceMotionPeak(
                    Math.Round(x.TimeSeconds, 3),
                    Math.Round(Math.Clamp(Math.Max(x.Strength, x.Confidence), 0, 1), 3),
                    string.IsNullOrWhiteSpace(x.Reason) ? "Shared evidence motion peak" : "Shared evidence: " + x.Reason))
                .ToList() ?? new List<BeatMusicPerformanceMotionPeak>();
        }
        catch
        {
            return Array.Empty<BeatMusicPerformanceMotionPeak>();
        }
    }

    /// <summary>
    /// Any open, read or decode failure, fewer than six samples, or no surviving peaks all end in
    /// BuildFallbackPeaks, so this method never returns an empty list.
    /// </summary>
    private static IReadOnlyList<BeatMusicPerformanceMotionPeak> DetectCore(string videoPath, double duration)
    {
        var scents = new List<(double Time, double Strength)>();
        try
        {
            using var capture = new VideoCapture(videoPath, VideoCaptureAPIs.ANY);
            if (!capture.IsOpened())
            {
                return BuildFallbackPeaks(duration);
            }

            // A known real duration can only shorten the window, never lengthen it.
            var realDuration = BeatMusicFlowModeService.ResolveVideoDurationSeconds(videoPath);
            if (realDuration > 0.35)
            {
                duration = Math.Min(duration, realDuration);
            }

            using var frame = new Mat();
            using var small = new Mat();
            using var gray = new Mat();
            Mat? previous = null;

            try
            {
                // Six samples per second, clamped to 20–72.
                var sampleCount = Math.Clamp((int)Math.Round(duration * 6), 20, 72);
                for (var sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
                {
                    // Sample times are spread evenly from 0 to the duration, both ends included.
                    // For example, 20 samples over 3 s are about 0.158 s apart.
                    var time = sampleCount <= 1 ? 0 : duration * sampleIndex / (sampleCount - 1);
                    capture.Set(VideoCaptureProperties.PosMsec, time * 1000.0);
                    // A skipped frame leaves previous unchanged, so the next difference is taken
                    // against the last good frame.
                    if (!capture.Read(frame) || frame.Empty())
                    {
                        continue;
                    }

                    // Area downscaling to 160×90 before the grayscale conversion keeps the
                    // difference cheap and damps pixel noise.
                    Cv2.Resize(frame, small, new Size(160, 90), 0, 0, InterpolationFlags.Area);
                    Cv2.CvtColor(small, gray, ColorConversionCodes.BGR2GRAY);
                    var motion = 0.0;
                    if (previous != null)
                    {
                        using var diff = new Mat();
                        Cv2.Absdiff(gray, previous, diff);
                        // Mean absolute difference divided by 32, so a mean of 16 gives 0.5. The
                        // first readable frame scores 0.
                        motion = Math.Clamp(Cv2.Mean(diff).Val0 / 32.0, 0, 1);
                    }

                    previous?.Dispose();
                    // A clone is needed because gray is overwritten on the next iteration.
                    previous = gray.Clone();
                    scents.Add((Math.Round(time, 3), motion));
                }
            }
            finally
            {
                // Releases the last clone, including when a read throws.
                previous?.Dispose();
            }
        }
        catch
        {
            // Samples gathered before the exception are discarded.
            return BuildFallbackPeaks(duration);
        }

        if (scents.Count < 6)
        {
            return BuildFallbackPeaks(duration);
        }

        var avg = scents.Average(x => x.Strength);
        var sd = Math.Sqrt(scents.Average(x => Math.Pow(x.Strength - avg, 2)));
        // Stricter than the GPU path: 0.3 standard deviations, clamped to 0.08–0.64.
        var threshold = Math.Clamp(avg + sd * 0.3, 0.08, 0.64);
        var peaks = new List<BeatMusicPerformanceMotionPeak>();
        for (var index = 1; index < scents.Count - 1; index++)
        {
            var current = scents[index];
            if (current.Strength < threshold || current.Strength < scents[index - 1].Strength || current.Strength < scents[index + 1].Strength)
            {
                continue;
            }

            peaks.Add(new BeatMusicPerformanceMotionPeak(
                Math.Round(current.Time, 3),
                Math.Round(Math.Clamp(0.35 + current.Strength * 0.8, 0, 1), 3),
                "Motion peak"));
        }

        // The same greedy spacing as the GPU path, with a wider clamp of 0.55–1.35 s.
        var minGap = Math.Clamp(duration / 7.0, 0.55, 1.35);
        var spaced = peaks
            .OrderByDescending(x => x.Strength)
            .Aggregate(new List<BeatMusicPerformanceMotionPeak>(), (acc, peak) =>
            {
                if (acc.All(x => Math.Abs(x.TimeSeconds - peak.TimeSeconds) >= minGap))
                {
                    acc.Add(peak);
                }
                return acc;
            })
            .OrderBy(x => x.TimeSeconds)
            .Take(8)
            .ToList();

        return spaced.Count > 0 ? spaced : BuildFallbackPeaks(duration);
    }

    /// <summary>
    /// Four peaks at 18%, 42%, 68% and 88% of the duration, floored at 3 s. For example, 10 s gives
    /// 1.8, 4.2, 6.8 and 8.8 s.
    /// </summary>
    private static IReadOnlyList<BeatMusicPerformanceMotionPeak> BuildFallbackPeaks(double duration)
    {
        var safe = Math.Max(3, duration);
        return new[]
        {
            new BeatMusicPerformanceMotionPeak(Math.Round(safe * 0.18, 3), 0.52, "Fallback hook move"),
            new BeatMusicPerformanceMotionPeak(Math.Round(safe * 0.42, 3), 0.64, "Fallback drop move"),
            new BeatMusicPerformanceMotionPeak(Math.Round(safe * 0.68, 3), 0.58, "Fallback action move"),
            new BeatMusicPerformanceMotionPeak(Math.Round(safe * 0.88, 3), 0.62, "Fallback end move")
        };
    }
}
