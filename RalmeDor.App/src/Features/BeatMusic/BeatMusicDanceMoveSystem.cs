/*
 * Defines the vocabulary for beat music dance analysis: move kinds, the body regions they target,
 * where a move's peak came from, the move phase and how a phrase is cut. The types are enums only,
 * and their numbers follow declaration order.
 */
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Features.BeatMusic;

/// <summary>
/// ClapHit is the first member, so a default value of this enum is ClapHit rather than Fallback.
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
    Fallback,
    Hold,
    StepSnap,
    ChestHit,
    FootStamp,
    Spin,
    Sway,
    HairFlip,
    PointLift,
    Lean,
    ArmSignature,
    TorsoTwist,
    MicroPause,
    BodyPopIsolation,
    BounceStep,
    Cat,
    Clap,
    EnergyLift,
    HeadFocusPose,
    HeadReadyPose,
    HipBounce,
    HipHop,
    HipRollWave,
    Jump,
    JumpTakeoff,
    KickStep,
    PelvisCircle,
    PrecisionMicroMove,
    Refocus,
    RhythmicSway,
    ShuffleSlide,
    Sidestep,
    Slide,
    SpinFlash,
    StagePlant,
    Step,
    Twirl,
    Wave,
    WhipPan,
    ZoomImpactFrame,
    HipDrop,
    ImpactDrop,
    ChestDrop
}

internal enum BeatMusicDanceTargetRegion
{
    /// <summary>
    /// FullFrame is the default region and None has a nonzero value, so an unset field reads as
    /// FullFrame, not None.
    /// </summary>
    FullFrame,
    UpperBody,
    Arms,
    Core,
    Hips,
    LowerBody,
    Feet,
    Background,
    FullBody,
    Hands,
    Chest,
    Torso,
    Head,
    Body,
    Pelvis,
    Legs,
    None,
    Spine
}

internal enum BeatMusicMovePeakSource
{
    Zone,
    Pose,
    Fusion,
    Fallback,
    PoseCore,
    PoseLimb
}

internal enum BeatMusicMovePhase
{
    /// <summary>
    /// Windup, Peak and Recovery take 1, 2 and 3 in that order, leaving 0 for Unknown.
    /// </summary>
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
    ImpactCut,
    SingleTakeCinematic
}
