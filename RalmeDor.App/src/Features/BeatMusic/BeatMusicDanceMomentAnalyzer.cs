/*
 * Finds dance-move moments inside a time window of a video and returns them as scored,
 * kind-labelled BeatMusicDanceMoment records. AnalyzeWindow resolves the input to a parent source
 * or a list of parent segments and checks a process-wide cache guarded by a lock. On a miss it
 * calls AnalyzeCore, which samples per-zone frame-difference motion, first through a GPU sampler
 * and then through OpenCV VideoCapture, and turns motion peaks into moments via Classify and
 * Moment. Those zone moments are fused with pose-based moments, demoted by a per-source
 * foot-visibility gate and thinned by SelectDiverseMoments. Cached and fresh results are published
 * to the shared target-evidence registry; a missing source, a sampling exception or fewer than
 * eight samples yields four spread-out fallback moments instead.
 */
using System.IO;
using System.Globalization;
using RalmeDor.App.Features.BeatMusic.GpuAnalysis;
using RalmeDor.App.Features.MediaEvidence;
using RalmeDor.App.Features.MediaEvidence.Adapters;
using RalmeDor.Core.Media;
using RalmeDor.Core.Media.Evidence;
using OpenCvSharp;
using Serilog;
using RalmeDor.Core.Diagnostics;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Stateless apart from Cache, so every entry point is static and concurrent callers share the same
/// cached results.
/// </summary>
internal static class BeatMusicDanceMomentAnalyzer
{
    /// <summary>
    /// Results keyed by window key (or a "segments|" key), compared case-insensitively so paths
    /// differing only in letter case share an entry; the dictionary itself is the lock object, and
    /// the shown code adds entries but never removes them.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<BeatMusicDanceMoment>> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicDanceMomentAnalyzer));
    /// <summary>
    /// Upper size bound for the temporary copy made when VideoCapture cannot open the original
    /// path: 650 × 1024 × 1024 bytes, which is 650 MiB.
    /// </summary>
    private const long MaxTempCaptureCopyBytes = 650L * 1024L * 1024L;

    /// <summary>
    /// Treats the whole clip as one window starting at source time 0.
    /// </summary>
    public static IReadOnlyList<BeatMusicDanceMoment> Analyze(string videoPath, double durationSeconds)
    {
        return AnalyzeWindow(videoPath, 0, durationSeconds);
    }

    /// <summary>
    /// Returns moments for windowDurationSeconds of video starting at sourceStartSeconds, where
    /// moment times are relative to the window start rather than the source file.
    /// </summary>
    public static IReadOnlyList<BeatMusicDanceMoment> AnalyzeWindow(string videoPath, double sourceStartSeconds, double windowDurationSeconds)
    {
        // A missing or blank path short-circuits to fallback moments, which are neither cached nor
        // published.
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            return BuildFallbackMoments(windowDurationSeconds, "Missing video source");
        }

        // Negative starts clamp to 0 and durations below half a second are raised to 0.5, so a
        // zero or negative window still produces a usable sampling range.
        double normalizedSourceStart = Math.Max(0, sourceStartSeconds);
        double normalizedDuration = Math.Max(0.5, windowDurationSeconds);
        string sourcePath = videoPath;
        // When the path is an alias stitched from more than one parent segment, each parent range
        // is analysed separately and remapped onto the child timeline.
        if (BeatAnalysisSourceIdentityV1.TryResolveAnalysisSegments(
                videoPath,
                out IReadOnlyList<BeatAnalysisSourceIdentityV1.SourceAliasSegment> segments,
                out double derivedDuration,
                out _) &&
            segments.Count > 1)
        {
            // The alias-derived duration wins only when it exceeds 0.25 s; otherwise the caller's
            // normalised duration is used.
            return AnalyzeSegmentMappedWindow(videoPath, segments, derivedDuration > 0.25 ? derivedDuration : normalizedDuration);
        }

        // A single-parent alias replaces both the path and the start, so the analysis reads the
        // parent file at its offset instead of the child file.
        if (BeatAnalysisSourceIdentityV1.TryResolveAnalysisSource(
                videoPath,
                out string parentPath,
                out double parentStart,
                out double derivedDurationSingle,
                out _))
        {
            // Duration is only overridden when the derived value is above 0.25 s, matching the
            // multi-segment rule.
            sourcePath = parentPath;
            normalizedSourceStart = parentStart;
            if (derivedDurationSingle > 0.25)
            {
                normalizedDuration = derivedDurationSingle;
            }
        }

        // The key is built from the resolved parent path, so a child alias and a direct request
        // for the same parent range hit the same cache entry.
        string cacheKey = BeatAnalysisSourceIdentityV1.BuildWindowKey(sourcePath, normalizedSourceStart, normalizedDuration);
        // The lock covers only the lookup and the store; AnalyzeCore runs outside it so a slow
        // video decode does not block other callers.
        lock (Cache)
        {
            if (Cache.TryGetValue(cacheKey, out IReadOnlyList<BeatMusicDanceMoment>? cached))
            {
                // A cache hit re-publishes evidence under the caller's videoPath so the registry
                // sees this path even when another alias filled the cache.
                PublishSharedTargetEvidence(videoPath, normalizedSourceStart, normalizedDuration, cached);
                return cached;
            }
        }

        IReadOnlyList<BeatMusicDanceMoment> moments = AnalyzeCore(sourcePath, normalizedSourceStart, normalizedDuration);
        lock (Cache)
        {
            // The indexer overwrites any entry written meanwhile by another thread for the same
            // key.
            Cache[cacheKey] = moments;
        }

        // Fresh results are published under the resolved source path and start.
        PublishSharedTargetEvidence(sourcePath, normalizedSourceStart, normalizedDuration, moments);

        // Throttled log under a fixed key, with the file name only and a kind histogram from
        // BuildMix.
        ObvovoLogThrottle.Information(
            Log,
            "BEAT_DANCE_MOMENT_ANALYZER_OK",
            "[BEAT_DANCE_MOMENT_ANALYZER_OK] Source={Source} SourceStart={SourceStart:0.000} Duration={Duration:0.000} Moments={Moments} Mix={Mix}",
            Path.GetFileName(sourcePath),
            normalizedSourceStart,
            normalizedDuration,
            moments.Count,
            BuildMix(moments));
        return moments;
    }

    /// <summary>
    /// Analyses each parent segment on its own, shifts its moment times into the child timeline,
    /// then selects a diverse set across the whole child duration and caches that set.
    /// </summary>
    private static IReadOnlyList<BeatMusicDanceMoment> AnalyzeSegmentMappedWindow(
        string childPath,
        IReadOnlyList<BeatAnalysisSourceIdentityV1.SourceAliasSegment> segments,
        double duration)
    {
        // The key joins every segment's parent window key with its child start at three decimals
        // using invariant culture, so the same segment layout maps to one entry regardless of the
        // current locale.
        string cacheKey = "segments|" + string.Join("|", segments.Select(x => BeatAnalysisSourceIdentityV1.BuildWindowKey(x.ParentPath, x.ParentStartSeconds, x.DurationSeconds) + "=>" + x.ChildStartSeconds.ToString("0.000", CultureInfo.InvariantCulture)));
        lock (Cache)
        {
            if (Cache.TryGetValue(cacheKey, out IReadOnlyList<BeatMusicDanceMoment>? cached))
            {
                // Child-level evidence starts at 0 because mapped times are already on the child
                // timeline.
                PublishSharedTargetEvidence(childPath, 0, duration, cached);
                return cached;
            }
        }

        List<BeatMusicDanceMoment> mapped = new();
        // Segments are processed in child order so the combined list is built in roughly rising
        // time before the final sort.
        foreach (BeatAnalysisSourceIdentityV1.SourceAliasSegment segment in segments.OrderBy(x => x.ChildStartSeconds))
        {
            // AnalyzeCore is called directly, so per-segment results are not stored under their
            // own window keys.
            IReadOnlyList<BeatMusicDanceMoment> parentMoments = AnalyzeCore(segment.ParentPath, segment.ParentStartSeconds, segment.DurationSeconds);
            // Times are clamped to the segment length before the shift: with ChildStartSeconds 10
            // and DurationSeconds 4, a parent moment at 2.5 s maps to 12.5 s and one at 5 s is
            // clamped to 4 and maps to 14 s.
            mapped.AddRange(parentMoments.Select(m => m with
            {
                TimeSeconds = Math.Round(segment.ChildStartSeconds + Math.Clamp(m.TimeSeconds, 0, segment.DurationSeconds), 3),
                Reason = m.Reason + " | ParentSegment=" + segment.Ordinal,
            }));
        }

        // SelectDiverseMoments drops fallback-backed moments, so a child whose segments all fell
        // back can come out empty here.
        List<BeatMusicDanceMoment> cachedMoments = SelectDiverseMoments(mapped.OrderBy(x => x.TimeSeconds).ToList(), duration).ToList();
        if (cachedMoments.Count == 0)
        {
            // Empty selection recovers by taking the 16 highest-coolness mapped moments, fallback
            // ones included, put back into time order.
            cachedMoments = mapped.OrderByDescending(x => x.EffectiveCoolness).Take(16).OrderBy(x => x.TimeSeconds).ToList();
        }

        lock (Cache)
        {
            Cache[cacheKey] = cachedMoments;
        }
        PublishSharedTargetEvidence(childPath, 0, duration, cachedMoments);
        Log.Information(
            "[BEAT_ANALYSIS_MULTI_WINDOW_PARENT_REUSE_V3] Child={Child} Segments={Segments} Duration={Duration:0.000} Moments={Moments} Mix={Mix}",
            Path.GetFileName(childPath),
            segments.Count,
            duration,
            cachedMoments.Count,
            BuildMix(cachedMoments));
        return cachedMoments;
    }

    /// <summary>
    /// Converts moments into a target-evidence profile and publishes it under the "BeatDance"
    /// channel for this path and window.
    /// </summary>
    private static void PublishSharedTargetEvidence(
        string videoPath,
        double sourceStart,
        double duration,
        IReadOnlyList<BeatMusicDanceMoment> moments)
    {
        try
        {
            MediaTargetEvidenceProfile profile = BeatDanceTargetEvidenceAdapter.FromMoments(videoPath, sourceStart, duration, moments);
            SharedTargetEvidenceRegistry.Publish("BeatDance", videoPath, sourceStart, duration, profile);
        }
        catch (Exception ex)
        {
            ObvovoLogThrottle.Warning(
                Log,
                ex,
                "BEAT_DANCE_SHARED_TARGET_BRIDGE_FAIL",
                "[BEAT_DANCE_SHARED_TARGET_BRIDGE_FAIL] Source={Source}",
                Path.GetFileName(videoPath));
        }
    }

    /// <summary>
    /// Samples motion for one window, then builds zone moments, fuses them with pose moments and
    /// returns a diverse subset, stepping down to fallback moments when data is missing or too
    /// sparse.
    /// </summary>
    private static IReadOnlyList<BeatMusicDanceMoment> AnalyzeCore(string videoPath, double sourceStart, double duration)
    {
        List<DanceMotionSample> samples = new();
        try
        {
            // When the real source length is known, the window is pulled back inside it: with a 10
            // s source, a start of 12 s becomes 9.8 s and the duration becomes max(0.5, 0.2) = 0.5
            // s.
            double sourceDurationSeconds = BeatMusicFlowModeService.ResolveVideoDurationSeconds(videoPath);
            if (sourceDurationSeconds > 0.35)
            {
                sourceStart = Math.Min(sourceStart, Math.Max(0, sourceDurationSeconds - 0.2));
                duration = Math.Min(duration, Math.Max(0.5, sourceDurationSeconds - sourceStart));
            }

            // The GPU sampler is tried first; the OpenCV path runs only when it is disabled, fails
            // or returns fewer than eight samples.
            if (!TryReadGpuSamples(videoPath, sourceStart, duration, samples))
            {
                using VideoCapture capture = TryOpenVideoCapture(videoPath, out string tempCapturePath);
                try
                {
                    if (!capture.IsOpened())
                    {
                        // An unopened capture means both the direct and the copied path failed.
                        return BuildFallbackMoments(duration, "VideoCapture could not open");
                    }

                    ReadSamples(capture, videoPath, sourceStart, duration, samples);
                }
                finally
                {
                    capture.Dispose();
                    TryDeleteTempCaptureCopy(tempCapturePath);
                }
            }
        }
        catch (Exception ex)
        {
            ObvovoLogThrottle.Warning(
                Log,
                ex,
                "BEAT_DANCE_MOMENT_ANALYZER_FAIL",
                "[BEAT_DANCE_MOMENT_ANALYZER_FAIL] Source={Source}",
                Path.GetFileName(videoPath));
            return BuildFallbackMoments(duration, "Analyzer exception fallback");
        }

        // Fewer than eight samples is treated as unusable, since peak detection compares each
        // sample with its neighbours and uses the window mean and spread.
        if (samples.Count < 8)
        {
            return BuildFallbackMoments(duration, "Too few motion samples");
        }

        // The source profile decides whether foot moments are believable for this window; it is
        // applied to zone, pose and fused moments alike.
        BeatMusicDanceSourceProfile profile = BeatMusicDanceSourceProfiler.AnalyzeWindow(videoPath, sourceStart, duration);
        List<BeatMusicDanceMoment> rawMoments = BuildRawMoments(samples)
            .Select(m => ApplySourceProfileGate(m, profile))
            .ToList();
        List<BeatMusicDanceMoment> poseMoments = BeatMusicPoseChoreoAnalyzer.AnalyzeWindow(videoPath, sourceStart, duration)
            .Select(m => ApplySourceProfileGate(m, profile))
            .ToList();
        // The gate runs again after fusion because fused output may carry foot kinds or the Feet
        // region even when both inputs were gated.
        List<BeatMusicDanceMoment> fusedMoments = SelectDiverseMoments(
            BeatMusicCoolMoveFusionV1.Fuse(videoPath, rawMoments, poseMoments, duration)
                .Select(m => ApplySourceProfileGate(m, profile))
                .ToList(),
            duration).ToList();
        // Fused moments are preferred; the raw zone moments are used only when fusion plus
        // selection leaves nothing.
        if (fusedMoments.Count > 0)
        {
            return fusedMoments;
        }

        List<BeatMusicDanceMoment> moments = SelectDiverseMoments(rawMoments, duration).ToList();
        return moments.Count > 0 ? moments : BuildFallbackMoments(duration, "No reliable dance moment peaks");
    }

    /// <summary>
    /// Yields one classified moment per sample that is a local peak or has any zone above the
    /// adaptive threshold, and is not too weak overall.
    /// </summary>
    private static IEnumerable<BeatMusicDanceMoment> BuildRawMoments(IReadOnlyList<DanceMotionSample> samples)
    {
        double avg = samples.Average(x => x.Total);
        double std = Math.Sqrt(samples.Average(x => Math.Pow(x.Total - avg, 2)));
        // Threshold is the mean plus a fifth of the standard deviation, clamped to 0.05–0.54: mean
        // 0.10 and deviation 0.15 give 0.13, and samples below 0.13 × 0.72 = 0.0936 total are
        // skipped.
        double threshold = Math.Clamp(avg + std * 0.20, 0.050, 0.54);

        // The first and last samples are skipped because a peak needs a neighbour on both sides.
        for (int i = 1; i < samples.Count - 1; i++)
        {
            DanceMotionSample s = samples[i];
            bool localPeak = s.Total >= samples[i - 1].Total && s.Total >= samples[i + 1].Total;
            bool zonePeak = s.Feet > threshold || s.Core > threshold || s.Hips > threshold || s.Upper > threshold || s.Center > threshold;
            // A zone over the threshold can qualify a sample that is not a local peak, but a weak
            // total rejects it either way.
            if (!(localPeak || zonePeak) || s.Total < threshold * 0.72)
            {
                continue;
            }

            yield return Classify(samples, i, threshold);
        }
    }

    /// <summary>
    /// Picks a move kind by testing rules in a fixed order where the first match wins, so
    /// reordering the blocks changes which kind a sample gets.
    /// </summary>
    private static BeatMusicDanceMoment Classify(IReadOnlyList<DanceMotionSample> samples, int index, double threshold)
    {
        DanceMotionSample sample = samples[index];
        DanceMotionSample prev = samples[Math.Max(0, index - 1)];
        DanceMotionSample next = samples[Math.Min(samples.Count - 1, index + 1)];

        double handAsym = Math.Abs(sample.Left - sample.Right);
        double hipAsym = Math.Abs(sample.HipLeft - sample.HipRight);
        // Direction is right-half minus left-half motion, clamped to −1..1; positive means more
        // motion on the right.
        double center = Math.Clamp(sample.Right - sample.Left, -1, 1);
        // Sums how far lower-body motion rises above each neighbour, so only a spike against both
        // sides gives a large vertical impulse.
        double lowerDelta = Math.Max(0, sample.Lower - prev.Lower) + Math.Max(0, sample.Lower - next.Lower);
        double rhythmNear = Math.Min(prev.Total, next.Total);
        // Rhythm rewards a peak whose weaker neighbour is also active: neighbours 0.2 and 0.3 with
        // total 0.4 give (0.2 + 0.4) × 0.62 = 0.372.
        double rhythm = Math.Clamp((rhythmNear + sample.Total) * 0.62, 0.0, 1.0);
        double confidence = Math.Clamp(0.26 + sample.Total * 0.74, 0.0, 1.0);
        double peakZone = Math.Max(Math.Max(sample.Upper, sample.Center), Math.Max(sample.Hips, Math.Max(sample.Core, Math.Max(sample.Lower, sample.Feet))));
        // Strength grows with how far the total exceeds the threshold plus the strongest zone:
        // total 0.30, threshold 0.13 and peak zone 0.40 give 0.30 + 0.1836 + 0.12 = 0.6036.
        double strength = Math.Clamp(0.30 + (sample.Total - threshold) * 1.08 + peakZone * 0.30, 0.0, 0.98);
        // Flash risk damps strength and caps it at 0.72: the 0.6036 example with risk 0.5 becomes
        // 0.6036 × 0.76 ≈ 0.459.
        if (sample.GlobalFlashRisk > 0.0)
        {
            strength = Math.Clamp(strength * (1.0 - sample.GlobalFlashRisk * 0.48), 0.0, 0.72);
        }

        // Foot kinds are chosen first, and only with the strict visible-foot proof, so dominant
        // lower-frame motion without that proof cannot become a step here.
        if (HasTrueFootworkZoneProof(sample, threshold, lowerDelta))
        {
            BeatMusicDanceMoveKind footworkKind = lowerDelta > 0.12 || sample.FeetReliability >= 0.62
                ? BeatMusicDanceMoveKind.StepHit
                : BeatMusicDanceMoveKind.Bounce;
            return Moment(
                sample,
                confidence + 0.040,
                strength + 0.070,
                footworkKind,
                "feet/floor impact confirmed by visible-foot proof gate",
                BeatMusicDanceTargetRegion.Feet,
                center,
                lowerDelta,
                rhythm + 0.040);
        }

        // Clap needs hand reliability, upper motion that matches or outweighs the lower zone, and
        // nearly equal left and right motion, since a clap moves both sides together.
        if (sample.HandReliability >= 0.34 &&
            sample.Upper > threshold * 0.78 &&
            sample.Upper > sample.Lower * 0.82 &&
            handAsym < 0.24)
        {
            return Moment(sample, confidence + 0.050, strength + 0.050, BeatMusicDanceMoveKind.ClapHit, "hand/clap impulse confirmed by upper-side motion", BeatMusicDanceTargetRegion.Arms, center, lowerDelta, rhythm + 0.030);
        }

        // Hip swing needs hip motion at least near upper and feet motion, plus a clear left/right
        // hip imbalance of 0.075 or more.
        if (sample.Hips > sample.Upper * 0.92 &&
            sample.Hips > sample.Feet * 0.82 &&
            hipAsym >= 0.075)
        {
            return Moment(sample, confidence + 0.040, strength + 0.070, BeatMusicDanceMoveKind.HipSwing, "hip/core side swing", BeatMusicDanceTargetRegion.Hips, center, lowerDelta, rhythm);
        }

        // Hip circle is the symmetric counterpart: strong core, active neighbours and a hip
        // imbalance under 0.15.
        if (sample.Core > threshold * 0.92 &&
            rhythmNear > threshold * 0.62 &&
            hipAsym < 0.15 &&
            sample.Feet < sample.Core * 1.25)
        {
            return Moment(sample, confidence, strength + 0.040, BeatMusicDanceMoveKind.HipCircle, "round hip/core motion", BeatMusicDanceTargetRegion.Core, center, lowerDelta, rhythm + 0.060);
        }

        if (sample.Center > sample.Upper * 0.78 &&
            sample.Core > sample.Feet * 0.72 &&
            sample.Upper > threshold * 0.48)
        {
            return Moment(sample, confidence * 0.98, strength, BeatMusicDanceMoveKind.BodyRoll, "body roll / torso wave", BeatMusicDanceTargetRegion.Core, center, lowerDelta, rhythm);
        }

        // Bounce without full foot proof still needs a sharp lower spike, visible lower motion and
        // a total just above the threshold; foot reliability only picks between the Feet and
        // LowerBody regions.
        if (lowerDelta > 0.16 &&
            sample.Lower > 0.16 &&
            sample.Total > threshold * 1.02)
        {
            BeatMusicDanceTargetRegion bounceRegion = sample.FeetReliability >= 0.26
                ? BeatMusicDanceTargetRegion.Feet
                : BeatMusicDanceTargetRegion.LowerBody;
            return Moment(sample, confidence + 0.040, strength, BeatMusicDanceMoveKind.Bounce, "vertical bounce / floor impact", bounceRegion, center, lowerDelta, rhythm);
        }

        // Lower-dominant motion that failed the foot proof is relabelled as a hip or body move and
        // placed on the Hips region with slightly reduced confidence.
        if (sample.Lower > sample.Upper * 1.08 &&
            sample.Lower > sample.Center * 0.90)
        {
            if (HasTrueFootworkZoneProof(sample, threshold, lowerDelta))
            {
                return Moment(sample, confidence, strength, BeatMusicDanceMoveKind.FootworkShuffle, "visible-foot rhythm / footwork energy", BeatMusicDanceTargetRegion.Feet, center, lowerDelta, rhythm);
            }

            BeatMusicDanceMoveKind lowerFallbackKind = sample.Hips >= sample.Core * 0.84
                ? BeatMusicDanceMoveKind.HipSwing
                : BeatMusicDanceMoveKind.BodyRoll;
            return Moment(sample, confidence * 0.96, strength, lowerFallbackKind, "lower-zone motion demoted to hip/core body shift; no visible-foot proof", BeatMusicDanceTargetRegion.Hips, center, lowerDelta, rhythm);
        }

        // Arm wave is the asymmetric arm case, in contrast to the symmetric clap rule above.
        if (sample.HandReliability >= 0.28 &&
            sample.Upper > sample.Center * 0.80 &&
            handAsym >= 0.09)
        {
            return Moment(sample, confidence, strength, BeatMusicDanceMoveKind.ArmWave, "directional arm sweep / side motion", BeatMusicDanceTargetRegion.Arms, center, lowerDelta, rhythm);
        }

        // When the mid-body zone leads both upper and lower zones with some left/right imbalance,
        // the motion is labelled as a turn over the full frame.
        if (sample.Center > sample.Upper * 0.82 &&
            sample.Center > sample.Lower * 0.82 &&
            handAsym >= 0.070)
        {
            return Moment(sample, confidence * 0.92, strength, BeatMusicDanceMoveKind.SpinTurn, "body turn / rotation-like motion", BeatMusicDanceTargetRegion.FullFrame, center, lowerDelta, rhythm);
        }

        if (handAsym >= 0.20 && sample.Total > threshold * 0.86)
        {
            return Moment(sample, confidence * 0.90, strength, BeatMusicDanceMoveKind.DirectionChange, "sharp left/right direction change", BeatMusicDanceTargetRegion.FullFrame, center, lowerDelta, rhythm);
        }

        // Strong whole-frame flashes that matched no rule above are kept as low-confidence
        // LowMotion with strength capped at 0.38.
        if (sample.GlobalFlashRisk >= 0.58)
        {
            return Moment(sample, confidence * 0.44, Math.Min(strength, 0.38), BeatMusicDanceMoveKind.LowMotion, "global flash/light change downgraded", BeatMusicDanceTargetRegion.FullFrame, center, lowerDelta, rhythm);
        }

        // Very small totals or upper-heavy motion become PosePulse with confidence cut to 62
        // percent and strength capped at 0.50.
        if (sample.Total < 0.130 || sample.Upper > sample.Lower * 1.24)
        {
            return Moment(sample, confidence * 0.62, Math.Min(strength, 0.50), BeatMusicDanceMoveKind.PosePulse, "minor pose / upper movement only", BeatMusicDanceTargetRegion.UpperBody, center, lowerDelta, rhythm);
        }

        return Moment(sample, confidence * 0.72, Math.Min(strength, 0.62), BeatMusicDanceMoveKind.LowMotion, "small motion accent", BeatMusicDanceTargetRegion.FullFrame, center, lowerDelta, rhythm);
    }

    /// <summary>
    /// Packs a classified sample into a moment record, deriving readability, peak quality and
    /// coolness from the supplied scores and the sample's zone values.
    /// </summary>
    private static BeatMusicDanceMoment Moment(
        DanceMotionSample sample,
        double confidence,
        double strength,
        BeatMusicDanceMoveKind kind,
        string reason,
        BeatMusicDanceTargetRegion region,
        double directionX,
        double verticalImpulse,
        double rhythm)
    {
        // Strength and confidence are clamped to 0..1 when stored, since callers add small bonuses
        // that can push them past 1.
        var moment = new BeatMusicDanceMoment(sample.TimeSeconds, Math.Clamp(strength, 0, 1), Math.Clamp(confidence, 0, 1), kind, reason, sample.Upper, sample.Center, sample.Lower, sample.Left, sample.Right)
        {
            CoreMotion = Math.Max(sample.Core, sample.Hips),
            FeetMotion = sample.Feet,
            DirectionX = Math.Clamp(directionX, -1, 1),
            VerticalImpulse = Math.Clamp(verticalImpulse, 0, 1),
            RhythmScore = Math.Clamp(rhythm, 0, 1),
            FlashRisk = sample.GlobalFlashRisk,
            RaisedArmsRisk = sample.RaisedArmsRisk,
            FeetReliability = sample.FeetReliability,
            HandReliability = sample.HandReliability,
            MotionCentroidX = sample.MotionCentroidX,
            MotionCentroidY = sample.MotionCentroidY,
            TargetRegion = region,
            PeakSource = BeatMusicMovePeakSource.Zone,
            AnchorTargetId = ResolveZoneAnchor(kind, region),
            PeakQuality = Math.Clamp(confidence * 0.62 + strength * 0.24 + rhythm * 0.14, 0, 1),
            PoseConfidence = 0,
            MotionReadability = Math.Clamp(zoneMaxReadability(sample) * 0.72 + confidence * 0.28, 0, 1),
        };
        // Coolness is a weighted sum: strength 0.6, confidence 0.7 and rhythm 0.5 give 0.18 +
        // 0.252 + 0.11 = 0.542, and a ClapHit adds 0.07 for 0.612.
        double raw = strength * 0.30 + confidence * 0.36 + rhythm * 0.22;
        moment.CoolnessScore = Math.Clamp(raw + (kind is BeatMusicDanceMoveKind.ClapHit or BeatMusicDanceMoveKind.HipSwing or BeatMusicDanceMoveKind.StepHit ? 0.07 : 0), 0, 1);
        moment.MovePhase = BeatMusicMovePhase.Peak;
        return moment;
    }

    /// <summary>
    /// Greedy pick of up to 16 moments by a blended score, limiting minor moves, repeats of one
    /// kind and near-simultaneous moments, then returned in time order.
    /// </summary>
    private static IEnumerable<BeatMusicDanceMoment> SelectDiverseMoments(IReadOnlyList<BeatMusicDanceMoment> raw, double duration)
    {
        // Minimum spacing is a sixteenth of the window clamped to 0.32–0.64 s: 8 s gives 0.5 s, 3
        // s gives 0.32 s and 16 s gives 0.64 s.
        double minGap = Math.Clamp(duration / 16.0, 0.32, 0.64);
        List<BeatMusicDanceMoment> selected = new();
        // Ranking weights coolness most: coolness 0.6, confidence 0.7, rhythm 0.5 and readability
        // 0.4 score 0.336 + 0.168 + 0.06 + 0.032 = 0.596.
        foreach (BeatMusicDanceMoment moment in raw.OrderByDescending(x => x.EffectiveCoolness * 0.56 + x.Confidence * 0.24 + x.RhythmScore * 0.12 + x.MotionReadability * 0.08))
        {
            if (moment.IsFallbackBacked)
            {
                continue;
            }
            // Minor moves are accepted only while fewer than two moments are selected, so they
            // fill in for sparse windows but not busy ones.
            if (moment.IsMinorMove && selected.Count >= 2)
            {
                continue;
            }
            int sameKindCount = selected.Count(x => x.Kind == moment.Kind);
            // Kinds the motion library marks fast-repeatable may appear four times; other kinds
            // three.
            int maxSameKind = BeatMusicDanceMotionLibrary.Resolve(moment.Kind).IsFastRepeatable ? 4 : 3;
            if (sameKindCount >= maxSameKind)
            {
                continue;
            }
            // The spacing test looks only at the candidate's kind, so a fast-repeatable candidate
            // may sit close to anything already chosen.
            if (selected.Any(x => Math.Abs(x.TimeSeconds - moment.TimeSeconds) < minGap && !BeatMusicDanceMotionLibrary.Resolve(moment.Kind).IsFastRepeatable))
            {
                continue;
            }

            selected.Add(moment);
            if (selected.Count >= 16)
            {
                break;
            }
        }

        // Selection order follows the score, so the result is re-sorted by time for callers.
        return selected.OrderBy(x => x.TimeSeconds);
    }

    /// <summary>
    /// Four placeholder moments at fixed fractions of the window, with durations under 3 s raised
    /// to 3: a 10 s window gives 2.0, 4.3, 6.9 and 8.7 s, and a 1 s window gives 0.6, 1.29, 2.07
    /// and 2.61 s.
    /// </summary>
    private static IReadOnlyList<BeatMusicDanceMoment> BuildFallbackMoments(double duration, string reason)
    {
        duration = Math.Max(3.0, duration);
        return
        [
            BuildFallbackMoment(duration * 0.20, 0.46, 0.34, reason),
            BuildFallbackMoment(duration * 0.43, 0.56, 0.40, reason),
            BuildFallbackMoment(duration * 0.69, 0.50, 0.36, reason),
            BuildFallbackMoment(duration * 0.87, 0.52, 0.38, reason)
        ];
    }

    /// <summary>
    /// Coolness is kept low and capped at 0.34 so real moments outrank fallbacks: strength 0.46
    /// with confidence 0.34 gives 0.092 + 0.0612 ≈ 0.153.
    /// </summary>
    private static BeatMusicDanceMoment BuildFallbackMoment(double time, double strength, double confidence, string reason)
    {
        return new BeatMusicDanceMoment(
            Math.Round(time, 3),
            strength,
            confidence,
            BeatMusicDanceMoveKind.Fallback,
            reason,
            0, 0, 0, 0, 0)
        {
            PeakSource = BeatMusicMovePeakSource.Fallback,
            AnchorTargetId = "Auto",
            PeakQuality = 0,
            MotionReadability = 0,
            CoolnessScore = Math.Clamp(strength * 0.20 + confidence * 0.18, 0, 0.34),
            MovePhase = BeatMusicMovePhase.Unknown,
        };
    }

    /// <summary>
    /// The move kind decides the anchor first; the region is consulted only for kinds not listed,
    /// such as SpinTurn or LowMotion.
    /// </summary>
    private static string ResolveZoneAnchor(BeatMusicDanceMoveKind kind, BeatMusicDanceTargetRegion region)
    {
        if (kind == BeatMusicDanceMoveKind.ClapHit)
        {
            return "Clap";
        }
        if (kind == BeatMusicDanceMoveKind.ArmWave)
        {
            return "Swipe";
        }
        if (kind == BeatMusicDanceMoveKind.FootworkShuffle ||
            kind == BeatMusicDanceMoveKind.StepHit ||
            kind == BeatMusicDanceMoveKind.Bounce)
        {
            return "Feet";
        }
        if (kind == BeatMusicDanceMoveKind.HipCircle ||
            kind == BeatMusicDanceMoveKind.HipSwing ||
            kind == BeatMusicDanceMoveKind.BodyRoll ||
            kind == BeatMusicDanceMoveKind.PosePulse ||
            kind == BeatMusicDanceMoveKind.DirectionChange)
        {
            return "Core";
        }

        return region switch
        {
            BeatMusicDanceTargetRegion.UpperBody => "Swipe",
            BeatMusicDanceTargetRegion.Arms => "Swipe",
            BeatMusicDanceTargetRegion.Core => "Core",
            BeatMusicDanceTargetRegion.Hips => "Core",
            BeatMusicDanceTargetRegion.LowerBody => "Feet",
            BeatMusicDanceTargetRegion.Feet => "Feet",
            BeatMusicDanceTargetRegion.Background => "Background",
            _ => "Auto",
        };
    }

    /// <summary>
    /// Largest of the six vertical zones, used as a readability base so motion in a single zone
    /// still counts fully.
    /// </summary>
    private static double zoneMaxReadability(DanceMotionSample s)
    {
        return Math.Clamp(Math.Max(s.Upper, Math.Max(s.Center, Math.Max(s.Hips, Math.Max(s.Core, Math.Max(s.Lower, s.Feet))))), 0, 1);
    }

    /// <summary>
    /// Kind histogram for log lines, most frequent first, for example "StepHit:3,ClapHit:2".
    /// </summary>
    private static string BuildMix(IReadOnlyList<BeatMusicDanceMoment> moments)
    {
        return string.Join(",", moments
            .GroupBy(x => x.Kind)
            .OrderByDescending(x => x.Count())
            .Select(x => $"{x.Key}:{x.Count()}"));
    }

    /// <summary>
    /// Leaves non-foot moments and sources that allow footwork untouched; otherwise rewrites a foot
    /// moment as a core move with capped confidence and peak quality.
    /// </summary>
    private static BeatMusicDanceMoment ApplySourceProfileGate(BeatMusicDanceMoment moment, BeatMusicDanceSourceProfile profile)
    {
        if (!IsFootMoment(moment) || profile.FootworkAllowed)
        {
            return moment;
        }

        // A strong vertical impulse (0.18 or more) becomes PosePulse, core motion of at least 72
        // percent of feet motion becomes HipSwing, and anything else becomes BodyRoll.
        BeatMusicDanceMoveKind fallbackKind = moment.VerticalImpulse >= 0.18
            ? BeatMusicDanceMoveKind.PosePulse
            : moment.CoreMotion >= moment.FeetMotion * 0.72
                ? BeatMusicDanceMoveKind.HipSwing
                : BeatMusicDanceMoveKind.BodyRoll;
        return moment with
        {
            Kind = fallbackKind,
            TargetRegion = BeatMusicDanceTargetRegion.Core,
            AnchorTargetId = "Core",
            Confidence = Math.Min(moment.Confidence, 0.68),
            PeakQuality = Math.Min(moment.PeakQuality, 0.64),
            Reason = moment.Reason + " | FootVisibilityGate: demoted false footwork; " + profile.Summary,
        };
    }

    /// <summary>
    /// A moment counts as footwork by its kind or by its Feet region, so non-foot kinds aimed at
    /// the feet are gated too.
    /// </summary>
    private static bool IsFootMoment(BeatMusicDanceMoment moment)
    {
        return moment.Kind is BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.StepHit or BeatMusicDanceMoveKind.Bounce
            || moment.TargetRegion is BeatMusicDanceTargetRegion.Feet;
    }

    /// <summary>
    /// Requires reliable, low-in-frame foot motion that beats the threshold and clearly outweighs
    /// core and hips, plus either a vertical spike or a left/right foot imbalance.
    /// </summary>
    private static bool HasTrueFootworkZoneProof(DanceMotionSample s, double threshold, double verticalImpulse)
    {
        // Despite its name, this value is the difference between the left and right foot zones.
        double handAsym = Math.Abs(s.FeetLeft - s.FeetRight);
        return s.FeetReliability >= 0.58
            && s.MotionCentroidY >= 0.72
            && s.Feet > threshold * 1.06
            && s.Feet > s.Core * 1.16
            && s.Feet > s.Hips * 1.14
            && (verticalImpulse >= 0.10 || handAsym >= 0.06);
    }

    /// <summary>
    /// Fills samples from the GPU motion sampler when the hot-path policy allows it, reporting
    /// success only when at least eight samples were added.
    /// </summary>
    private static bool TryReadGpuSamples(string videoPath, double sourceStart, double duration, List<DanceMotionSample> samples)
    {
        if (!BeatGpuHotPathPolicy.IsEnabled(out string skipReason))
        {
            BeatGpuHotPathPolicy.LogDecision("BEAT_GPU_ANALYSIS_SOURCE_SKIPPED_V1", videoPath, false, skipReason);
            return false;
        }

        try
        {
            int before = samples.Count;
            // About 16 samples per second, clamped to 40–192: a 5 s window asks for 80, 1 s for 40
            // and 20 s for 192.
            int sampleCount = Math.Clamp((int)Math.Round(duration * 16.0), 40, 192);
            if (!BeatGpuMotionSamplerV3.TryReadMotionSamples(videoPath, Math.Max(0, sourceStart), duration, sampleCount, out List<BeatGpuZoneMotionSample> gpuSamples, out string reason))
            {
                Log.Information("[BEAT_GPU_MOTION_SAMPLER_FALLBACK_REASON_V3] Source={Source} Reason={Reason}", Path.GetFileName(videoPath), reason);
                return false;
            }

            foreach (BeatGpuZoneMotionSample gpuSample in gpuSamples)
            {
                samples.Add(FromGpuZoneSample(gpuSample));
            }

            int added = samples.Count - before;
            Log.Information(
                "[BEAT_GPU_MOTION_SAMPLER_V3] Source={Source} Added={Added} Requested={Requested} SourceStart={Start:0.000} Duration={Duration:0.000} OpenCvVideoCapture=false FullFrameCpuDecode=false NativeSurfaceDecode=true GpuLumaAbsDiffZoneReduction=true CpuReadback=15PixelsPerSample",
                Path.GetFileName(videoPath),
                added,
                sampleCount,
                sourceStart,
                duration);
            // Counting only the samples added in this call keeps any entries already in the list
            // from affecting the threshold.
            return added >= 8;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[BEAT_GPU_MOTION_SAMPLER_FALLBACK_V3] Source={Source} Reason={Reason} OpenCvFallback=true", Path.GetFileName(videoPath), ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Derives the same flash, raised-arm, reliability and centroid values from a GPU zone sample
    /// as MeasureSample does from an OpenCV difference image, so both paths feed Classify alike.
    /// </summary>
    private static DanceMotionSample FromGpuZoneSample(BeatGpuZoneMotionSample s)
    {
        double peak = Math.Max(Math.Max(s.Upper, s.Center), Math.Max(s.Lower, s.Feet));
        double floor = Math.Min(Math.Min(s.Upper, s.Center), Math.Min(s.Lower, s.Feet));
        // A flash is flagged when all zones move strongly and almost equally: peak 0.30 with floor
        // 0.25 differs by 0.05, giving risk 0.495.
        double globalFlash = peak > 0.16 && peak - floor < 0.075
            ? Math.Clamp(peak * 1.65, 0, 1)
            : 0;
        double raisedArms = s.Upper > s.Center * 1.12 && s.Upper > s.Lower * 0.92 && Math.Max(s.UpperLeft, s.UpperRight) > 0.12
            ? Math.Clamp(s.Upper * 1.35, 0, 1)
            : 0;
        // Foot reliability rises with feet motion and falls with upper and core motion: feet 0.4,
        // best side 0.5, upper 0.2 and core 0.1 give 0.5 + 0.275 − 0.07 − 0.016 ≈ 0.689.
        double feetReliability = Math.Clamp(s.Feet * 1.25 + Math.Max(s.FeetLeft, s.FeetRight) * 0.55 - s.Upper * 0.35 - s.Core * 0.16, 0, 1);
        double asym = 1 - Math.Min(1, Math.Abs(s.UpperLeft - s.UpperRight));
        double handReliability = Math.Clamp(Math.Max(s.UpperLeft, s.UpperRight) * 0.75 + s.Upper * 0.30 + asym * 0.12 - s.Lower * 0.18, 0, 1);
        double dirX = Math.Clamp(s.Right - s.Left, -1, 1);
        // Horizontal centroid moves at most 0.22 from the middle, so dirX of 1 gives 0.72 and −1
        // gives 0.28.
        double centroid = Math.Clamp(0.5 + dirX * 0.22, 0.16, 0.84);
        double centroidY = ResolveCentroidY(s.Upper, s.Center, s.Lower, s.Feet);

        return new DanceMotionSample(
            s.TimeSeconds,
            s.Total,
            s.Upper,
            s.Center,
            s.Core,
            s.Hips,
            s.Lower,
            s.Feet,
            s.Left,
            s.Right,
            s.HipLeft,
            s.HipRight,
            s.UpperLeft,
            s.UpperRight,
            s.FeetLeft,
            s.FeetRight,
            globalFlash,
            raisedArms,
            feetReliability,
            handReliability,
            centroid,
            centroidY);
    }

    /// <summary>
    /// Seeks to evenly spaced times, grabs a frame at each, shrinks it to 160×90 grey and measures
    /// zone motion from the absolute difference with the previous good frame.
    /// </summary>
    private static void ReadSamples(VideoCapture capture, string videoPath, double sourceStart, double duration, List<DanceMotionSample> samples)
    {
        using var frame = new Mat();
        using var small = new Mat();
        using var gray = new Mat();
        Mat? previous = null;
        int sampleCount = Math.Clamp((int)Math.Round(duration * 16), 40, 192);
        try
        {
            for (int i = 0; i < sampleCount; i++)
            {
                // Spacing spans the whole window inclusively: 5 s with 80 samples steps about
                // 0.0633 s, ending exactly at 5 s.
                double localSeconds = sampleCount <= 1 ? 0 : duration * i / (sampleCount - 1);
                double sourceSeconds = sourceStart + localSeconds;
                capture.Set(VideoCaptureProperties.PosMsec, sourceSeconds * 1000.0);
                // Unreadable frames are skipped without clearing previous, so the next difference
                // spans a wider time gap.
                if (!capture.Read(frame) || frame.Empty())
                {
                    continue;
                }

                // Area interpolation averages pixels while shrinking, and the fixed 160×90 size is
                // what the hard-coded zone rectangles in MeasureSample assume.
                Cv2.Resize(frame, small, new Size(160, 90), 0, 0, InterpolationFlags.Area);
                Cv2.CvtColor(small, gray, ColorConversionCodes.BGR2GRAY);
                // The first good frame only seeds previous, so at most sampleCount − 1 samples
                // come out of one window.
                if (previous is not null)
                {
                    using var diff = new Mat();
                    Cv2.Absdiff(gray, previous, diff);
                    samples.Add(MeasureSample(localSeconds, diff));
                }

                previous?.Dispose();
                // A clone is needed because gray is overwritten on the next iteration.
                previous = gray.Clone();
            }
        }
        finally
        {
            previous?.Dispose();
        }
    }

    /// <summary>
    /// Opens the video directly, and if that fails retries on a temporary copy; an unopened capture
    /// is returned when both fail, which AnalyzeCore checks.
    /// </summary>
    private static VideoCapture TryOpenVideoCapture(string videoPath, out string? tempCapturePath)
    {
        tempCapturePath = null;

        try
        {
            VideoCapture direct = new(videoPath, VideoCaptureAPIs.ANY);
            if (direct.IsOpened())
            {
                return direct;
            }

            // A capture that constructed but did not open is disposed before the retry.
            direct.Dispose();
        }
        catch
        {
            // Try the ASCII temp fallback below.
        }

        // tempCapturePath is set before the retry so the caller can delete the copy even when the
        // retry succeeds.
        tempCapturePath = TryCreateAsciiCaptureCopy(videoPath);
        if (string.IsNullOrWhiteSpace(tempCapturePath))
        {
            return new VideoCapture();
        }

        try
        {
            VideoCapture temp = new(tempCapturePath, VideoCaptureAPIs.ANY);
            if (temp.IsOpened())
            {
                ObvovoLogThrottle.Information(
                    Log,
                    "BEAT_DANCE_CAPTURE_ASCII_RETRY_OK",
                    "[BEAT_DANCE_CAPTURE_ASCII_RETRY_OK] Source={Source} Temp={Temp}",
                    Path.GetFileName(videoPath),
                    Path.GetFileName(tempCapturePath));
                return temp;
            }

            temp.Dispose();
        }
        catch (Exception ex)
        {
            ObvovoLogThrottle.Warning(
                Log,
                ex,
                "BEAT_DANCE_CAPTURE_ASCII_RETRY_FAIL",
                "[BEAT_DANCE_CAPTURE_ASCII_RETRY_FAIL] Source={Source}",
                Path.GetFileName(videoPath));
        }

        // A failed retry removes its copy here and clears the out value so the caller has nothing
        // left to delete.
        TryDeleteTempCaptureCopy(tempCapturePath);
        tempCapturePath = null;
        return new VideoCapture();
    }

    /// <summary>
    /// Copies the video under the application's base directory with a generated name, refusing
    /// empty files and files over the size cap.
    /// </summary>
    private static string? TryCreateAsciiCaptureCopy(string videoPath)
    {
        try
        {
            FileInfo info = new(videoPath);
            if (!info.Exists || info.Length <= 0 || info.Length > MaxTempCaptureCopyBytes)
            {
                return null;
            }

            // Files without an extension get ".mp4" so the decoder still has a container hint.
            string ext = string.IsNullOrWhiteSpace(info.Extension) ? ".mp4" : info.Extension;
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "BeatMotionCapture");
            Directory.CreateDirectory(dir);
            // A random GUID in "N" form makes each copy name unique, which lets overwrite stay
            // false.
            string tempPath = Path.Combine(dir, "motion_capture_" + Guid.NewGuid().ToString("N") + ext);
            File.Copy(videoPath, tempPath, overwrite: false);
            return tempPath;
        }
        catch (Exception ex)
        {
            ObvovoLogThrottle.Warning(
                Log,
                ex,
                "BEAT_DANCE_CAPTURE_ASCII_COPY_FAIL",
                "[BEAT_DANCE_CAPTURE_ASCII_COPY_FAIL] Source={Source}",
                Path.GetFileName(videoPath));
            return null;
        }
    }

    /// <summary>
    /// Deletes the temporary copy if present; blank paths and deletion errors are ignored.
    /// </summary>
    private static void TryDeleteTempCaptureCopy(string? tempCapturePath)
    {
        if (string.IsNullOrWhiteSpace(tempCapturePath))
        {
            return;
        }

        try
        {
            if (File.Exists(tempCapturePath))
            {
                File.Delete(tempCapturePath);
            }
        }
        catch
        {
            // Temp cleanup is best-effort.
        }
    }

    /// <summary>
    /// Measures mean motion in fixed rectangles of the 160×90 difference image and derives the
    /// flash, raised-arm, reliability and centroid values shared with FromGpuZoneSample.
    /// </summary>
    private static DanceMotionSample MeasureSample(double time, Mat diff)
    {
        // Vertical bands overlap on purpose: upper covers rows 0–30, center 24–61, lower 58–89 and
        // feet 70–89, with core and hips as narrower middle boxes.
        double upper = Zone(diff, 0, 0, 160, 31);
        double center = Zone(diff, 0, 24, 160, 38);
        double core = Zone(diff, 42, 34, 76, 30);
        double hips = Zone(diff, 34, 42, 92, 28);
        double lower = Zone(diff, 0, 58, 160, 32);
        double feet = Zone(diff, 0, 70, 160, 20);
        // Left and right halves leave out columns 78–81 so motion at the exact middle counts
        // toward neither side.
        double left = Zone(diff, 0, 0, 78, 90);
        double right = Zone(diff, 82, 0, 78, 90);
        double hipLeft = Zone(diff, 20, 38, 60, 36);
        double hipRight = Zone(diff, 80, 38, 60, 36);
        double upperLeft = Zone(diff, 0, 0, 78, 36);
        double upperRight = Zone(diff, 82, 0, 78, 36);
        double feetLeft = Zone(diff, 0, 68, 78, 22);
        double feetRight = Zone(diff, 82, 68, 78, 22);
        // Total is the mean of the whole frame, the value that peak detection and thresholds work
        // on.
        double total = Zone(diff, 0, 0, 160, 90);
        double peak = Math.Max(Math.Max(upper, center), Math.Max(lower, feet));
        double floor = Math.Min(Math.Min(upper, center), Math.Min(lower, feet));
        double globalFlash = peak > 0.16 && peak - floor < 0.075
            ? Math.Clamp(peak * 1.65, 0, 1)
            : 0;
        double raisedArms = upper > center * 1.12
            && upper > lower * 0.92
            && Math.Max(upperLeft, upperRight) > 0.12
            ? Math.Clamp(upper * 1.35, 0, 1)
            : 0;
        double feetReliability = Math.Clamp(feet * 1.25 + Math.Max(feetLeft, feetRight) * 0.55 - upper * 0.35 - core * 0.16, 0, 1);
        double asym = 1 - Math.Min(1, Math.Abs(upperLeft - upperRight));
        double handReliability = Math.Clamp(Math.Max(upperLeft, upperRight) * 0.75 + upper * 0.30 + asym * 0.12 - lower * 0.18, 0, 1);
        double dirX = Math.Clamp(right - left, -1, 1);
        double centroid = Math.Clamp(0.5 + dirX * 0.22, 0.16, 0.84);
        double centroidY = ResolveCentroidY(upper, center, lower, feet);
        // Only the time is rounded to three decimals; zone values stay unrounded.
        return new DanceMotionSample(
            Math.Round(time, 3),
            total,
            upper,
            center,
            core,
            hips,
            lower,
            feet,
            left,
            right,
            hipLeft,
            hipRight,
            upperLeft,
            upperRight,
            feetLeft,
            feetRight,
            globalFlash,
            raisedArms,
            feetReliability,
            handReliability,
            centroid,
            centroidY);
    }

    /// <summary>
    /// Weights each band by a nominal height from 0.24 (top) to 0.86 (feet): equal motion
    /// everywhere gives 2.30 / 4 = 0.575, and no motion gives 0 / 0.0001, clamped up to 0.20.
    /// </summary>
    private static double ResolveCentroidY(double upper, double center, double lower, double feet)
    {
        // The tiny constant keeps the division defined when every zone is zero.
        double sum = upper + center + lower + feet + 0.0001;
        double weightedY = (upper * 0.24 + center * 0.48 + lower * 0.72 + feet * 0.86) / sum;
        return Math.Clamp(weightedY, 0.20, 0.88);
    }

    /// <summary>
    /// Mean grey difference inside one rectangle scaled by 34 and clamped: a mean of 17 gives 0.5
    /// and 34 or more gives 1.
    /// </summary>
    private static double Zone(Mat diff, int x, int y, int w, int h)
    {
        using Mat roi = new(diff, new Rect(x, y, w, h));
        Scalar mean = Cv2.Mean(roi);
        return Math.Clamp(mean.Val0 / 34.0, 0, 1);
    }

    /// <summary>
    /// Per-sample zone motion plus derived risk and reliability scores; both the GPU and OpenCV
    /// paths build it with the same field order.
    /// </summary>
    private sealed record DanceMotionSample(
        double TimeSeconds,
        double Total,
        double Upper,
        double Center,
        double Core,
        double Hips,
        double Lower,
        double Feet,
        double Left,
        double Right,
        double HipLeft,
        double HipRight,
        double UpperLeft,
        double UpperRight,
        double FeetLeft,
        double FeetRight,
        double GlobalFlashRisk,
        double RaisedArmsRisk,
        double FeetReliability,
        double HandReliability,
        double MotionCentroidX,
        double MotionCentroidY);
}
