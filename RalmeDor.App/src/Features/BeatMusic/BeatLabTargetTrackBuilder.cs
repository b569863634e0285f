/*
 * Builds a time-sampled track of normalized target points (head, core, hands, feet, whole body and
 * derived clap, step, swipe and auto targets) from a video by running pose detection on small
 * frames. Build lets only one build run at a time through a single lock, and returns a one-sample
 * placeholder track instead of waiting when that lock is held. BuildCore resolves the source as
 * either one file with a start offset or several parent segments mapped onto a child timeline, and
 * checks a cache keyed on file identity, timing and execution provider. On a miss it samples
 * frames through a GPU tiny-frame path, with OpenCV VideoCapture as the fallback, and turns each
 * model-backed pose into points with the Resolve*V1 helpers. It then smooths each target, adds
 * velocity, acceleration, motion and impact plus the event targets, and caches the result.
 * TryGetCachedTrackForRender reads the same cache under the same lock and never builds.
 */
#nullable disable
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using OpenCvSharp;
using Serilog;
using RalmeDor.App.Features.BeatMusic.GpuAnalysis;
using RalmeDor.App.Features.MediaEvidence.Pose;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatLabTargetTrackBuilder
{
    /// <summary>
    /// Caps the sample count. The step is at least SampleStepSeconds and grows to
    /// duration/(MaxSamples-1) for long clips. For example, 60 s gives a step of 60/239 ≈ 0.251 s
    /// and about 240 samples, while 10 s keeps the 1/12 s step and gives about 121 samples.
    /// </summary>
    private const int MaxSamples = 240;
    private const double SampleStepSeconds = 1.0 / 12.0;
    /// <summary>
    /// Frame size requested from the GPU tiny-frame sampler. Each frame is 108 × 192 × 4 = 82,944
    /// RGBA bytes, the BytesPerSample value that is logged.
    /// </summary>
    private const int GpuPoseFrameWidth = 108;
    private const int GpuPoseFrameHeight = 192;

    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(BeatLabTargetTrackBuilder));
    /// <summary>
    /// Maps cache keys to built tracks, with keys compared case-insensitively. It is read and
    /// written only while TrackBuildSync is held, either inside Build or inside
    /// TryGetCachedTrackForRender.
    /// </summary>
    private static readonly Dictionary<string, BeatLabTargetTrack> TrackCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Records keys in first-insertion order for eviction. A key is enqueued only when it is new,
    /// so overwriting a cached track keeps the key's original place in the queue.
    /// </summary>
    private static readonly Queue<string> TrackCacheOrder = new();
    /// <summary>
    /// Both public entry points take this lock with TryEnter and no timeout, so neither of them
    /// ever blocks on the other.
    /// </summary>
    private static readonly object TrackBuildSync = new();
    /// <summary>
    /// Targets that EnrichTarget gives velocity, acceleration, motion and impact. Clap, Step, Swipe
    /// and Auto are not listed because they are derived afterwards from these enriched points.
    /// </summary>
    private static readonly string[] V25CoreTargets =
    [
        "Head", "Core", "Belly", "LeftHand", "RightHand",
        "LeftFoot", "RightFoot", "Feet", "FeetCenter", "WholeBody"
    ];


    // Core is a weighted shoulder/hip anchor; with only hips or only shoulders it is estimated
    // from that pair, and without either it falls back to a fixed center.
    // Keep this a resolver, not a renderer.
    private static BeatLabTargetPoint ResolveCoreV1(LocalPoseDetectionResult pose)
    {
        var shoulders = Mid(pose, LocalPoseKeypointKind.LeftShoulder, LocalPoseKeypointKind.RightShoulder);
        var hips = Mid(pose, LocalPoseKeypointKind.LeftHip, LocalPoseKeypointKind.RightHip);
        if (shoulders != null && hips != null)
        {
            var confidence = (shoulders.Confidence + hips.Confidence) * 0.5;
            // Weights Core toward the hips. With shoulders at Y 0.30 and hips at Y 0.55, Y =
            // 0.30·0.32 + 0.55·0.68 = 0.470.
            return Point("Core", shoulders.X * 0.38 + hips.X * 0.62, shoulders.Y * 0.32 + hips.Y * 0.68, confidence, PoseSource(confidence));
        }
        // With hips only, Y is lifted 0.08 but kept at or below the 0.48 line. Hips at Y 0.50 give
        // max(0.48, 0.42) = 0.48.
        if (hips != null) return Point("Core", hips.X, Math.Max(0.48, hips.Y - 0.08), hips.Confidence * 0.82, "PoseWeak");
        // With shoulders only, Y drops 0.23 below the shoulders, capped at 0.82, and confidence is
        // discounted more than in the hips-only case.
        if (shoulders != null) return Point("Core", shoulders.X, Math.Min(0.82, shoulders.Y + 0.23), shoulders.Confidence * 0.72, "PoseWeak");
        return Point("Core", 0.50, 0.60, 0.1, "Fallback");
    }

    // WholeBody is the shoulder/hip midpoint; without both pairs it sits slightly above Core.
    private static BeatLabTargetPoint ResolveBodyV1(LocalPoseDetectionResult pose, BeatLabTargetPoint core)
    {
        var shoulders = Mid(pose, LocalPoseKeypointKind.LeftShoulder, LocalPoseKeypointKind.RightShoulder);
        var hips = Mid(pose, LocalPoseKeypointKind.LeftHip, LocalPoseKeypointKind.RightHip);

        if (shoulders != null && hips != null)
        {
            var confidence = (shoulders.Confidence + hips.Confidence) * 0.5;
            return Point("WholeBody", (shoulders.X + hips.X) * 0.5, (shoulders.Y + hips.Y) * 0.5, confidence, PoseSource(confidence));
        }

        // Without both pairs, WholeBody is derived from Core and copies Core's Source. A fallback
        // Core at (0.50, 0.60, 0.1) gives Y = max(0.45, 0.54) = 0.54 and confidence max(0.12,
        // 0.072) = 0.12.
        return Point("WholeBody", core.X, Math.Max(0.45, core.Y - 0.06), Math.Max(0.12, core.Confidence * 0.72), core.Source);
    }

    // Head must not stay lost when the nose is missing for one sample. It uses nose + eyes/ears as a confidence fusion,
    // then clamps vertically above shoulders so Head remains above Core/Belly.
    private static BeatLabTargetPoint? ResolveHeadV1(LocalPoseDetectionResult pose)
    {
        double wx = 0;
        double wy = 0;
        double wt = 0;
        foreach (var kind in new[]
        {
            LocalPoseKeypointKind.Nose,
            LocalPoseKeypointKind.LeftEye,
            LocalPoseKeypointKind.RightEye,
            LocalPoseKeypointKind.LeftEar,
            LocalPoseKeypointKind.RightEar
        })
        {
            // Keypoints below 0.11 confidence are ignored, and the nose counts 1.2 times as much
            // as an eye or ear of equal confidence.
            if (!pose.TryGet(kind, out var kp) || kp.Confidence < 0.11) continue;
            var weight = Math.Max(0.01, kp.Confidence) * (kind == LocalPoseKeypointKind.Nose ? 1.20 : 1.0);
            wx += kp.XNorm * weight;
            wy += kp.YNorm * weight;
            wt += weight;
        }

        // Returns null when no face keypoint passes, and FromPose then substitutes the fixed
        // fallback head.
        if (wt <= 0) return null;

        var x = wx / wt;
        var y = wy / wt;
        var shoulders = Mid(pose, LocalPoseKeypointKind.LeftShoulder, LocalPoseKeypointKind.RightShoulder);
        if (shoulders != null)
        {
            // The band spans 0.31 to 0.07 above the shoulder line. Shoulders at 0.40 give [0.09,
            // 0.33], so a head estimate at 0.38 becomes 0.33. minY can never exceed maxY, which
            // Math.Clamp requires.
            var minY = Math.Max(0.02, shoulders.Y - 0.31);
            var maxY = Math.Max(0.05, shoulders.Y - 0.07);
            y = Math.Clamp(y, minY, maxY);
        }

        // Confidence grows with total weight. A nose at 0.9 (weight 1.08) and two eyes at 0.8 give
        // 2.68/3 + 0.08 ≈ 0.973.
        var confidence = Clamp01(wt / 3.0 + 0.08);
        return Point("Head", x, y, confidence, PoseSource(confidence));
    }

    // Hand targets use the wrist plus a short extension along the elbow-to-wrist direction.
    private static BeatLabTargetPoint? ResolveHandV1(LocalPoseDetectionResult pose, LocalPoseKeypointKind wristKind, LocalPoseKeypointKind elbowKind, string targetId)
    {
        // A wrist below 0.10 yields null, and FromPose then uses the fixed fallback hand.
        if (!pose.TryGet(wristKind, out var wrist) || wrist.Confidence < 0.10) return null;

        var x = wrist.XNorm;
        var y = wrist.YNorm;
        var conf = wrist.Confidence;
        // Without an elbow the Pose/PoseWeak split is at 0.18. With an elbow it becomes 0.20,
        // after confidence is blended.
        var source = conf >= 0.18 ? "Pose" : "PoseWeak";

        if (pose.TryGet(elbowKind, out var elbow) && elbow.Confidence >= 0.11)
        {
            var dx = wrist.XNorm - elbow.XNorm;
            var dy = wrist.YNorm - elbow.YNorm;
            var len = Math.Sqrt(dx * dx + dy * dy);
            // Skips the extension when elbow and wrist nearly coincide, because the direction
            // would be undefined.
            if (len > 0.006)
            {
                // Extends past the wrist by 24% of forearm length, capped at 0.055. A forearm of
                // length 0.20 adds 0.048 along the elbow-to-wrist direction.
                var ext = Math.Min(0.055, len * 0.24);
                x += (dx / len) * ext;
                y += (dy / len) * ext;
            }
            conf = Clamp01(wrist.Confidence * 0.72 + elbow.Confidence * 0.28);
            source = conf >= 0.20 ? "Pose" : "PoseWeak";
        }

        return Point(targetId, x, y, conf, source);
    }

    // Feet target the foot/ankle with a small knee/shin influence and slight downward bias.
    private static BeatLabTargetPoint? ResolveFootV1(LocalPoseDetectionResult pose, LocalPoseKeypointKind ankleKind, LocalPoseKeypointKind kneeKind, string targetId)
    {
        if (!pose.TryGet(ankleKind, out var ankle) || ankle.Confidence < 0.10) return null;

        var x = ankle.XNorm;
        var y = ankle.YNorm;
        var conf = ankle.Confidence;
        var source = conf >= 0.18 ? "Pose" : "PoseWeak";

        if (pose.TryGet(kneeKind, out var knee) && knee.Confidence >= 0.11)
        {
            var dx = ankle.XNorm - knee.XNorm;
            var dy = ankle.YNorm - knee.YNorm;
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len > 0.006)
            {
                // Extends past the ankle by 20% of shin length, capped at 0.07. The next line then
                // keeps Y at least slightly below the ankle. For a horizontal shin of length 0.25,
                // ext is 0.05 and dy is 0, so Y becomes ankle + min(0.035, 0.0325) = ankle +
                // 0.0325.
                var ext = Math.Min(0.07, len * 0.20);
                x += (dx / len) * ext;
                y += (dy / len) * ext;
                y = Math.Max(y, ankle.YNorm + Math.Min(0.035, ext * 0.65));
            }
            conf = Clamp01(ankle.Confidence * 0.74 + knee.Confidence * 0.26);
            source = conf >= 0.20 ? "Pose" : "PoseWeak";
        }

        return Point(targetId, x, y, conf, source);
    }

    // Feet combines both foot targets and keeps the point in the low band of the frame.
    private static BeatLabTargetPoint? ResolveFeetV1(BeatLabTargetPoint? left, BeatLabTargetPoint? right)
    {
        if (left != null && right != null)
        {
            var conf = (left.Confidence + right.Confidence) * 0.5;
            // Keeps the shared Source when both feet agree; otherwise Source is recomputed from
            // the averaged confidence.
            var source = left.Source == right.Source ? left.Source : PoseSource(conf);
            // Uses the lower foot, which is the larger Y, as the vertical anchor.
            return Point("Feet", (left.X + right.X) * 0.5, ClampFeetFxYV1(Math.Max(left.Y, right.Y)), conf, source);
        }

        if (left != null) return Point("Feet", left.X, ClampFeetFxYV1(left.Y), left.Confidence, left.Source);
        if (right != null) return Point("Feet", right.X, ClampFeetFxYV1(right.Y), right.Confidence, right.Source);
        return null;
    }

    /// <summary>
    /// Shifts Y up by 0.045 and then forces it into [0.70, 0.915]. Y 0.95 becomes 0.905, and Y 0.60
    /// becomes 0.70.
    /// </summary>
    private static double ClampFeetFxYV1(double y) => Math.Clamp(y - 0.045, 0.70, 0.915);

    private static string PoseSource(double confidence) => confidence >= 0.20 ? "Pose" : "PoseWeak";




    public static BeatLabTargetTrack Build(string? previewPath)
    {
        // TryEnter fails immediately when another thread holds the lock, whether it is building or
        // probing for render. The caller then gets a placeholder track instead of waiting.
        if (!Monitor.TryEnter(TrackBuildSync))
        {
            // Floors the duration at 0.35 s so that a probe failure (0) still yields a usable
            // track. This busy track is never cached.
            var fallbackDuration = Math.Max(0.35, ProbeDuration(previewPath));
            var fallbackTrack = new BeatLabTargetTrack
            {
                PreviewPath = previewPath ?? string.Empty,
                DurationSeconds = fallbackDuration
            };
            AddFallbackSample(fallbackTrack, 0.0);
            Log.Warning(
                "[BEAT_LAB_TARGET_TRACK_BUILD_SKIPPED_BUSY] Preview={Preview} Duration={Duration:0.000} Reason=AnotherTargetTrackBuildActive Action=FallbackForResponsiveShowMix",
                Path.GetFileName(previewPath ?? string.Empty),
                fallbackDuration);
            return fallbackTrack;
        }

        try
        {
            return BuildCore(previewPath);
        }
        finally
        {
            Monitor.Exit(TrackBuildSync);
        }
    }

    private static BeatLabTargetTrack BuildCore(string? previewPath)
    {
        var sourcePath = previewPath ?? string.Empty;
        double sourceStart = 0;
        // Starts from the preview file's own duration; a resolved source or segment set may
        // replace it below.
        var duration = ProbeDuration(previewPath);
        // The multi-segment path is used only when there is more than one segment.
        var hasSegments = BeatAnalysisSourceIdentityV1.TryResolveAnalysisSegments(previewPath, out var slots, out var logicalDuration, out _) && slots.Count > 1;
        // A single resolved source replaces the path and adds a start offset inside it. Its
        // duration replaces the probe only when it exceeds 0.25 s.
        if (!hasSegments && BeatAnalysisSourceIdentityV1.TryResolveAnalysisSource(previewPath, out var resolvedPath, out var resolvedStart, out var resolvedDuration, out _))
        {
            sourcePath = resolvedPath;
            sourceStart = Math.Max(0.0, resolvedStart);
            if (resolvedDuration > 0.25) duration = resolvedDuration;
        }
        if (hasSegments && logicalDuration > 0.25) duration = logicalDuration;
        // TryGetCachedTrackForRender derives its key the same way. Both must stay in step, or
        // render lookups will miss tracks built here.
        var cacheKey = hasSegments ? BuildSegmentCacheKey(slots, duration) : BuildCacheKey(sourcePath, sourceStart, duration);
        // A cached track only needs samples here, not ModelBacked. A cached track built entirely
        // from fallback points is therefore returned as-is.
        if (TrackCache.TryGetValue(cacheKey, out var cachedTrack) && cachedTrack.Samples.Count > 0)
        {
            Log.Information(
                "[BEAT_LAB_TARGET_TRACK_CACHE_HIT] Preview={Preview} Duration={Duration:0.000} Samples={Samples} Pose={Pose} Provider={Provider}",
                Path.GetFileName(sourcePath),
                duration,
                cachedTrack.Samples.Count,
                cachedTrack.ModelBacked,
                LocalPoseKeypointProvider.Shared.ExecutionProvider);
            return cachedTrack;
        }

        var track = new BeatLabTargetTrack
        {
            PreviewPath = sourcePath ?? string.Empty,
            DurationSeconds = duration
        };

        // A missing file or near-zero duration gives one fallback sample. It is returned without
        // smoothing, enrichment or caching.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath) || duration <= 0.05)
        {
            AddFallbackSample(track, 0.0);
            return track;
        }

        var step = Math.Max(SampleStepSeconds, duration / Math.Max(1, MaxSamples - 1));
        Log.Information(
            "[BEAT_LAB_POSE_FRAME_SOURCE_TRUTH] Source={Source} SourceStart={SourceStart:0.000} FrameSource=D3D11TrueSurfaceTinyFramePreferred InferenceProvider={Provider} NativeGpuSurfaceFrames=true FullFrameCpuDecode=false Fallback=OpenCvVideoCapture",
            Path.GetFileName(sourcePath), sourceStart, LocalPoseKeypointProvider.Shared.ExecutionProvider);

        if (hasSegments)
        {
            // If any segment fails on the GPU path, the CPU fallback clears the track and rebuilds
            // every segment.
            if (!TryBuildSegmentMappedTrack(slots, track, step))
                BuildSegmentMappedTrackCpuFallback(slots, track, step);
        }
        else if (!TryBuildGpuBackedTrack(sourcePath, sourceStart, duration, track, step))
        {
            using var capture = new VideoCapture(sourcePath, VideoCaptureAPIs.ANY);
            // The 0.001 tolerance lets floating-point accumulation still reach the final sample.
            // Times past the end are capped to duration on the next line.
            for (var t = 0.0; t <= duration + 0.001; t += step)
            {
                var cappedTime = Math.Min(duration, t);
                // Reads at sourceStart + t but stamps the sample with the track-relative time t.
                track.Samples.Add(BuildSample(sourcePath, capture, sourceStart + cappedTime, cappedTime));
            }
        }

        // Keeps the invariant that a returned track has at least one sample.
        if (track.Samples.Count == 0) AddFallbackSample(track, 0.0);
        // Smoothing runs before EnrichV25, so velocities and accelerations are computed from
        // smoothed positions. Each target gets its own follow rate.
        Smooth(track, "Head", 0.38);
        Smooth(track, "Core", 0.45);
        Smooth(track, "LeftHand", 0.32);
        Smooth(track, "RightHand", 0.32);
        Smooth(track, "LeftFoot", 0.34);
        Smooth(track, "RightFoot", 0.34);
        Smooth(track, "Feet", 0.36);
        Smooth(track, "WholeBody", 0.42);
        EnrichV25(track);

        // Per-target pose coverage: Head, Core, hands, feet, Swipe and Step.
        LogPoseTruthV1(track);

        // Enqueues only new keys, so the eviction queue holds each key once.
        if (!TrackCache.ContainsKey(cacheKey)) TrackCacheOrder.Enqueue(cacheKey);
        TrackCache[cacheKey] = track;
        TrimTrackCache();
        Log.Information(
            "[BEAT_LAB_TARGET_TRACK_V25_READY] Preview={Preview} Duration={Duration:0.000} Samples={Samples} Pose={Pose} PosePoints={PosePoints} Provider={Provider}",
            Path.GetFileName(sourcePath),
            duration,
            track.Samples.Count,
            track.ModelBacked,
            track.ModelBackedPointCount,
            LocalPoseKeypointProvider.Shared.ExecutionProvider);

        return track;
    }

    private static bool TryBuildSegmentMappedTrack(IReadOnlyList<BeatAnalysisSourceIdentityV1.SourceAliasSegment> segments, BeatLabTargetTrack track, double step)
    {
        // Records the count before the segments so that success means this call added samples.
        var before = track.Samples.Count;
        foreach (var segment in segments.OrderBy(x => x.ChildStartSeconds))
        {
            // Passes the segment's child start as the time offset, so samples read from the parent
            // land on the shared child timeline.
            if (!TryBuildGpuBackedTrack(segment.ParentPath, segment.ParentStartSeconds, segment.DurationSeconds, track, step, segment.ChildStartSeconds))
            {
                // Drops this segment's partial samples before reporting failure, using a 0.01 s
                // tolerance at the window end.
                track.Samples.RemoveAll(x => x.TimeSeconds >= segment.ChildStartSeconds && x.TimeSeconds <= segment.ChildStartSeconds + segment.DurationSeconds + 0.01);
                return false;
            }
        }

        // Each segment is read from its parent source and stamped onto the shared child timeline.
        Log.Information(
            "[BEAT_LAB_TARGET_TRACK_MULTI_WINDOW_PARENT_REUSE_V3] Segments={Segments} Samples={Samples} NativeGpuSurfaceFrames=true",
            segments.Count, track.Samples.Count - before);
        // The per-segment success check inside TryBuildGpuBackedTrack counts every sample in the
        // track, including those from earlier segments.
        return track.Samples.Count > before;
    }

    private static void BuildSegmentMappedTrackCpuFallback(IReadOnlyList<BeatAnalysisSourceIdentityV1.SourceAliasSegment> segments, BeatLabTargetTrack track, double step)
    {
        // Clears everything, so no samples from a partly successful GPU attempt are mixed with CPU
        // samples.
        track.Samples.Clear();
        foreach (var segment in segments.OrderBy(x => x.ChildStartSeconds))
        {
            using var capture = new VideoCapture(segment.ParentPath, VideoCaptureAPIs.ANY);
            for (double offset = 0; offset <= segment.DurationSeconds + 0.001; offset += step)
            {
                var sampleOffset = Math.Min(segment.DurationSeconds, offset);
                track.Samples.Add(BuildSample(
                    segment.ParentPath,
                    capture,
                    segment.ParentStartSeconds + sampleOffset,
                    Math.Round(segment.ChildStartSeconds + sampleOffset, 3)));
            }
        }
    }

    /// <summary>
    /// Produces "segments|&lt;duration&gt;|" followed by each segment's file key and child start,
    /// joined by "|". A change to any segment's file, window or placement gives a new key.
    /// </summary>
    private static string BuildSegmentCacheKey(IReadOnlyList<BeatAnalysisSourceIdentityV1.SourceAliasSegment> segments, double duration)
        => "segments|" + duration.ToString("0.000", CultureInfo.InvariantCulture) + "|" +
            string.Join("|", segments.Select(x => BuildCacheKey(x.ParentPath, x.ParentStartSeconds, x.DurationSeconds) + "=>" + x.ChildStartSeconds.ToString("0.000", CultureInfo.InvariantCulture)));

    private static string BuildCacheKey(string? previewPath, double sourceStart, double duration)
    {
        // Any null or blank path maps to the same fixed key.
        if (string.IsNullOrWhiteSpace(previewPath)) return "missing";
        try
        {
            // Length and last-write ticks make a replaced or edited file produce a new key. The
            // execution provider keeps tracks from different inference providers apart.
            var info = new FileInfo(previewPath);
            return string.Join("|",
                info.FullName, info.Length, info.LastWriteTimeUtc.Ticks,
                sourceStart.ToString("0.000", CultureInfo.InvariantCulture),
                duration.ToString("0.000", CultureInfo.InvariantCulture),
                LocalPoseKeypointProvider.Shared.ExecutionProvider);
        }
        catch
        {
            // Used when the file can't be inspected, for example when FileInfo.Length throws for a
            // missing file. This key has no file metadata and no provider.
            return previewPath + "|" + sourceStart.ToString("0.000", CultureInfo.InvariantCulture) + "|" + duration.ToString("0.000", CultureInfo.InvariantCulture);
        }
    }

    private static void TrimTrackCache()
    {
        // Eviction removes the oldest inserted keys until 32 remain.
        if (TrackCache.Count <= 32) return;
        // The queue check stops the loop if the queue ever runs out before the count drops to 32.
        while (TrackCache.Count > 32 && TrackCacheOrder.Count > 0)
        {
            TrackCache.Remove(TrackCacheOrder.Dequeue());
        }
    }

    private static BeatLabTargetTrackSample BuildSample(string previewPath, VideoCapture capture, double readTimeSeconds, double trackTimeSeconds)
    {
        // The frame may be null or empty; PrepareTinyPoseFrame then returns null and analysis is
        // left to the provider.
        using var frame = LocalPoseKeypointProvider.ReadVideoFrame(capture, readTimeSeconds);
        using var tinyFrame = PrepareTinyPoseFrame(frame);

        // Only a model-backed pose is converted into points; otherwise the sample gets the full
        // fallback set at the same time.
        if (LocalPoseKeypointProvider.Shared.TryAnalyzeMat(previewPath, tinyFrame, trackTimeSeconds, out var pose) && pose.ModelBacked)
        {
            return FromPose(trackTimeSeconds, pose);
        }

        var sample = new BeatLabTargetTrackSample { TimeSeconds = trackTimeSeconds };
        AddFallbackPoints(sample);
        return sample;
    }

    private static Mat? PrepareTinyPoseFrame(Mat? frame)
    {
        if (frame == null || frame.Empty()) return null;
        // Returns a clone, not the same Mat, because the caller disposes frame and tinyFrame
        // separately.
        if (frame.Width <= 640 && frame.Height <= 960) return frame.Clone();

        // Fits the frame inside 640×960 while keeping its aspect ratio. 1920×1080 scales by
        // min(0.333, 0.889) to 640×360, and 1080×1920 scales by 0.5 to 540×960. Neither side goes
        // below 32.
        var scale = Math.Min(640.0 / Math.Max(1, frame.Width), 960.0 / Math.Max(1, frame.Height));
        var width = Math.Max(32, (int)Math.Round(frame.Width * scale));
        var height = Math.Max(32, (int)Math.Round(frame.Height * scale));
        var small = new Mat();
        Cv2.Resize(frame, small, new OpenCvSharp.Size(width, height), 0, 0, InterpolationFlags.Area);
        return small;
    }

    private static BeatLabTargetTrackSample FromPose(double timeSeconds, LocalPoseDetectionResult pose)
    {
        var sample = new BeatLabTargetTrackSample { TimeSeconds = timeSeconds };

        var head = ResolveHeadV1(pose);
        var core = ResolveCoreV1(pose);
        var body = ResolveBodyV1(pose, core);
        var leftHand = ResolveHandV1(pose, LocalPoseKeypointKind.LeftWrist, LocalPoseKeypointKind.LeftElbow, "LeftHand");
        var rightHand = ResolveHandV1(pose, LocalPoseKeypointKind.RightWrist, LocalPoseKeypointKind.RightElbow, "RightHand");
        var leftFoot = ResolveFootV1(pose, LocalPoseKeypointKind.LeftAnkle, LocalPoseKeypointKind.LeftKnee, "LeftFoot");
        var rightFoot = ResolveFootV1(pose, LocalPoseKeypointKind.RightAnkle, LocalPoseKeypointKind.RightKnee, "RightFoot");
        var feet = ResolveFeetV1(leftFoot, rightFoot);

        // Fallback coordinates here match AddFallbackPoints, so pose and fallback samples carry
        // the same keys at the same defaults.
        sample.Points["Head"] = head ?? Point("Head", 0.50, 0.30, 0.10, "Fallback");
        sample.Points["Core"] = core;
        sample.Points["LeftHand"] = leftHand ?? Point("LeftHand", 0.30, 0.42, 0.10, "Fallback");
        sample.Points["RightHand"] = rightHand ?? Point("RightHand", 0.70, 0.42, 0.10, "Fallback");
        sample.Points["LeftFoot"] = leftFoot ?? Point("LeftFoot", 0.42, 0.86, 0.10, "Fallback");
        sample.Points["RightFoot"] = rightFoot ?? Point("RightFoot", 0.58, 0.86, 0.10, "Fallback");
        sample.Points["Feet"] = feet ?? Point("Feet", 0.50, 0.86, 0.10, "Fallback");
        // FeetCenter, Belly and Auto share instances with Feet and Core. Smooth replaces
        // dictionary entries rather than changing points, so these aliases keep unsmoothed values
        // until EnsureAliases and EnsureAutoTargets replace them.
        sample.Points["FeetCenter"] = sample.Points["Feet"];
        sample.Points["Belly"] = core;
        sample.Points["WholeBody"] = body;
        sample.Points["Auto"] = core;
        // Background is placed from the raw Core before any smoothing. Step, Swipe and Clap are
        // not set here; EnrichV25 adds them.
        sample.Points["Background"] = ResolveBackground(sample);
        return sample;
    }

    /// <summary>
    /// Differs from ResolveHeadV1 in four ways: a 0.15 confidence cutoff, no extra nose weight,
    /// only an upper cap 0.13 above the shoulders, and a Source that is always "Pose".
    /// </summary>
    private static BeatLabTargetPoint? ResolveHead(LocalPoseDetectionResult pose)
    {
        double x = 0;
        double y = 0;
        double weight = 0;

        foreach (var kind in new[]
        {
            LocalPoseKeypointKind.Nose,
            LocalPoseKeypointKind.LeftEye,
            LocalPoseKeypointKind.RightEye,
            LocalPoseKeypointKind.LeftEar,
            LocalPoseKeypointKind.RightEar
        })
        {
            if (!pose.TryGet(kind, out var kp) || kp.Confidence < 0.15) continue;
            var w = Math.Max(0.01, kp.Confidence);
            x += kp.XNorm * w;
            y += kp.YNorm * w;
            weight += w;
        }

        if (weight <= 0) return null;
        var hx = x / weight;
        var hy = y / weight;

        // Keep Head visibly above the shoulder/torso/belly line. This prevents face/head
        // from becoming a floor-like point when only nose or lower eye points survive.
        var shoulders = Mid(pose, LocalPoseKeypointKind.LeftShoulder, LocalPoseKeypointKind.RightShoulder);
        if (shoulders != null)
        {
            hy = Math.Min(hy, Math.Max(0.03, shoulders.Y - 0.13));
        }

        // Two eyes at 0.8 and a nose at 0.9 give a total weight of 2.5 and confidence 2.5/3 + 0.08
        // ≈ 0.913.
        return Point("Head", hx, hy, Math.Min(1.0, weight / 3.0 + 0.08), "Pose");
    }

    private static BeatLabTargetPoint? ResolveFeet(BeatLabTargetPoint? left, BeatLabTargetPoint? right)
    {
        if (left != null && right != null)
        {
            // Unlike ResolveFeetV1, this applies no low-band clamp and always labels the pair
            // "Pose".
            return Point("Feet", (left.X + right.X) * 0.5, Math.Max(left.Y, right.Y), (left.Confidence + right.Confidence) * 0.5, "Pose");
        }

        if (left != null) return Point("Feet", left.X, left.Y, left.Confidence, left.Source);
        if (right != null) return Point("Feet", right.X, right.Y, right.Confidence, right.Source);
        return null;
    }

    private static BeatLabTargetPoint ResolveBackground(BeatLabTargetTrackSample sample)
    {
        // A neutral camera slot on the side of the frame away from Core.
        var core = sample.Points.TryGetValue("Core", out var c) ? c : null;
        // Puts the background on the opposite side from Core. Core right of centre gives X 0.18,
        // and Core high in the frame (Y < 0.48) gives Y 0.70. Without Core it is (0.84, 0.34), the
        // same as the fallback set.
        var x = core != null && core.X > 0.50 ? 0.18 : 0.84;
        var y = core != null && core.Y < 0.48 ? 0.70 : 0.34;
        return Point("Background", x, y, 0.80, "SafeBackground");
    }

    private static BeatLabTargetPoint? Mid(LocalPoseDetectionResult pose, LocalPoseKeypointKind a, LocalPoseKeypointKind b)
    {
        // Both keypoints must be present with at least 0.14 confidence. The "Mid" id never reaches
        // a sample, because callers only read its coordinates and confidence.
        if (!pose.TryGet(a, out var pa) || !pose.TryGet(b, out var pb) || pa.Confidence < 0.14 || pb.Confidence < 0.14) return null;
        return Point("Mid", (pa.XNorm + pb.XNorm) * 0.5, (pa.YNorm + pb.YNorm) * 0.5, (pa.Confidence + pb.Confidence) * 0.5, "Pose");
    }

    private static BeatLabTargetPoint? Limb(LocalPoseDetectionResult pose, LocalPoseKeypointKind primary, LocalPoseKeypointKind secondary, string targetId)
    {
        // The primary keypoint needs 0.13 confidence. A secondary keypoint at 0.12 or above blends
        // confidence 78/22, and for "Feet" it pushes Y at least 0.10 below the secondary.
        if (!pose.TryGet(primary, out var p) || p.Confidence < 0.13) return null;
        var x = p.XNorm;
        var y = p.YNorm;
        var confidence = p.Confidence;
        if (pose.TryGet(secondary, out var s) && s.Confidence >= 0.12)
        {
            confidence = (p.Confidence * 0.78) + (s.Confidence * 0.22);
            if (targetId == "Feet") y = Math.Max(y, s.YNorm + 0.10);
        }
        return Point(targetId, x, y, confidence, "Pose");
    }

    private static void AddFallbackSample(BeatLabTargetTrack track, double timeSeconds)
    {
        var sample = new BeatLabTargetTrackSample { TimeSeconds = timeSeconds };
        AddFallbackPoints(sample);
        track.Samples.Add(sample);
    }

    private static void AddFallbackPoints(BeatLabTargetTrackSample sample)
    {
        // Fallback is a deterministic placeholder, not richer than a real pose.
        sample.Points["Auto"] = Point("Auto", 0.50, 0.56, 0.10, "Fallback");
        sample.Points["Head"] = Point("Head", 0.50, 0.30, 0.10, "Fallback");
        sample.Points["Core"] = Point("Core", 0.50, 0.60, 0.10, "Fallback");
        sample.Points["LeftHand"] = Point("LeftHand", 0.30, 0.42, 0.10, "Fallback");
        sample.Points["RightHand"] = Point("RightHand", 0.70, 0.42, 0.10, "Fallback");
        sample.Points["LeftFoot"] = Point("LeftFoot", 0.42, 0.86, 0.10, "Fallback");
        sample.Points["RightFoot"] = Point("RightFoot", 0.58, 0.86, 0.10, "Fallback");
        sample.Points["Feet"] = Point("Feet", 0.50, 0.86, 0.10, "Fallback");
        sample.Points["FeetCenter"] = sample.Points["Feet"];
        sample.Points["Belly"] = sample.Points["Core"];
        sample.Points["WholeBody"] = Point("WholeBody", 0.50, 0.52, 0.10, "Fallback");
        sample.Points["Step"] = sample.Points["Feet"];
        sample.Points["Swipe"] = Point("Swipe", 0.50, 0.44, 0.10, "Fallback");
        sample.Points["Clap"] = sample.Points["Core"];
        sample.Points["Background"] = Point("Background", 0.84, 0.34, 0.80, "SafeBackground");
    }

    private static void Smooth(BeatLabTargetTrack track, string targetId, double alpha)
    {
        BeatLabTargetPoint? previous = null;
        foreach (var sample in track.Samples)
        {
            if (!sample.Points.TryGetValue(targetId, out var current)) continue;
            // The first point passes through unchanged. Fallback points are never smoothed but
            // become the new reference, so the next real point is eased out of the fallback
            // position.
            if (previous == null || current.Source == "Fallback")
            {
                previous = current;
                continue;
            }

            // Feeds the smoothed point back as previous, giving an exponential filter. For Core
            // with alpha 0.45, a move from X 0.50 to 0.60 is clamped to the 0.07 max jump and
            // becomes 0.50 + 0.07·0.45 = 0.5315.
            var smoothed = StabilizeTargetV1(targetId, previous, current, alpha);
            sample.Points[targetId] = smoothed;
            previous = smoothed;
        }
    }

    private static double ProbeDuration(string? path)
    {
        try
        {
            using var capture = new VideoCapture(path, VideoCaptureAPIs.ANY);
            var fps = capture.Get(VideoCaptureProperties.Fps);
            var frames = capture.Get(VideoCaptureProperties.FrameCount);
            // Duration is frame count divided by fps, so 300 frames at 30 fps gives 10 s. Missing
            // metadata or any exception gives 0.
            return fps > 0.01 && frames > 1 ? Math.Max(0.0, frames / fps) : 0.0;
        }
        catch
        {
            return 0.0;
        }
    }

    /// <summary>
    /// Every produced point has X, Y and confidence in [0, 1].
    /// </summary>
    private static BeatLabTargetPoint Point(string targetId, double x, double y, double confidence, string source)
    {
        return new BeatLabTargetPoint
        {
            TargetId = targetId,
            X = Clamp01(x),
            Y = Clamp01(y),
            Confidence = Clamp01(confidence),
            Source = source
        };
    }

    private static double Clamp01(double value)
    {
        // Non-finite values map to 0.5, the centre of the frame, rather than to an edge.
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0.5;
        return Math.Clamp(value, 0, 1);
    }

    private static bool TryBuildGpuBackedTrack(string? previewPath, double sourceStartSeconds, double duration, BeatLabTargetTrack track, double step, double trackTimeOffsetSeconds = 0)
    {
        // When the GPU hot path is disabled, returning false sends the caller to the OpenCV
        // fallback.
        if (!BeatGpuHotPathPolicy.IsEnabled(out var disabledReason))
        {
            BeatGpuHotPathPolicy.LogDecision("BEAT_GPU_POSE_FRAME_SOURCE_SKIPPED_V1", previewPath, allowed: false, reason: disabledReason);
            return false;
        }
        try
        {
            var times = new List<double>();
            // Times are relative to the window start and capped at duration, so a 10 s window with
            // a 1/12 s step yields about 121 times. A negative duration yields none.
            for (var offset = 0.0; offset <= duration + 0.001; offset += step) times.Add(Math.Min(duration, offset));
            if (times.Count == 0) return false;

            // Chooses a frame rate that spaces sampler frames like the requested times. 121 times
            // over 10 s gives 12 fps. The 0.25 floor avoids dividing by a near-zero duration.
            var gpuFps = times.Count > 1 ? (times.Count - 1) / Math.Max(0.25, duration) : 12.0;
            if (!BeatGpuTinyFrameSamplerV2.TryReadRgbaFrames(
                    previewPath, GpuPoseFrameWidth, GpuPoseFrameHeight, gpuFps,
                    Math.Max(0, sourceStartSeconds), times.Count,
                    "BeatPoseTrack:PoseTensorBoundaryV2", out var tinyFrames, out var failure))
            {
                Log.Information("[BEAT_GPU_POSE_FRAME_SOURCE_FALLBACK_REASON_V2] Source={Source} Reason={Reason}", Path.GetFileName(previewPath), failure);
                return false;
            }

            var poseSamples = 0;
            // Pairs frames with times by index. If the sampler returns fewer frames than times,
            // the remaining times get no sample.
            for (var index = 0; index < tinyFrames.Count && index < times.Count; index++)
            {
                var tinyFrame = tinyFrames[index];
                var targetSecond = times[index];
                // Adds the segment offset (0 for a single source) and rounds to milliseconds to
                // get the track time.
                var trackTimeSeconds = Math.Round(trackTimeOffsetSeconds + targetSecond, 3);
                if (LocalPoseKeypointProvider.Shared.TryAnalyzeRgbaTensorFrame(
                        previewPath, tinyFrame.Rgba, tinyFrame.Width, tinyFrame.Height, trackTimeSeconds, out var pose)
                    && pose.ModelBacked)
                {
                    track.Samples.Add(FromPose(trackTimeSeconds, pose));
                    poseSamples++;
                }
                else
                {
                    var sample = new BeatLabTargetTrackSample { TimeSeconds = trackTimeSeconds };
                    AddFallbackPoints(sample);
                    track.Samples.Add(sample);
                }
            }

            const int rgbaBytesPerSample = GpuPoseFrameWidth * GpuPoseFrameHeight * 4;
            Log.Information(
                "[BEAT_GPU_POSE_TENSOR_FRAME_SOURCE_V2] Source={Source} Samples={Samples} PoseSamples={PoseSamples} Size={Width}x{Height} BytesPerSample={BytesPerSample} Provider={Provider} OpenCvVideoCapture=false FullFrameCpuDecode=false NativeSurfaceDecode=true CpuBoundary=TensorSizedRgbaBytes",
                Path.GetFileName(previewPath), track.Samples.Count, poseSamples, GpuPoseFrameWidth, GpuPoseFrameHeight, rgbaBytesPerSample, LocalPoseKeypointProvider.Shared.ExecutionProvider);
            // Success needs at least two samples in the whole track, not just from this call.
            return track.Samples.Count >= 2;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[BEAT_GPU_POSE_FRAME_SOURCE_FALLBACK_V1] Source={Source} Reason={Reason} OpenCvFallback=true",
                Path.GetFileName(previewPath), ex.GetType().Name);
            // Clears the whole track, including samples from earlier segments, so the fallback
            // rebuild starts empty.
            track.Samples.Clear();
            return false;
        }
    }

    public static bool TryGetCachedTrackForRender(string? previewPath, out BeatLabTargetTrack track)
    {
        track = null!;
        // Rendering must never wait for or start a pose build. While a build is running,
        // report that no cached track is available.
        if (!Monitor.TryEnter(TrackBuildSync))
        {
            Log.Warning(
                "[BEAT_LAB_TARGET_TRACK_RENDER_CACHE_BUSY_V2] Preview={Preview} Reason=TargetTrackBuildActive Action=DoNotBlockShowMixHotpath",
                Path.GetFileName(previewPath ?? string.Empty));
            return false;
        }

        try
        {
            var sourcePath = previewPath ?? string.Empty;
            // Key derivation mirrors BuildCore step by step so that render lookups match built
            // entries.
            double sourceStart = 0, duration = ProbeDuration(previewPath);
            var hasSegments = BeatAnalysisSourceIdentityV1.TryResolveAnalysisSegments(previewPath, out var segments, out var logicalDuration, out _) && segments.Count > 1;
            if (!hasSegments && BeatAnalysisSourceIdentityV1.TryResolveAnalysisSource(previewPath, out var resolvedPath, out var resolvedStart, out var resolvedDuration, out _))
            {
                sourcePath = resolvedPath;
                sourceStart = Math.Max(0.0, resolvedStart);
                if (resolvedDuration > 0.25) duration = resolvedDuration;
            }
            if (hasSegments && logicalDuration > 0.25) duration = logicalDuration;
            var cacheKey = hasSegments ? BuildSegmentCacheKey(segments, duration) : BuildCacheKey(sourcePath, sourceStart, duration);

            // An exact hit is used only if it is model-backed; a fallback-only track at this key
            // is kept as the last resort below.
            if (TrackCache.TryGetValue(cacheKey, out var cachedTrack) && cachedTrack.Samples.Count > 0 && cachedTrack.ModelBacked)
            {
                Log.Information(
                    "[BEAT_LAB_TARGET_TRACK_RENDER_CACHE_HIT_V1] Preview={Preview} Samples={Samples} Pose={Pose} Key={Key}",
                    Path.GetFileName(sourcePath), cachedTrack.Samples.Count, cachedTrack.ModelBacked, cacheKey);
                track = cachedTrack;
                return true;
            }

            // Without an exact model-backed hit, reuse the richest model-backed cached track
            // (most pose points, then most samples) instead of rebuilding synchronously.
            var compatibleTrack = TrackCache.Values
                .Where(x => x is not null && x.Samples.Count > 0 && x.ModelBacked)
                .OrderByDescending(x => x.ModelBackedPointCount)
                .ThenByDescending(x => x.Samples.Count)
                .FirstOrDefault();
            // The reused track can come from any cached source, not only this preview's key.
            if (compatibleTrack is not null)
            {
                Log.Information(
                    "[BEAT_LAB_TARGET_TRACK_RENDER_LAST_MODEL_REUSE_V1] Preview={Preview} Samples={Samples} PosePoints={PosePoints} Reason=Render requested a derived carrier; reuse existing model-backed editor track without synchronous rebuild.",
                    Path.GetFileName(sourcePath), compatibleTrack.Samples.Count, compatibleTrack.ModelBackedPointCount);
                track = compatibleTrack;
                return true;
            }

            // Last resort: the exact key's track even though it has no model-backed pose.
            if (TrackCache.TryGetValue(cacheKey, out var inferiorCachedTrack) && inferiorCachedTrack.Samples.Count > 0)
            {
                Log.Warning(
                    "[BEAT_LAB_TARGET_TRACK_RENDER_CACHE_FALLBACK_V1] Preview={Preview} Samples={Samples} Pose={Pose} Reason=Only fallback cached track available.",
                    Path.GetFileName(sourcePath), inferiorCachedTrack.Samples.Count, inferiorCachedTrack.ModelBacked);
                track = inferiorCachedTrack;
                return true;
            }
        }
        catch (Exception ex)
        {
            // Probe failures are logged and end in false, so rendering continues without a track.
            Log.Warning(ex, "[BEAT_LAB_TARGET_TRACK_RENDER_CACHE_PROBE_FAIL_V1] Preview={Preview}", previewPath);
        }
        finally
        {
            Monitor.Exit(TrackBuildSync);
        }

        return false;
    }

    private static BeatLabTargetPoint StabilizeTargetV1(string targetId, BeatLabTargetPoint previous, BeatLabTargetPoint current, double alpha)
    {
        // Weak poses move at about half speed. With alpha 0.32 a PoseWeak point uses 0.166.
        var effectiveAlpha = current.Source.StartsWith("PoseWeak", StringComparison.OrdinalIgnoreCase) ? alpha * 0.52 : alpha;
        if (current.Source.StartsWith("Predicted", StringComparison.OrdinalIgnoreCase)) effectiveAlpha = alpha * 0.32;
        var maxJump = ResolveMaxJumpV1(targetId, previous.Confidence, current.Confidence);
        // Limits each axis separately before easing, so one outlier frame moves the point at most
        // maxJump·alpha.
        var dx = Math.Clamp(current.X - previous.X, -maxJump, maxJump);
        var dy = Math.Clamp(current.Y - previous.Y, -maxJump, maxJump);
        var x = previous.X + (dx * effectiveAlpha);
        var y = previous.Y + (dy * effectiveAlpha);
        // A low-confidence drop is marked Predicted and keeps part of the earlier confidence.
        // Previous 0.6 and current 0.1 give 0.6·0.62 + 0.1·0.24 = 0.396.
        var source = current.Confidence < 0.13 && previous.Confidence > current.Confidence ? "Predicted" : current.Source;
        var confidence = source == "Predicted" ? Clamp01((previous.Confidence * 0.62) + (current.Confidence * 0.24)) : current.Confidence;
        return Point(targetId, x, y, confidence, source);
    }

    private static double ResolveMaxJumpV1(string targetId, double previousConfidence, double currentConfidence)
    {
        var baseJump = targetId switch
        {
            "Core" or "Belly" or "WholeBody" => 0.070,
            "Head" => 0.085,
            "Clap" or "Swipe" or "RightHand" or "LeftHand" => 0.125,
            "Feet" or "Step" or "RightFoot" or "LeftFoot" => 0.105,
            _ => 0.095,
        };
        // Shrinks the allowed jump when confidence is low and falling. A hand's 0.125 becomes
        // 0.0725.
        if (currentConfidence < 0.16 && previousConfidence > currentConfidence) baseJump *= 0.58;
        return baseJump;
    }

    private static void LogPoseTruthV1(BeatLabTargetTrack track)
    {
        if (track.Samples.Count == 0) return;
        var targets = new[] { "Head", "Core", "LeftHand", "RightHand", "LeftFoot", "RightFoot", "Feet", "Swipe", "Step" };
        foreach (var targetId in targets)
        {
            var points = track.Samples
                .Select(s => s.Points.TryGetValue(targetId, out var p) ? p : null)
                .Where(p => p != null)
                .Cast<BeatLabTargetPoint>()
                .ToList();
            if (points.Count == 0) continue;
            var avgConfidence = points.Average(p => p.Confidence);
            // The "Pose" prefix also counts PoseWeak and PoseFusion points.
            var poseSamples = points.Count(p => p.Source.StartsWith("Pose", StringComparison.OrdinalIgnoreCase));
            var predicted = points.Count(p => p.Source.StartsWith("Predicted", StringComparison.OrdinalIgnoreCase));
            Log.Information(
                "[BEAT_LAB_POSE_TRUTH_V1] Target={Target} Samples={Samples} PoseSamples={PoseSamples} Predicted={Predicted} AvgConfidence={Confidence:0.000}",
                targetId, points.Count, poseSamples, predicted, avgConfidence);
        }
    }

    private static void EnrichV25(BeatLabTargetTrack track)
    {
        if (track.Samples.Count == 0) return;

        // The order matters. Aliases become separate points first, then each target gets
        // kinematics, then the event targets read those kinematics, and Auto comes last because it
        // ranks the event targets.
        EnsureAliases(track);

        foreach (var targetId in V25CoreTargets)
        {
            EnrichTarget(track, targetId);
        }

        DetectClapEvents(track);
        DetectStepEvents(track);
        DetectSwipeEvents(track);
        DetectCoreFlowEvents(track);
        EnsureAutoTargets(track);
    }

    private static void EnsureAliases(BeatLabTargetTrack track)
    {
        foreach (var sample in track.Samples)
        {
            if (sample.Points.TryGetValue("Core", out var core))
            {
                // Cloning breaks the shared references set in FromPose, so Belly and FeetCenter
                // get their own kinematics in EnrichTarget.
                sample.Points["Belly"] = Clone(core, "Belly", eventTag: "CoreMotion");
            }

            if (sample.Points.TryGetValue("Feet", out var feet))
            {
                sample.Points["FeetCenter"] = Clone(feet, "FeetCenter", eventTag: "FeetCenter");
            }
            // Guarantees both foot keys exist, so DetectStepEvents always has a foot to choose
            // from.
            if (!sample.Points.ContainsKey("LeftFoot")) sample.Points["LeftFoot"] = Point("LeftFoot", 0.42, 0.86, 0.10, "Fallback");
            if (!sample.Points.ContainsKey("RightFoot")) sample.Points["RightFoot"] = Point("RightFoot", 0.58, 0.86, 0.10, "Fallback");
        }
    }

    private static void EnrichTarget(BeatLabTargetTrack track, string targetId)
    {
        BeatLabTargetPoint? previous = null;
        double previousTime = 0;
        BeatLabTargetPoint? prevAcceleration = null;

        foreach (var sample in track.Samples)
        {
            if (!sample.Points.TryGetValue(targetId, out var point)) continue;

            // Clamps the time gap to [1/90, 0.35] s so that duplicate timestamps or large gaps
            // don't blow up the derivatives. The first point has zero velocity regardless of dt.
            var dt = previous == null ? SampleStepSeconds : Math.Clamp(sample.TimeSeconds - previousTime, 1.0 / 90.0, 0.35);
            // Velocity is displacement per second scaled by 0.2 and clamped to [-1, 1]. A 0.05
            // move over 1/12 s gives 0.05·12·0.2 = 0.12.
            var velocityX = previous == null ? 0 : ClampSigned((point.X - previous.X) / dt * 0.2);
            var velocityY = previous == null ? 0 : ClampSigned((point.Y - previous.Y) / dt * 0.2);
            // Acceleration is the change in velocity from the previous enriched point, scaled by
            // 0.12. Going from 0 to 0.12 over 1/12 s gives 0.12·12·0.12 ≈ 0.173.
            var accelerationX = prevAcceleration == null ? 0 : ClampSigned((velocityX - prevAcceleration.VelocityX) / dt * 0.12);
            var accelerationY = prevAcceleration == null ? 0 : ClampSigned((velocityY - prevAcceleration.VelocityY) / dt * 0.12);
            var motion = Clamp01(Math.Abs(velocityX) + Math.Abs(velocityY) + Math.Abs(accelerationX) * 0.35 + Math.Abs(accelerationY) * 0.35);
            // Impact weights vertical acceleration most heavily, so sharp up or down changes score
            // highest.
            var impact = Clamp01(Math.Abs(accelerationY) * 0.72 + Math.Abs(accelerationX) * 0.26 + motion * 0.18);

            var enriched = Clone(point, targetId, velocityX, velocityY, accelerationX, accelerationY, motion, impact);
            sample.Points[targetId] = enriched;
            prevAcceleration = enriched;
            previous = enriched;
            previousTime = sample.TimeSeconds;
        }
    }

    private static void DetectClapEvents(BeatLabTargetTrack track)
    {
        foreach (var sample in track.Samples)
        {
            if (!sample.Points.TryGetValue("LeftHand", out var left) || !sample.Points.TryGetValue("RightHand", out var right)) continue;

            var dx = left.X - right.X;
            var dy = left.Y - right.Y;
            var distance = Math.Sqrt(dx * dx + dy * dy);
            // Positive only when the hands move toward each other horizontally. Left at 0.3 moving
            // +0.1 and right at 0.7 moving -0.1 give 0.2·sign(0.4) = 0.2.
            var approachX = Math.Max(0, (left.VelocityX - right.VelocityX) * Math.Sign(right.X - left.X));
            // The distance term is full when the hands touch and zero at 0.22 apart. Confidences
            // 0.8 and 0.8, distance 0.11 and approach 0.2 give 0.64 + 0.17 + 0.068 = 0.878. Impact
            // is then 0.878·0.65 + 0.07 ≈ 0.641, so the tag is ClapHit.
            var confidence = Clamp01(((left.Confidence + right.Confidence) * 0.40) + ((1.0 - Math.Min(1.0, distance / 0.22)) * 0.34) + (approachX * 0.34));
            var impact = Clamp01((confidence * 0.65) + (approachX * 0.35));

            sample.Points["Clap"] = new BeatLabTargetPoint
            {
                TargetId = "Clap",
                X = Clamp01((left.X + right.X) * 0.5),
                Y = Clamp01((left.Y + right.Y) * 0.5),
                Confidence = confidence,
                Source = confidence > 0.24 ? "PoseFusion" : "Predicted",
                VelocityX = ClampSigned((left.VelocityX + right.VelocityX) * 0.5),
                VelocityY = ClampSigned((left.VelocityY + right.VelocityY) * 0.5),
                MotionEnergy = Clamp01(Math.Abs(left.VelocityX - right.VelocityX) + Math.Abs(left.VelocityY - right.VelocityY)),
                Impact = impact,
                IsPredicted = confidence <= 0.24,
                EventTag = impact > 0.34 ? "ClapHit" : "HandsNear"
            };
        }
    }

    private static void DetectStepEvents(BeatLabTargetTrack track)
    {
        foreach (var sample in track.Samples)
        {
            var left = sample.Points.TryGetValue("LeftFoot", out var l) ? l : null;
            var right = sample.Points.TryGetValue("RightFoot", out var r) ? r : null;
            // Picks the foot with the higher impact score, and left wins ties. The tag below names
            // LeftFootStep for anything that is not RightFoot.
            var step = BestImpact(left, right) ?? (sample.Points.TryGetValue("Feet", out var feet) ? feet : null);
            if (step == null) continue;
            sample.Points["Step"] = Clone(step, "Step", eventTag: step.TargetId == "RightFoot" ? "RightFootStep" : "LeftFootStep");
        }
    }

    private static void DetectSwipeEvents(BeatLabTargetTrack track)
    {
        foreach (var sample in track.Samples)
        {
            var left = sample.Points.TryGetValue("LeftHand", out var l) ? l : null;
            var right = sample.Points.TryGetValue("RightHand", out var r) ? r : null;
            // Picks the hand with the higher motion score and falls back to Core. Any pick other
            // than RightHand is tagged LeftHandSwipe.
            var swipe = BestMotion(left, right) ?? (sample.Points.TryGetValue("Core", out var core) ? core : null);
            if (swipe == null) continue;
            sample.Points["Swipe"] = Clone(swipe, "Swipe", eventTag: swipe.TargetId == "RightHand" ? "RightHandSwipe" : "LeftHandSwipe");
        }
    }

    private static void DetectCoreFlowEvents(BeatLabTargetTrack track)
    {
        foreach (var sample in track.Samples)
        {
            if (!sample.Points.TryGetValue("Core", out var core)) continue;
            // With motion 0.1, |vx| 0.05, |vy| 0.02 and impact 0.05, flow = 0.1 + 0.021 + 0.0084 +
            // 0.01 ≈ 0.139, which is above 0.105 and so CoreFlow. Motion becomes max(0.1, 0.100)
            // and impact stays 0.05.
            var flow = core.MotionEnergy + Math.Abs(core.VelocityX) * 0.42 + Math.Abs(core.VelocityY) * 0.42 + core.Impact * 0.20;
            var event_ = flow > 0.105 ? "CoreFlow" : "CoreMicroFlow";
            sample.Points["Core"] = Clone(core, "Core", motion: Math.Max(core.MotionEnergy, flow * 0.72), impact: Math.Max(core.Impact, flow * 0.24), eventTag: event_);
            // Belly is rebuilt from the updated Core so both carry the same motion, impact and
            // tag.
            sample.Points["Belly"] = Clone(sample.Points["Core"], "Belly", eventTag: event_);
        }
    }

    private static void EnsureAutoTargets(BeatLabTargetTrack track)
    {
        foreach (var sample in track.Samples)
        {
            // Ranks the candidates by 0.45·impact + 0.30·motion + 0.25·confidence.
            // OrderByDescending is stable, so ties keep this list order with Clap first.
            var candidates = new[] { "Clap", "Swipe", "Step", "Core", "WholeBody" }
                .Select(k => sample.Points.TryGetValue(k, out var p) ? p : null)
                .Where(p => p != null)
                .Cast<BeatLabTargetPoint>()
                .OrderByDescending(p => p.Impact * 0.45 + p.MotionEnergy * 0.30 + p.Confidence * 0.25)
                .ToList();
            if (candidates.Count > 0) sample.Points["Auto"] = Clone(candidates[0], "Auto", eventTag: candidates[0].EventTag);
        }
    }

    private static BeatLabTargetPoint? BestImpact(BeatLabTargetPoint? a, BeatLabTargetPoint? b)
    {
        double Score(BeatLabTargetPoint p) => p.Impact * 0.62 + p.MotionEnergy * 0.24 + p.Confidence * 0.14;
        if (a == null) return b;
        if (b == null) return a;
        // Ties return a, so the first argument wins an equal score.
        return Score(b) > Score(a) ? b : a;
    }

    private static BeatLabTargetPoint? BestMotion(BeatLabTargetPoint? a, BeatLabTargetPoint? b)
    {
        double Score(BeatLabTargetPoint p) => p.MotionEnergy * 0.52 + Math.Abs(p.VelocityX) * 0.22 + p.Confidence * 0.26;
        if (a == null) return b;
        if (b == null) return a;
        return Score(b) > Score(a) ? b : a;
    }

    /// <summary>
    /// Any override left null keeps the source point's value. EventTag is replaced only by a
    /// non-blank tag, and every value is re-clamped.
    /// </summary>
    private static BeatLabTargetPoint Clone(BeatLabTargetPoint p, string targetId, double? vx = null, double? vy = null, double? ax = null, double? ay = null, double? motion = null, double? impact = null, string? eventTag = null)
    {
        return new BeatLabTargetPoint
        {
            TargetId = targetId,
            X = Clamp01(p.X),
            Y = Clamp01(p.Y),
            Confidence = Clamp01(p.Confidence),
            Source = p.Source,
            VelocityX = ClampSigned(vx ?? p.VelocityX),
            VelocityY = ClampSigned(vy ?? p.VelocityY),
            AccelerationX = ClampSigned(ax ?? p.AccelerationX),
            AccelerationY = ClampSigned(ay ?? p.AccelerationY),
            MotionEnergy = Clamp01(motion ?? p.MotionEnergy),
            Impact = Clamp01(impact ?? p.Impact),
            IsPredicted = p.IsPredicted,
            EventTag = string.IsNullOrWhiteSpace(eventTag) ? p.EventTag : eventTag
        };
    }

    private static double ClampSigned(double value)
    {
        // Non-finite values become 0 here, not the 0.5 that Clamp01 uses, because these are signed
        // rates.
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
        return Math.Clamp(value, -1, 1);
    }
}
