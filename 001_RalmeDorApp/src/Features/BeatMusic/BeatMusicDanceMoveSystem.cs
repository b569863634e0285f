using RalmeDor.App.Effects.EffectBuilder;
using RalmeDor.App.ObdemexCanvas.Motion;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Audio;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// Fallback is the last member, so a default value of this enum is ClapHit rather than Fallback.
/// </summary>
internal enum BeatMusicDanceMoveKind
{
    ClapHit,
    FootworkShuffle,
    ArmWave,
    JumpLanding,
    SpinTurn,
    PosePulse,
    LowMotion,
    HipSwing,
    HipCircle,
    CoreWave,
    BodyRoll,
    Bounce,
    FootTap,
    StepHit,
    DirectionChange,
    Fallback
}

/// <summary>
/// FullFrame is the default value, so a move with no region set applies to the whole frame.
/// </summary>
internal enum BeatMusicDanceTargetRegion
{
    FullFrame,
    UpperBody,
    Arms,
    Core,
    Hips,
    LowerBody,
    Feet,
    Background
}

/// <summary>
/// The peak source records whether a move peak came from zones, pose, both fused, or a fallback.
/// </summary>
internal enum BeatMusicMovePeakSource
{
    Zone,
    Pose,
    Fusion,
    Fallback
}

/// <summary>
/// Unknown is the default value, so a move with no phase set reads as unknown rather than as a
/// peak.
/// </summary>
internal enum BeatMusicMovePhase
{
    Unknown,
    Windup,
    Peak,
    Recovery
}

internal enum BeatMusicMovePhraseStrategy
{
    CleanHighlight,
    FlowCut,
    HypeCut,
    ImpactCut
}
