/*
 * Samples frames across a time range of a video with OpenCV and scores how much each grayscale
 * frame differs from the one before. It then stores the resulting motion curve, and hints derived
 * from it, on a VideoEvidenceProfile. Enrich clamps the range and picks a sample count, then calls
 * SampleMotion, which smooths its output through Smooth. From that curve it builds peaks, source
 * windows, alignment hints and low-motion zones. The window and alignment builders consume the
 * peaks from BuildPeaks, and the two safety scores read the curve and peaks already stored on the
 * profile, so the assignment order matters. Errors are recorded as strings in profile.Diagnostics
 * instead of being thrown.
 */
using OpenCvSharp;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using RalmeDor.Core.Obdemex.Vision;
using RalmeDor.Core.Media.Evidence;

namespace RalmeDor.App.Features.MediaEvidence;

internal sealed class MediaEvidenceClipMotionAnalyzer
{
    private const int MaxSamples = 96;
    private const int MinSamples = 12;

    /// <summary>
    /// Example: start 2, end 12 and a 20 s duration give a 10 s window and round(10 × 6) = 60
    /// samples.
    /// </summary>
    public void Enrich(VideoEvidenceProfile profile, string videoPath, double startSeconds, double endSeconds)
    {
        if (profile == null || string.IsNullOrWhiteSpace(videoPath))
        {
            return;
        }

        try
        {
            using var capture = new VideoCapture(videoPath, VideoCaptureAPIs.ANY);
            if (!capture.IsOpened())
            {
                profile.Diagnostics.Add("MotionAnalyzerOpenFailed");
                return;
            }
            // When neither the profile nor the capture yields a duration, duration is 0, so the
            // range collapses to start 0 and a 0.1 s window.
            var duration = profile.DurationSeconds > 0.1 ? profile.DurationSeconds : ResolveDuration(capture);
            // Keeps start within [0, duration − 0.05], so a start past the end still leaves a
            // sliver of video to sample.
            var start = Math.Max(0, Math.Min(startSeconds, Math.Max(0, duration - 0.05)));
            // An end that is not at least 0.1 s after start falls back to the full duration.
            var end = endSeconds > start + 0.1 ? Math.Min(endSeconds, duration) : duration;
            var window = Math.Max(0.1, end - start);
            // Six samples per second of window, bounded: a 1 s window gives 6, raised to 12, and a
            // 30 s window gives 180, cut to 96.
            var sampleCount = Math.Clamp((int)Math.Round(window * 6.0), MinSamples, MaxSamples);
            var points = SampleMotion(capture, start, end, sampleCount);
            profile.MotionCurve = points;
            profile.MotionIntensity = Average(points.Select(x => x.MotionScore));
            // Mean of the eight highest smoothed scores, or of all of them when there are fewer
            // than eight.
            profile.AverageActionEnergy = Average(points.OrderByDescending(x => x.MotionScore).Take(Math.Min(8, points.Count)).Select(x => x.MotionScore));
            // Frames that fail to read produce no point, so the ratio drops below 1. Below 12
            // points the confidence is a flat 0.25.
            profile.MotionAnalyzerConfidence = points.Count >= MinSamples ? Math.Min(1.0, points.Count / (double)sampleCount) : 0.25;
            profile.ActionPeaks = BuildPeaks(points, window);
            profile.BestSourceWindows = BuildWindows(profile.ActionPeaks, duration, window);
            profile.DropAlignmentHints = BuildAlignmentHints(profile.ActionPeaks, duration);
            profile.LowMotionZonesSeconds = BuildLowMotionZones(points);
            // Merges peak times into any existing candidates, removes duplicates, sorts by time
            // and keeps the earliest 12.
            profile.BestFrameTimeCandidates = profile.BestFrameTimeCandidates
                .Concat(profile.ActionPeaks.Select(x => x.TimeSeconds))
                .Distinct()
                .OrderBy(x => x)
                .Take(MinSamples)
                .ToList();
            // Only ever raises the existing potential.
            profile.AverageMotionPotential = Math.Max(profile.AverageMotionPotential, profile.MotionIntensity);
            // Must run after MotionCurve and ActionPeaks are assigned above, since both safety
            // methods read them from the profile.
            profile.LoopSafetyScore = ResolveLoopSafety(profile);
            profile.TrimSafetyScore = ResolveTrimSafety(profile);
            profile.Diagnostics.Add($"MotionAnalyzerV1 points={points.Count} peaks={profile.ActionPeaks.Count} avg={profile.MotionIntensity:0.00}.");
        }
        catch (Exception ex)
        {
            // Only the exception type name is recorded. Profile fields assigned before the failure
            // keep their new values.
            profile.Diagnostics.Add("MotionAnalyzerFailed:" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Seeks to each sample time, reads one frame and shrinks it to 160×90 grayscale. The score is
    /// the mean absolute difference from the previous successfully read frame, so after a skipped
    /// read the difference spans a larger gap. The first frame read scores 0.
    /// </summary>
    private static List<VideoMotionPoint> SampleMotion(VideoCapture capture, double start, double end, int sampleCount)
    {
        var points = new List<VideoMotionPoint>();
        using var frame = new Mat();
        using var small = new Mat();
        using var gray = new Mat();
        Mat? previous = null;
        try
        {
            for (var index = 0; index < sampleCount; index++)
            {
                // Evenly spaced and including both ends: start 0, end 10 and 11 samples give times
                // 0, 1, …, 10.
                var time = sampleCount <= 1 ? start : start + ((end - start) * index / (sampleCount - 1));
                capture.Set(VideoCaptureProperties.PosMsec, time * 1000.0);
                if (!capture.Read(frame) || frame.Empty())
                {
                    continue;
                }

                Cv2.Resize(frame, small, new Size(160, 90), 0, 0, InterpolationFlags.Area);
                Cv2.CvtColor(small, gray, ColorConversionCodes.BGR2GRAY);
                var score = 0.0;
                if (previous != null)
                {
                    using var diff = new Mat();
                    Cv2.Absdiff(gray, previous, diff);
                    // A mean pixel difference of 18 scores 0.5, and 36 or more scores 1.
                    score = Math.Clamp(Cv2.Mean(diff).Val0 / 36.0, 0, 1);
                }

                previous?.Dispose();
                // Cloned because gray is overwritten on the next iteration. The old clone is
                // disposed first so that only one is alive at a time.
                previous = gray.Clone();
                points.Add(new VideoMotionPoint
                {
                    TimeSeconds = Math.Round(time, 3),
                    MotionScore = score,
                    Confidence = 0.85
                });
            }
        }
        finally
        {
            // Releases the last clone, including when an exception leaves the loop early.
            previous?.Dispose();
        }

        return Smooth(points);
    }

    /// <summary>
    /// Threshold is the mean plus 0.45 standard deviations, bounded to [0.12, 0.72]. A point counts
    /// as a peak when it is at or above the threshold and not below either neighbour, so a flat
    /// plateau can yield several. Stronger peaks are kept first, and any later one within minGap of
    /// a kept peak is dropped.
    /// </summary>
    private static List<VideoActionPeak> BuildPeaks(IReadOnlyList<VideoMotionPoint> points, double windowSeconds)
    {
        if (points.Count < 3)
        {
            return [];
        }

        var avg = Average(points.Select(x => x.MotionScore));
        var sd = Math.Sqrt(Average(points.Select(x => Math.Pow(x.MotionScore - avg, 2))));
        var threshold = Math.Clamp(avg + (sd * 0.45), 0.12, 0.72);
        var peaks = new List<VideoActionPeak>();
        // The first and last points lack two neighbours and are never peaks.
        for (var i = 1; i < points.Count - 1; i++)
        {
            var point = points[i];
            if (point.MotionScore < threshold || point.MotionScore < points[i - 1].MotionScore || point.MotionScore < points[i + 1].MotionScore)
            {
                continue;
            }

            peaks.Add(new VideoActionPeak
            {
                TimeSeconds = point.TimeSeconds,
                Strength = Math.Clamp(point.MotionScore, 0, 1),
                Confidence = Math.Clamp(0.45 + (point.MotionScore * 0.55), 0, 1),
                Reason = $"Local motion peak {point.MotionScore:0.00}."
            });
        }

        // A 6 s window gives a 0.5 s gap; a 30 s window gives 2.5, capped at 1.15.
        var minGap = Math.Clamp(windowSeconds / 12.0, 0.35, 1.15);
        // The final Take(10) runs after sorting by time, so it keeps the ten earliest surviving
        // peaks, not the ten strongest.
        return peaks
            .OrderByDescending(x => x.Strength)
            .Aggregate(new List<VideoActionPeak>(), (acc, peak) =>
            {
                if (acc.All(x => Math.Abs(x.TimeSeconds - peak.TimeSeconds) >= minGap))
                {
                    acc.Add(peak);
                }

                return acc;
            })
            .OrderBy(x => x.TimeSeconds)
            .Take(10)
            .ToList();
    }

    /// <summary>
    /// Window length is the sample window capped at 3 s, or 2 s when that window is 0.5 s or less,
    /// then bounded to [0.8, duration]. Each window places its peak 45% of the way in and is
    /// shifted to stay inside the video. Example: a peak at 5 s with length 3 gives 3.65–6.65 s.
    /// </summary>
    private static List<VideoSourceWindowHint> BuildWindows(IReadOnlyList<VideoActionPeak> peaks, double duration, double sourceWindow)
    {
        var length = Math.Clamp(sourceWindow > 0.5 ? Math.Min(sourceWindow, 3.0) : 2.0, 0.8, Math.Max(0.8, duration));
        return peaks
            .OrderByDescending(x => x.Strength)
            .Take(6)
            .Select(p =>
            {
                var start = Math.Clamp(p.TimeSeconds - (length * 0.45), 0, Math.Max(0, duration - length));
                return new VideoSourceWindowHint
                {
                    StartSeconds = Math.Round(start, 3),
                    EndSeconds = Math.Round(Math.Min(duration, start + length), 3),
                    Score = p.Strength,
                    Reason = $"Window around action peak {p.TimeSeconds:0.00}s."
                };
            })
            .ToList();
    }

    /// <summary>
    /// Up to eight strongest peaks. Each suggests a source-in point 0.35 s before the peak, so a
    /// peak at 4.0 s gives 3.65 s, clamped to [0, duration − 0.35].
    /// </summary>
    private static List<VideoDropAlignmentHint> BuildAlignmentHints(IReadOnlyList<VideoActionPeak> peaks, double duration)
    {
        return peaks
            .OrderByDescending(x => x.Strength)
            .Take(8)
            .Select(p => new VideoDropAlignmentHint
            {
                ActionPeakSeconds = p.TimeSeconds,
                PreferredSourceInSeconds = Math.Round(Math.Clamp(p.TimeSeconds - 0.35, 0, Math.Max(0, duration - 0.35)), 3),
                Confidence = p.Confidence,
                Reason = $"Align clip action peak {p.TimeSeconds:0.00}s to a strong beat/drop."
            })
            .ToList();
    }

    /// <summary>
    /// Returns times whose score is at most 58% of the mean, taking the first 12 in curve order.
    /// When the mean is 0, every zero-score point qualifies.
    /// </summary>
    private static List<double> BuildLowMotionZones(IReadOnlyList<VideoMotionPoint> points)
    {
        if (points.Count == 0)
        {
            return [];
        }

        var avg = Average(points.Select(x => x.MotionScore));
        return points.Where(x => x.MotionScore <= avg * 0.58).Select(x => x.TimeSeconds).Take(MinSamples).ToList();
    }

    /// <summary>
    /// A three-point moving average whose window starts one point before i, or at 0. Index 0
    /// therefore averages points 0–2, and the last index averages only the final two points.
    /// </summary>
    private static List<VideoMotionPoint> Smooth(IReadOnlyList<VideoMotionPoint> points)
    {
        var smoothed = new List<VideoMotionPoint>(points.Count);
        for (var i = 0; i < points.Count; i++)
        {
            var window = points.Skip(Math.Max(0, i - 1)).Take(Math.Min(3, points.Count - Math.Max(0, i - 1))).ToList();
            smoothed.Add(new VideoMotionPoint
            {
                TimeSeconds = points[i].TimeSeconds,
                MotionScore = Math.Clamp(Average(window.Select(x => x.MotionScore)), 0, 1),
                Confidence = points[i].Confidence
            });
        }

        return smoothed;
    }

    /// <summary>
    /// Frame count divided by frame rate, for example 300 frames at 30 fps gives 10 s. Returns 0
    /// when either property is unavailable.
    /// </summary>
    private static double ResolveDuration(VideoCapture capture)
    {
        var fps = capture.Get(VideoCaptureProperties.Fps);
        var frames = capture.Get(VideoCaptureProperties.FrameCount);
        return fps > 0.001 && frames > 1 ? frames / fps : 0;
    }

    /// <summary>
    /// Compares the mean score of the first three and last three points. Means of 0.2 and 0.5 give
    /// 0.7. Fewer than four points give a fixed 0.35.
    /// </summary>
    private static double ResolveLoopSafety(VideoEvidenceProfile profile)
    {
        if (profile.MotionCurve.Count < 4)
        {
            return 0.35;
        }

        var first = profile.MotionCurve.Take(3).Average(x => x.MotionScore);
        var last = profile.MotionCurve.TakeLast(3).Average(x => x.MotionScore);
        return Math.Clamp(1.0 - Math.Abs(first - last), 0, 1);
    }

    /// <summary>
    /// With no peaks, the score runs from 0.35 to 0.7 with motion intensity. With peaks, it runs
    /// from 0.45 to 0.95 with the strongest peak.
    /// </summary>
    private static double ResolveTrimSafety(VideoEvidenceProfile profile)
    {
        if (profile.ActionPeaks.Count == 0)
        {
            return Math.Clamp(0.35 + (profile.MotionIntensity * 0.35), 0, 1);
        }

        return Math.Clamp(0.45 + (profile.ActionPeaks.Max(x => x.Strength) * 0.5), 0, 1);
    }

    /// <summary>
    /// Ignores NaN and infinite values and returns 0 when none remain, so an empty curve yields 0
    /// rather than an exception.
    /// </summary>
    private static double Average(IEnumerable<double> values)
    {
        var list = values.Where(x => !double.IsNaN(x) && !double.IsInfinity(x)).ToList();
        return list.Count == 0 ? 0 : list.Average();
    }
}
