/*
 * Records holding a scored dance move at a source time with its category, plus a plan pairing
 * media slots with a mode and summary.
 */
using RalmeDor.Core.Obdemex.Models.BeatMusic;

namespace RalmeDor.App.Features.BeatMusic;

internal sealed record BeatMusicHighlightMoment(
    BeatMusicDanceMoment Move,
    double SourceTimeSeconds,
    double Score,
    string Category,
    string Reason)
{
    /// <summary>
    /// Categories match as exact, case-sensitive strings, so any other category leaves both IsFlow
    /// and IsHit false.
    /// </summary>
    public bool IsFlow => Category is "CoreFlow" or "ArmsFlow" or "BodyFlow";

    public bool IsHit => Category is "StepHit" or "BounceHit" or "HandHit" or "DirectionHit";

    /// <summary>
    /// Depends on the move's kind alone, not on Category.
    /// </summary>
    public bool IsWeakHeadPose => Move.Kind is BeatMusicDanceMoveKind.HeadFocusPose or BeatMusicDanceMoveKind.HeadReadyPose;
}

internal sealed record BeatMusicHighlightSegmentPlan(
    IReadOnlyList<BeatMusicMediaSlot> Slots,
    string Mode,
    string Summary);
