/*
 * Holds one timed visual effect event as an immutable record: positional values fix its timing and
 * effect amounts, and init-only properties add scoring, user placement and trigger settings. It
 * compares by value across all members, and is changed by copying with a with expression.
 */
using System;

namespace RalmeDor.App.Features.BeatMusic.BeatFxPro;

/// <summary>
/// Nothing checks these values, so callers keep the four time values consistent; DurationSeconds is
/// not derived from start and end.
/// </summary>
internal sealed record BeatFxProEvent(
    Guid EventId,
    string Family,
    string EffectId,
    string DisplayName,
    double StartTimeSeconds,
    double PeakTimeSeconds,
    double EndTimeSeconds,
    double DurationSeconds,
    string BeatKind,
    string Role,
    string MediumKind,
    string VariantStyle,
    double MatchConfidence,
    double Strength,
    double PrePullAmount,
    double SlamAmount,
    double RecoilAmount,
    double ShakeAmount,
    double BlurAmount,
    double FlashAmount,
    double ChromaticAmount,
    double VignettePulse,
    double ContrastPop,
    double DirectionX,
    double DirectionY,
    double AnticipationRatio,
    double ImpactRatio,
    double RecoveryRatio,
    double ImpactSharpness,
    string SourcePath,
    string Reason)
{
    public bool Projected { get; init; }
    public bool Committed { get; init; }
    public bool RenderUptakePlanned { get; init; }
    public double EffectFitScore { get; init; }
    public double EffectSceneSupportScore { get; init; }
    public double EffectQuotaPenalty { get; init; }
    /// <summary>
    /// String properties start empty rather than null unless given a default.
    /// </summary>
    public string EffectFitFamily { get; init; } = string.Empty;
    public string EffectFitReason { get; init; } = string.Empty;

    public bool IsUserOwned { get; init; }
    public bool UserLocked { get; init; }
    public string UserPlacementId { get; init; } = string.Empty;
    public string UserTargetRegion { get; init; } = string.Empty;
    public double UserTargetX { get; init; }
    public double UserTargetY { get; init; }
    /// <summary>
    /// Label and tier default together as Medium and 1.0; setting one never updates the other.
    /// </summary>
    public string UserStrengthLabel { get; init; } = "Medium";
    public double UserStrengthTier { get; init; } = 1.0;
    public string UserBoundPart { get; init; } = string.Empty;
    public string UserAnchorTarget { get; init; } = string.Empty;

    /// <summary>
    /// An event built from positional values alone gets BindingStatus PendingProjection and
    /// CooldownSeconds 0.52.
    /// </summary>
    public string RenderScope { get; init; } = "Smart";
    public string TriggerMode { get; init; } = "BeatAndMotion";
    public bool MotionRequired { get; init; } = true;
    public double CooldownSeconds { get; init; } = 0.52;
    public string BindingStatus { get; init; } = "PendingProjection";
    public string MotionFxPrimitiveHint { get; init; } = string.Empty;
}
