/*
 * Scores how clearly a dancer shows up in a time window of a video, using the per-sample
 * body-point track that BeatLabTargetTrackBuilder produces for the file. AnalyzeWindow clamps the
 * window, checks a case-insensitive cache keyed by path, start and duration, and otherwise calls
 * Build and stores the result. Build keeps the samples inside the window and reduces them to
 * averaged confidence and motion scores. It then blends these into a single-take confidence. A
 * missing file, fewer than four samples, or an exception each yield an all-zero profile rather
 * than an error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using RalmeDor.Core.Diagnostics;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicDanceSourceProfiler
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(BeatMusicDanceSourceProfiler));
    /// <summary>
    /// Shared by all callers and guarded by locking on itself. Entries are never removed, so each
    /// distinct window stays cached for the life of the process.
    /// </summary>
    private static readonly Dictionary<string, BeatMusicDanceSourceProfile> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static BeatMusicDanceSourceProfile AnalyzeWindow(string videoPath, double sourceStartSeconds, double durationSeconds)
    {
        // A null path becomes empty, which Build then treats as a missing file.
        string path = videoPath ?? string.Empty;
        double safeStart = Math.Max(0, sourceStartSeconds);
        // Windows shorter than 0.35 s are widened to 0.35 s before keying and analysis, so every
        // window below that length shares one cache entry.
        double safeDuration = Math.Max(0.35, durationSeconds);
        // Times are rounded to milliseconds in invariant culture. For example, path a.mp4 with
        // start 2.5 and duration 0.2 gives the key a.mp4|2.500|0.350.
        string key = path + "|" + safeStart.ToString("0.000", CultureInfo.InvariantCulture) + "|" + safeDuration.ToString("0.000", CultureInfo.InvariantCulture);
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out BeatMusicDanceSourceProfile cached)) return cached;
        }
        // The lock is not held while building, so two callers missing the same key can both build
        // it. The later write simply replaces the earlier one.
        BeatMusicDanceSourceProfile profile = Build(path, safeStart, safeDuration);
        lock (Cache)
        {
            Cache[key] = profile;
        }
        return profile;
    }

    private static BeatMusicDanceSourceProfile Build(string path, double start, double duration)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return new BeatMusicDanceSourceProfile(path, start, duration, false, 0, 0, 0, 0, 0);
        }
        try
        {
            BeatLabTargetTrack track = BeatLabTargetTrackBuilder.Build(path);
            // The window end is capped at the track length when that length is over 0.1 s. For
            // example, a 10 s track with start 8 and duration 5 gives an end of 10.
            double end = Math.Min(track.DurationSeconds > 0.1 ? track.DurationSeconds : start + duration, start + duration);
            List<BeatLabTargetTrackSample> samples = track.Samples.Where(x => x.TimeSeconds >= start && x.TimeSeconds <= end).OrderBy(x => x.TimeSeconds).ToList();
            // With fewer than four samples every score stays zero, and only the model-backed flag
            // from the track is kept.
            if (samples.Count < 4)
            {
                return new BeatMusicDanceSourceProfile(path, start, duration, track.ModelBacked, 0, 0, 0, 0, 0);
            }
            // Each sample takes the stronger of its Core and WholeBody confidence, weighted 0.72,
            // plus Head confidence weighted 0.28.
            double subject = Average(samples, s => Math.Max(Confidence(s, "Core"), Confidence(s, "WholeBody")) * 0.72 + Confidence(s, "Head") * 0.28);
            double foot = Average(samples, FootVisibilityAt);
            // Only the strongest 35% of samples are averaged, so short bursts of movement are not
            // diluted by still stretches.
            double coreMotion = TopAverage(samples, s => Motion(s, "Core") * 0.76 + Motion(s, "Belly") * 0.24, 0.35);
            double upperMotion = TopAverage(samples, s => Math.Max(Motion(s, "LeftHand"), Motion(s, "RightHand")), 0.35);
            double continuity = EstimateContinuity(samples);
            double motionVariation = Math.Clamp(coreMotion * 0.58 + upperMotion * 0.28 + subject * 0.14, 0, 1);
            // The bonus uses the requested duration, not the end clipped to the track. It is +0.18
            // up to 20 s, +0.06 up to 30 s and -0.10 beyond that.
            double shortClipBonus = duration <= 20.0 ? 0.18 : (duration <= 30.0 ? 0.06 : -0.10);
            // For example, subject 0.5, continuity 0.8 and variation 0.5 over a 15 s window give
            // 0.17 + 0.208 + 0.2 + 0.18 = 0.758.
            double single = Math.Clamp(subject * 0.34 + continuity * 0.26 + motionVariation * 0.40 + shortClipBonus, 0, 1);
            var profile = new BeatMusicDanceSourceProfile(path, start, duration, track.ModelBacked, subject, foot, coreMotion, upperMotion, single);
            ObvovoLogThrottle.Information(Log, "BEAT_DANCE_SOURCE_PROFILE_V1", "[BEAT_DANCE_SOURCE_PROFILE_V1] Source={Source} Start={Start:0.000} Duration={Duration:0.000} ModelBacked={ModelBacked} Subject={Subject:0.00} FootVisibility={Foot:0.00} CoreMotion={Core:0.00} UpperMotion={Upper:0.00} SingleTake={Single:0.00}", Path.GetFileName(path), start, duration, profile.ModelBacked, profile.SubjectVisibilityScore, profile.FootVisibilityScore, profile.CoreMotionScore, profile.UpperMotionScore, profile.SingleTakeConfidence);
            return profile;
        }
        catch (Exception ex)
        {
            ObvovoLogThrottle.Warning(Log, ex, "BEAT_DANCE_SOURCE_PROFILE_FAIL_V1", "[BEAT_DANCE_SOURCE_PROFILE_FAIL_V1] Source={Source}", Path.GetFileName(path));
            return new BeatMusicDanceSourceProfile(path, start, duration, false, 0, 0, 0, 0, 0);
        }
    }

    private static double FootVisibilityAt(BeatLabTargetTrackSample sample)
    {
        BeatLabTargetPoint? left = Point(sample, "LeftFoot");
        BeatLabTargetPoint? right = Point(sample, "RightFoot");
        BeatLabTargetPoint? generic = Point(sample, "Feet");
        // A generic Feet point counts at 92% of its score, so a visible left or right foot takes
        // precedence.
        return Math.Max(Math.Max(VisibleFootScore(left), VisibleFootScore(right)), VisibleFootScore(generic) * 0.92);
    }

    private static double VisibleFootScore(BeatLabTargetPoint? p)
    {
        // Only observed points count, meaning ones that are not predicted and come from a pose
        // source.
        if (p is null || p.IsPredicted || !IsPoseSource(p.Source)) return 0;
        // Points need confidence of at least 0.22 and must sit low in the frame, with Y at 0.67 or
        // more. Just past the thresholds the score starts near 0.07 rather than 0.
        if (p.Confidence < 0.22 || p.Y < 0.67) return 0;
        // For example, confidence 0.5 and Y 0.8 give 0.32 × 1.55 + 0.14 × 0.92 ≈ 0.625.
        return Math.Clamp((p.Confidence - 0.18) * 1.55 + (p.Y - 0.66) * 0.92, 0, 1);
    }

    private static double Confidence(BeatLabTargetTrackSample sample, string key)
    {
        return Point(sample, key)?.Confidence ?? 0;
    }

    private static double Motion(BeatLabTargetTrackSample sample, string key)
    {
        BeatLabTargetPoint? p = Point(sample, key);
        // Velocity counts by magnitude only, so movement in either direction scores the same.
        return p is null ? 0 : Math.Clamp(p.MotionEnergy * 0.58 + p.Impact * 0.24 + Math.Abs(p.VelocityX) * 0.14 + Math.Abs(p.VelocityY) * 0.10, 0, 1);
    }

    private static BeatLabTargetPoint? Point(BeatLabTargetTrackSample sample, string key)
    {
        // A point key absent from the sample yields null, which callers score as 0.
        return sample.Points.TryGetValue(key, out BeatLabTargetPoint? point) ? point : null;
    }

    private static double Average(IReadOnlyList<BeatLabTargetTrackSample> samples, Func<BeatLabTargetTrackSample, double> selector)
    {
        return samples.Count == 0 ? 0 : Math.Clamp(samples.Average(selector), 0, 1);
    }

    private static double TopAverage(IReadOnlyList<BeatLabTargetTrackSample> samples, Func<BeatLabTargetTrackSample, double> selector, double fraction)
    {
        List<double> values = samples.Select(selector).OrderByDescending(x => x).ToList();
        // At least one value is always taken. For example, 10 samples at a fraction of 0.35
        // average the top ceil(3.5) = 4 values.
        int count = Math.Clamp((int)Math.Ceiling(values.Count * fraction), 1, Math.Max(1, values.Count));
        // The empty check comes first because averaging an empty sequence would throw.
        return values.Count == 0 ? 0 : Math.Clamp(values.Take(count).Average(), 0, 1);
    }

    private static double EstimateContinuity(IReadOnlyList<BeatLabTargetTrackSample> samples)
    {
        if (samples.Count < 3) return 0;
        // A sample counts as present when either its Core or WholeBody confidence reaches 0.18.
        // The result is the present share, so 9 of 12 samples gives 0.75.
        int present = samples.Count(s => Confidence(s, "Core") >= 0.18 || Confidence(s, "WholeBody") >= 0.18);
        return Math.Clamp(present / (double)samples.Count, 0, 1);
    }

    private static bool IsPoseSource(string? source)
    {
        // The prefix match is case-insensitive, so a source such as "pose-hrnet" also qualifies.
        return !string.IsNullOrWhiteSpace(source) && source.StartsWith("Pose", StringComparison.OrdinalIgnoreCase);
    }
}
