/*
 * Builds a music-synced choreography plan by placing dance moves detected in video clips onto the
 * song's beats and drops. Build takes the clip slots that exist on disk and sorts them by timeline
 * start. If there are none, it hands the whole first usable clip to the analyzer. Otherwise each
 * slot is analysed in its own local time: moves are cut to the slot's source window, beats and
 * drops are rebased, the fit is classified and moments are built, and then everything is shifted
 * back to song time. BuildMoments decides for each move whether to snap it to the nearest strong
 * music time, using a window from ResolvePeakAwareSnapWindow that IsMovePeakLocked can veto.
 */
using System.IO;
using Serilog;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicPerformanceChoreoPlanBuilder
{
    public static BeatMusicChoreographyPlan Build(
        BeatMusicCardData data,
        double duration,
        IReadOnlyList<double> beats,
        IReadOnlyList<double> drops,
        out string primarySourcePath)
    {
        // Only slots of kind Clip whose source file exists take part, ordered by timeline start so
        // the earliest one supplies the primary source path.
        var slots = (data.MediaSlots ?? [])
            .Where(x => x.Kind.Equals("Clip", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(x.SourcePath)
                && File.Exists(x.SourcePath))
            .OrderBy(x => x.StartSeconds)
            .ToList<BeatMusicMediaSlot>();

        if (slots.Count == 0)
        {
            // With no usable slot, the first non-blank existing clip path is analysed from 0 over
            // the full duration instead of per segment.
            primarySourcePath = data.ClipPaths.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x))!;
            return BeatMusicChoreographyAnalyzer.Analyze(data, primarySourcePath, 0, duration, beats, drops);
        }

        primarySourcePath = slots[0].SourcePath;
        var moves = new List<BeatMusicDanceMoment>();
        var choreographyMoves = new List<BeatMusicChoreographyMoment>();
        var strongMusicTimes = new List<double>();
        var segmentFits = new List<BeatMusicVideoMusicFit>();
        foreach (var slot in slots)
        {
            // A slot is treated as at least 0.35 s long, so a zero-length or inverted slot still
            // gets a window; for example, start 10 and end 10.2 give 0.35.
            var slotDuration = Math.Max(0.35, slot.EndSeconds - slot.StartSeconds);
            var sourceIn = Math.Max(0, slot.SourceOffsetSeconds);
            var sourceOut = sourceIn + slotDuration;
            var sourceDuration = BeatMusicFlowModeService.ResolveVideoDurationSeconds(slot.SourcePath);
            // When the clip length can't be resolved or is tiny, it is assumed to end at sourceOut
            // so that the analysis still covers the slot window.
            if (sourceDuration <= 0.35)
            {
                sourceDuration = sourceOut;
            }

            // Moves outside the source window, less a 0.05 s margin at each end, are dropped, and
            // the rest are rebased to slot time; with sourceIn 4, a move at 5.3 becomes 1.3.
            var segmentMoves = BeatMusicDanceMomentAnalyzer.Analyze(slot.SourcePath, sourceDuration)
                .Where(x => x.TimeSeconds >= sourceIn + 0.05 && x.TimeSeconds <= sourceOut - 0.05)
                .Select(x => x with { TimeSeconds = Math.Clamp(x.TimeSeconds - sourceIn, 0, slotDuration) })
                .ToList();
            // Beats inside the slot are made slot-relative; with a slot starting at 12, a beat at
            // 12.5 becomes 0.5.
            var localBeats = beats
                .Where(x => x >= slot.StartSeconds && x <= slot.EndSeconds)
                .Select(x => x - slot.StartSeconds)
                .Where(x => x >= 0 && x <= slotDuration)
                .OrderBy(x => x)
                .ToList<double>();
            // A slot with no detected beats gets an even grid from the detected BPM, so
            // classification and snapping still have targets.
            if (localBeats.Count == 0)
            {
                localBeats = BuildFallbackLocalBeats(slotDuration, data.DetectedBpm);
            }

            // Drops are rebased the same way but get no fallback, so they can stay empty.
            var localDrops = drops
                .Where(x => x >= slot.StartSeconds && x <= slot.EndSeconds)
                .Select(x => x - slot.StartSeconds)
                .Where(x => x >= 0 && x <= slotDuration)
                .OrderBy(x => x)
                .ToList<double>();
            var fit = BeatMusicVideoMusicFitClassifier.Classify(segmentMoves, localBeats, localDrops, slotDuration);
            var localStrongMusicTimes = BeatMusicVideoMusicFitClassifier.BuildStrongMusicTimes(localBeats, localDrops, slotDuration);
            segmentFits.Add(fit);
            // Strong times and moves are shifted back to song time here, while BuildMoments
            // receives local values plus the slot start as its offset.
            strongMusicTimes.AddRange(localStrongMusicTimes.Select(x => x + slot.StartSeconds));
            moves.AddRange(segmentMoves.Select(x => x with { TimeSeconds = x.TimeSeconds + slot.StartSeconds }));
            choreographyMoves.AddRange(BuildMoments(
                segmentMoves,
                localStrongMusicTimes,
                localDrops,
                fit,
                slotDuration,
                slot.StartSeconds));
        }

        // One fit per slot is merged into a single plan-level fit.
        var aggregateFit = MergeFits(segmentFits);
        var fitNote = $"{aggregateFit.SyncMode}; slots={slots.Count}; moves={moves.Count}; choreo={choreographyMoves.Count}; composer=FullClipHighlights";
        return new BeatMusicChoreographyPlan(
            aggregateFit,
            moves.OrderBy(x => x.TimeSeconds).ToList(),
            choreographyMoves.OrderBy(x => x.PlannedTimeSeconds).ToList(),
            strongMusicTimes.OrderBy(x => x).ToList(),
            fitNote);
    }

    private static IEnumerable<BeatMusicChoreographyMoment> BuildMoments(
        IReadOnlyList<BeatMusicDanceMoment> moves,
        IReadOnlyList<double> strongTimes,
        IReadOnlyList<double> drops,
        BeatMusicVideoMusicFit fit,
        double duration,
        double timelineOffset)
    {
        foreach (var move in moves)
        {
            var nearest = Nearest(strongTimes, move.TimeSeconds, duration);
            // A distance of 999 marks that no positive nearest time was found.
            var distance = nearest > 0 ? Math.Abs(nearest - move.TimeSeconds) : 999d;
            var window = ResolvePeakAwareSnapWindow(move, fit);
            // A move snaps only if the fit allows it, it lies within the window, it isn't minor,
            // and it isn't peak-locked.
            var snap = fit.AllowsBeatSnap && distance <= window && !move.IsMinorMove && !IsMovePeakLocked(move, distance, window);
            var planned = snap
                ? nearest
                : Math.Clamp(move.TimeSeconds, 0.12, duration - 0.1);
            var strength = ResolveMusicStrength(nearest, drops, distance);
            var motionProfile = BeatMusicDanceMotionLibrary.Resolve(move.Kind);
            var targetRegion = move.TargetRegion == BeatMusicDanceTargetRegion.None
                ? motionProfile.TargetRegion
                : move.TargetRegion;
            // Snapping keeps the full fit confidence, while not snapping scales it by 0.72. With
            // fit 0.8 snapped, rhythm 0.5, coolness 0.5 and distance 0.1, the result is
            // 0.8+0.09+0.09-0.016=0.964.
            var confidence = Math.Clamp(
                (fit.Confidence * (snap ? 1 : 0.72)) + (move.RhythmScore * 0.18) + (move.EffectiveCoolness * 0.18) - (Math.Min(distance, 0.5) * 0.16),
                0,
                1);
            LogPeakLock(move, planned + timelineOffset, nearest + timelineOffset, distance, snap, window);
            // The moment stores the original time, the planned time and the nearest beat, each
            // shifted to song time, and the last two rounded to three decimals.
            yield return new BeatMusicChoreographyMoment(
                move with { TimeSeconds = move.TimeSeconds + timelineOffset },
                move.TimeSeconds + timelineOffset,
                Math.Round(planned + timelineOffset, 3),
                Math.Round(nearest + timelineOffset, 3),
                nearest > 0 ? Math.Round(distance, 3) : 999,
                Math.Clamp((move.Strength * 0.32) + (move.Confidence * 0.25) + (move.EffectiveCoolness * 0.33) + (move.MotionReadability * 0.1), 0, 1),
                strength,
                confidence,
                targetRegion,
                snap,
                drops.Any(x => Math.Abs(x - nearest) <= 0.18),
                $"HighlightComposerV2; {motionProfile.DisplayName}; {motionProfile.CreatorIntent}; source={move.PeakSource}; anchor={move.EffectiveAnchorTarget}; cool={move.EffectiveCoolness:0.00}; sync={fit.SyncMode}; snap={snap}");
        }
    }

    private static double ResolvePeakAwareSnapWindow(BeatMusicDanceMoment move, BeatMusicVideoMusicFit fit)
    {
        // Impact moves get wider windows than other moves. Sync modes not listed get 0, so they
        // snap only on an exact hit.
        var baseWindow = fit.SyncMode switch
        {
            BeatMusicChoreographySyncMode.MatchedSync => move.IsImpactMove ? 0.21 : 0.13,
            BeatMusicChoreographySyncMode.HalfTimeSync => move.IsImpactMove ? 0.25 : 0.10,
            BeatMusicChoreographySyncMode.LooseSync => move.IsImpactMove ? 0.10 : 0.045,
            _ => 0
        };

        // The multipliers compound. For MatchedSync, a non-impact, pose-backed flow ArmWave gets
        // 0.13×0.68×0.72≈0.064.
        if (move.IsPoseBacked && move.IsFlowMove)
        {
            baseWindow *= 0.68;
        }

        if (move.Kind is BeatMusicDanceMoveKind.ArmWave or BeatMusicDanceMoveKind.HipSwing or BeatMusicDanceMoveKind.BodyRoll)
        {
            baseWindow *= 0.72;
        }

        if (move.Kind is BeatMusicDanceMoveKind.Slide or BeatMusicDanceMoveKind.StepHit)
        {
            baseWindow *= 1.10;
        }

        // The window is capped at 0.28 s whatever the multipliers give.
        return Math.Clamp(baseWindow, 0, 0.28);
    }

    private static bool IsMovePeakLocked(BeatMusicDanceMoment move, double distance, double window)
    {
        if (!move.IsPoseBacked)
        {
            return false;
        }

        // A pose-backed move is only considered for locking when it is cool enough or its pose
        // confidence is high enough.
        if (move.EffectiveCoolness < 0.52 && move.PoseConfidence < 0.35)
        {
            return false;
        }

        // Flowing moves and Twirl stay on their own peak when the beat is farther than 62% of the
        // window, but never closer than 0.055 s. With a 0.13 window the threshold is 0.0806.
        return move.Kind is BeatMusicDanceMoveKind.ArmWave or BeatMusicDanceMoveKind.HipSwing or BeatMusicDanceMoveKind.BodyRoll or BeatMusicDanceMoveKind.Twirl
            && distance > Math.Max(0.055, window * 0.62);
    }

    private static void LogPeakLock(
        BeatMusicDanceMoment move,
        double planned,
        double beat,
        double distance,
        bool snap,
        double window)
    {
        // The log goes through a throttle keyed by the tag, because this runs once per move.
        ObvovoLogThrottle.Information(
            Log.ForContext(typeof(BeatMusicPerformanceChoreoPlanBuilder)),
            "BEAT_MOVE_PEAK_LOCK_V1",
            "[BEAT_MOVE_PEAK_LOCK_V1] Move={Move} Source={Source} Anchor={Anchor} Cool={Cool:0.00} Pose={Pose:0.00} Planned={Planned:0.000} Beat={Beat:0.000} Delta={Delta:0.000} Snap={Snap} Window={Window:0.000}",
            move.Kind,
            move.PeakSource,
            move.EffectiveAnchorTarget,
            move.EffectiveCoolness,
            move.PoseConfidence,
            planned,
            beat,
            distance,
            snap,
            window);
    }

    private static BeatMusicVideoMusicFit MergeFits(IReadOnlyList<BeatMusicVideoMusicFit> fits)
    {
        // With no slot fits, a loose fit with confidence 0.30 and zero rates is returned.
        if (fits.Count == 0)
        {
            return new BeatMusicVideoMusicFit(BeatMusicChoreographySyncMode.LooseSync, 0.30, 0, 0, 0, "No segment fit evidence.");
        }

        // The best fit is chosen by sync-mode rank first and confidence second.
        var best = fits
            .OrderByDescending(x => ModeRank(x.SyncMode))
            .ThenByDescending(x => x.Confidence)
            .First();

        return new BeatMusicVideoMusicFit(
            best.SyncMode,
            Math.Clamp((fits.Average(x => x.Confidence) * 0.55) + (best.Confidence * 0.45), 0, 1),
            fits.Average(x => x.MoveRatePerSecond),
            fits.Average(x => x.BeatRatePerSecond),
            fits.Average(x => x.BeatMatchRatio),
            "Merged fit from highlight-composed performance segments.");
    }

    private static int ModeRank(BeatMusicChoreographySyncMode mode)
    {
        return mode switch
        {
            BeatMusicChoreographySyncMode.MatchedSync => 4,
            BeatMusicChoreographySyncMode.HalfTimeSync => 3,
            BeatMusicChoreographySyncMode.LooseSync => 2,
            _ => 1
        };
    }

    private static double ResolveMusicStrength(double nearest, IReadOnlyList<double> drops, double distance)
    {
        // A missing beat anchor gets a low fixed strength.
        if (nearest <= 0)
        {
            return 0.18;
        }

        var dropBoost = drops.Any(x => Math.Abs(x - nearest) <= 0.18)
            ? 0.26
            : 0;

        // Strength starts at 0.62, gains 0.26 near a drop and loses up to about 0.38 with
        // distance. At distance 0.1 near a drop it is 0.62+0.26-0.085=0.795.
        return Math.Clamp(0.62 + dropBoost - (Math.Min(distance, 0.45) * 0.85), 0.12, 1);
    }

    private static double Nearest(IReadOnlyList<double> times, double value, double duration)
    {
        // Times too close to either edge are excluded. An empty result makes FirstOrDefault return
        // 0, which triggers the clamp fallback.
        var nearest = times
            .Where(x => x > 0.08 && x < duration - 0.06)
            .OrderBy(x => Math.Abs(x - value))
            .FirstOrDefault();

        return nearest > 0
            ? nearest
            : Math.Clamp(value, 0.12, duration - 0.1);
    }

    private static List<double> BuildFallbackLocalBeats(double duration, int bpm)
    {
        // A missing BPM defaults to 128, and any BPM is clamped to 70–190. At 128 BPM the step is
        // about 0.469 s, so a 2 s slot yields 0.469, 0.938, 1.406 and 1.875.
        var seconds = 60.0 / Math.Clamp(bpm <= 0 ? 128 : bpm, 70, 190);
        var values = new List<double>();
        for (var cursor = seconds; cursor < duration - 0.05; cursor += seconds)
        {
            values.Add(Math.Round(cursor, 3));
        }

        return values;
    }
}
