/*
 * Immutable record for one detected dance moment at a point in time, carrying per-region motion
 * amounts and optional scores set through initializers. Derived properties sort the move kind into
 * impact, flow or minor groups, pick a display label, and resolve an anchor target from an
 * explicit id or the target region. The hand, body and foot dominance flags build on that anchor
 * and region, and EffectiveCoolness combines them with the scores into one value clamped to 0..1.
 * Only CoolnessScore and MovePhase have setters, so they can change after construction.
 */
using System;

namespace RalmeDor.App.Features.BeatMusic;

internal sealed record BeatMusicDanceMoment(
    double TimeSeconds,
    double Strength,
    double Confidence,
    BeatMusicDanceMoveKind Kind,
    string Reason,
    double UpperMotion,
    double CenterMotion,
    double LowerMotion,
    double LeftMotion,
    double RightMotion)
{
    public double CoreMotion { get; init; }
    public double FeetMotion { get; init; }
    public double DirectionX { get; init; }
    public double VerticalImpulse { get; init; }
    public double RhythmScore { get; init; }
    public double FlashRisk { get; init; }
    public double RaisedArmsRisk { get; init; }
    public double FeetReliability { get; init; }
    public double HandReliability { get; init; }
    /// <summary>
    /// Both centroid coordinates default to 0.5 when no initializer sets them.
    /// </summary>
    public double MotionCentroidX { get; init; } = 0.5;
    public double MotionCentroidY { get; init; } = 0.5;
    public BeatMusicDanceTargetRegion TargetRegion { get; init; }
    public BeatMusicMovePeakSource PeakSource { get; init; }
    public string AnchorTargetId { get; init; } = string.Empty;
    public double PeakQuality { get; init; }
    public double PoseConfidence { get; init; }
    public double MotionReadability { get; init; }
    /// <summary>
    /// A value at or below 0.001 counts as unset, and EffectiveCoolness then computes its own score
    /// instead.
    /// </summary>
    public double CoolnessScore { get; set; }
    public double BodyIsolationScore { get; init; }
    public double HandProofScore { get; init; }
    public double BodyPartPriorityScore { get; init; }
    public BeatMusicMovePhase MovePhase { get; set; }

    public bool IsPoseBacked => PeakSource is BeatMusicMovePeakSource.PoseCore or BeatMusicMovePeakSource.PoseLimb;
    /// <summary>
    /// Either the source or the kind can make this true, so a PoseLimb peak with Kind Fallback is
    /// both pose-backed and fallback-backed.
    /// </summary>
    public bool IsFallbackBacked => PeakSource == BeatMusicMovePeakSource.Fallback || Kind == BeatMusicDanceMoveKind.Fallback;

    public bool IsImpactMove => Kind is BeatMusicDanceMoveKind.ClapHit or BeatMusicDanceMoveKind.JumpLanding or BeatMusicDanceMoveKind.Bounce or BeatMusicDanceMoveKind.FootTap or BeatMusicDanceMoveKind.StepHit or BeatMusicDanceMoveKind.DirectionChange;
    public bool IsFlowMove => Kind is BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.ArmWave or BeatMusicDanceMoveKind.SpinTurn or BeatMusicDanceMoveKind.HipSwing or BeatMusicDanceMoveKind.HipCircle or BeatMusicDanceMoveKind.CoreWave or BeatMusicDanceMoveKind.BodyRoll;
    /// <summary>
    /// The three groups do not cover every kind, so Fallback returns false from all of them.
    /// </summary>
    public bool IsMinorMove => Kind is BeatMusicDanceMoveKind.PosePulse or BeatMusicDanceMoveKind.LowMotion;

    /// <summary>
    /// The default arm labels Fallback and any other value not listed.
    /// </summary>
    public string DisplayKind => Kind switch
    {
        BeatMusicDanceMoveKind.ClapHit => "clap / hand hit",
        BeatMusicDanceMoveKind.FootworkShuffle => "shuffle / footwork",
        BeatMusicDanceMoveKind.ArmWave => "arm wave / sweep",
        BeatMusicDanceMoveKind.JumpLanding => "jump / landing",
        BeatMusicDanceMoveKind.SpinTurn => "spin / turn",
        BeatMusicDanceMoveKind.HipSwing => "hip swing",
        BeatMusicDanceMoveKind.HipCircle => "hip circle",
        BeatMusicDanceMoveKind.CoreWave => "core wave",
        BeatMusicDanceMoveKind.BodyRoll => "body roll",
        BeatMusicDanceMoveKind.Bounce => "bounce hit",
        BeatMusicDanceMoveKind.FootTap => "foot tap",
        BeatMusicDanceMoveKind.StepHit => "step hit",
        BeatMusicDanceMoveKind.DirectionChange => "direction change",
        BeatMusicDanceMoveKind.PosePulse => "small pose",
        BeatMusicDanceMoveKind.LowMotion => "low motion",
        _ => "fallback move"
    };

    /// <summary>
    /// A null, empty or whitespace id is ignored, so the region decides; for example, Arms maps to
    /// "Swipe" and an unlisted region to "Auto".
    /// </summary>
    public string EffectiveAnchorTarget => !string.IsNullOrWhiteSpace(AnchorTargetId)
        ? AnchorTargetId
        : TargetRegion switch
        {
            BeatMusicDanceTargetRegion.Core or BeatMusicDanceTargetRegion.Hips => "Core",
            BeatMusicDanceTargetRegion.UpperBody or BeatMusicDanceTargetRegion.Arms => "Swipe",
            BeatMusicDanceTargetRegion.LowerBody or BeatMusicDanceTargetRegion.Feet => "Feet",
            BeatMusicDanceTargetRegion.Background => "Background",
            _ => "Auto"
        };

    /// <summary>
    /// An explicit id containing "Hand" in any case, such as "LeftHand", counts, as does a resolved
    /// "Swipe".
    /// </summary>
    public bool IsHandDominated => Kind is BeatMusicDanceMoveKind.ClapHit or BeatMusicDanceMoveKind.ArmWave
        || EffectiveAnchorTarget.Contains("Hand", StringComparison.OrdinalIgnoreCase)
        || EffectiveAnchorTarget.Equals("Swipe", StringComparison.OrdinalIgnoreCase);
    public bool IsBodyDominated => Kind is BeatMusicDanceMoveKind.JumpLanding or BeatMusicDanceMoveKind.HipSwing or BeatMusicDanceMoveKind.HipCircle or BeatMusicDanceMoveKind.CoreWave or BeatMusicDanceMoveKind.BodyRoll or BeatMusicDanceMoveKind.Bounce
        || TargetRegion is BeatMusicDanceTargetRegion.Core or BeatMusicDanceTargetRegion.Hips;
    /// <summary>
    /// These flags are not exclusive: JumpLanding with region Feet is both body- and
    /// foot-dominated.
    /// </summary>
    public bool IsFootDominated => Kind is BeatMusicDanceMoveKind.FootworkShuffle or BeatMusicDanceMoveKind.FootTap or BeatMusicDanceMoveKind.StepHit
        || TargetRegion is BeatMusicDanceTargetRegion.LowerBody or BeatMusicDanceTargetRegion.Feet;
    /// <summary>
    /// With a stored score of 0.6, isolation 0.5 and priority 0.5, an ArmWave with HandProofScore
    /// 0.2 gives 0.6+0.04+0.03-0.10 = 0.57; ClapHit is spared that penalty. With no stored score, a
    /// ClapHit with Strength 0.8, Confidence 0.5 and Rhythm 0.5 gives 0.272+0.17+0.10+0.06 = 0.602.
    /// </summary>
    public double EffectiveCoolness => CoolnessScore > 0.001
        ? Math.Clamp(CoolnessScore
            + BodyIsolationScore * 0.08
            + BodyPartPriorityScore * 0.06
            + (IsHandDominated && HandProofScore < 0.30 && Kind != BeatMusicDanceMoveKind.ClapHit ? -0.10 : 0.0), 0, 1)
        : Math.Clamp(Strength * 0.34 + Confidence * 0.34 + RhythmScore * 0.20 + BodyIsolationScore * 0.08 + BodyPartPriorityScore * 0.06 + (IsImpactMove ? 0.06 : 0), 0, 1);
}
