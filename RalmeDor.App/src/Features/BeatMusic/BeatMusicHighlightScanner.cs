/*
 * Turns the dance moves detected in a video into a short, time-ordered list of scored highlight
 * moments. Scan checks the file and settles on a duration, then has the dance analyzer produce
 * moves. It scores each move through ToHighlight, keeps the strongest and logs a summary whose
 * category mix comes from BuildMix. ResolveCategory gives each highlight its label, and its
 * grouping does not fully match the scoring groups.
 */
using System.IO;
using RalmeDor.Core.Diagnostics;
using Serilog;

namespace RalmeDor.App.Features.BeatMusic;

internal static class BeatMusicHighlightScanner
{
    private static ILogger Log => Serilog.Log.ForContext(typeof(BeatMusicHighlightScanner));

    public static IReadOnlyList<BeatMusicHighlightMoment> Scan(string videoPath, double clipDurationSeconds)
    {
        // A blank or missing path returns an empty list before any analysis or logging.
        if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
        {
            return [];
        }

        // The caller's duration wins only above 0.35 s; otherwise the file is probed, and a probe
        // that also gives 0.35 s or less yields an empty result.
        var duration = clipDurationSeconds > 0.35
            ? clipDurationSeconds
            : BeatMusicFlowModeService.ResolveVideoDurationSeconds(videoPath);

        if (duration <= 0.35)
        {
            return [];
        }

        var dancePlan = BeatMusicDanceMomentAnalyzer.Analyze(videoPath, duration);
        // The order matters: weak moves below 0.18 are dropped first, the 28 best scores are
        // taken, and only then is the list re-sorted by time. Sorting by time before Take would
        // keep the earliest moves instead of the strongest.
        var highlights = dancePlan
            .Select(ToHighlight)
            .Where(static x => x.Score >= 0.18)
            .OrderByDescending(static x => x.Score)
            .Take(28)
            .OrderBy(static x => x.SourceTimeSeconds)
            .ToList();

        ObvovoLogThrottle.Information(
            Log,
            "BEAT_HIGHLIGHT_SCAN_OK",
            "[BEAT_HIGHLIGHT_SCAN_OK] Source={Source} Duration={Duration:0.000} Highlights={Highlights} Mix={Mix}",
            Path.GetFileName(videoPath),
            duration,
            highlights.Count,
            BuildMix(highlights));

        return highlights;
    }

    /// <summary>
    /// The score is a kind-specific base plus weighted motion features, then penalties and a bonus,
    /// clamped to 0 to 1. For a HipSwing with Strength, Confidence and RhythmScore all 0.5:
    /// 0.30+0.19+0.11+0.09 gives 0.69, and CoreMotion 0.2 adds 0.08 for 0.77.
    /// </summary>
    private static BeatMusicHighlightMoment ToHighlight(BeatMusicDanceMoment move)
    {
        var category = ResolveCategory(move.Kind);

        var score = move.Kind switch
        {
            BeatMusicDanceMoveKind.HipSwing =>
                0.30 + move.Strength * 0.38 + move.Confidence * 0.22 + move.RhythmScore * 0.18,

            BeatMusicDanceMoveKind.HipCircle or
            BeatMusicDanceMoveKind.CoreWave or
            BeatMusicDanceMoveKind.BodyRoll =>
                0.28 + move.CoreMotion * 0.30 + move.Strength * 0.26 + move.RhythmScore * 0.20,

            BeatMusicDanceMoveKind.FootworkShuffle or
            BeatMusicDanceMoveKind.FootTap or
            BeatMusicDanceMoveKind.StepHit =>
                0.24 + move.FeetMotion * 0.32 + move.Strength * 0.26 + move.RhythmScore * 0.20,

            BeatMusicDanceMoveKind.JumpLanding or
            BeatMusicDanceMoveKind.Bounce =>
                0.27 + move.VerticalImpulse * 0.28 + move.Strength * 0.30 + move.Confidence * 0.18,

            BeatMusicDanceMoveKind.ClapHit or
            BeatMusicDanceMoveKind.ArmWave =>
                0.22 + move.UpperMotion * 0.28 + move.Strength * 0.28 + Math.Abs(move.DirectionX) * 0.14,

            BeatMusicDanceMoveKind.SpinTurn or
            BeatMusicDanceMoveKind.DirectionChange =>
                0.22 + move.Strength * 0.32 + Math.Abs(move.DirectionX) * 0.22 + move.Confidence * 0.18,

            BeatMusicDanceMoveKind.PosePulse =>
                0.10 + move.Strength * 0.16 + move.Confidence * 0.10,

            BeatMusicDanceMoveKind.LowMotion =>
                0.06 + move.Strength * 0.12,

            _ =>
                0.15 + move.Strength * 0.22 + move.Confidence * 0.16
        };

        // Action must not win just because arms moved.
        // Arm-only move = reaction into music, not viral core move.
        if (move.UpperMotion > move.CoreMotion * 1.45 &&
            move.UpperMotion > move.FeetMotion * 1.35 &&
            !move.IsImpactMove)
        {
            // With UpperMotion 0.5, CoreMotion 0.2 (limit 0.29) and FeetMotion 0.3 (limit 0.405),
            // the move counts as arm-dominant and loses 0.16 unless it is an impact move.
            score -= 0.16;
        }

        if (move.IsMinorMove)
        {
            score -= 0.18;
        }

        // Either core or feet motion of at least 0.12 earns the bonus once; both together do not
        // add it twice.
        if (move.CoreMotion >= 0.12 || move.FeetMotion >= 0.12)
        {
            score += 0.08;
        }

        // Penalties can push weak kinds below zero, for example LowMotion at 0.06 minus 0.18, so
        // the clamp keeps scores within range.
        score = Math.Clamp(score, 0.0, 1.0);

        return new BeatMusicHighlightMoment(
            Move: move,
            SourceTimeSeconds: move.TimeSeconds,
            Score: score,
            Category: category,
            Reason: $"{category}; {move.DisplayKind}; score={score:0.00}");
    }

    /// <summary>
    /// SpinTurn is labelled ArmsFlow here although it is scored with DirectionChange. LowMotion and
    /// any unlisted kind fall to BodyFlow.
    /// </summary>
    private static string ResolveCategory(BeatMusicDanceMoveKind kind)
    {
        return kind switch
        {
            BeatMusicDanceMoveKind.HipSwing or
            BeatMusicDanceMoveKind.HipCircle or
            BeatMusicDanceMoveKind.CoreWave or
            BeatMusicDanceMoveKind.BodyRoll => "CoreFlow",

            BeatMusicDanceMoveKind.FootworkShuffle or
            BeatMusicDanceMoveKind.FootTap or
            BeatMusicDanceMoveKind.StepHit => "StepHit",

            BeatMusicDanceMoveKind.JumpLanding or
            BeatMusicDanceMoveKind.Bounce => "BounceHit",

            BeatMusicDanceMoveKind.ArmWave or
            BeatMusicDanceMoveKind.SpinTurn => "ArmsFlow",

            BeatMusicDanceMoveKind.ClapHit => "HandHit",

            BeatMusicDanceMoveKind.DirectionChange => "DirectionHit",

            BeatMusicDanceMoveKind.PosePulse => "Pose",

            _ => "BodyFlow"
        };
    }

    /// <summary>
    /// Produces text such as "CoreFlow:3,StepHit:2", with the most frequent category first. An
    /// empty list gives an empty string.
    /// </summary>
    private static string BuildMix(IReadOnlyList<BeatMusicHighlightMoment> highlights)
    {
        return string.Join(
            ",",
            highlights
                .GroupBy(static x => x.Category)
                .OrderByDescending(static x => x.Count())
                .Select(static x => $"{x.Key}:{x.Count()}"));
    }
}
