/*
 * Holds two enums for video story validation, one sorting golden cases by category and one naming
 * release gate levels.
 */
using RalmeDor.App.Features.SceneDirector.Workspace;
using RalmeDor.App.ObdemexCanvas.Views.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Validation;

/// <summary>
/// Unknown is the default value.
/// </summary>
public enum VideoStoryGoldenCaseCategory
{
    Unknown,
    HorrorMirror,
    HauntedHallway,
    LampOrNeonFlicker,
    OceanOrReflection,
    TempleOrAura,
    ApocalypseDustSmoke,
    CreatureFace,
    NonFaceObject,
    ScriptOnly,
    WeakSourceGuarded,
    FighterEntranceSlide,
    ClimbGripRelease,
    DrivePushPullObject,
    BombDropPunchThrough,
    LaserCutOpen,
    MultiImpactCloseCall,
    FogBlackout,
    AmbientBreath,
    SabotageSuspectPeople,
    HeadTurnFollow,
    /// <summary>
    /// The two Unsupported members are declared last, after all the supported case categories.
    /// </summary>
    UnsupportedStateHint,
    UnsupportedAncientGod
}

/// <summary>
/// Gates run from least to most ready, ending with ProductionCandidate.
/// </summary>
public enum VideoStoryReleaseGateCategory
{
    InternalBuildOnly,
    InternalAlphaReady,
    ExternalAlphaReady,
    BetaCandidate,
    ProductionCandidate,
    /// <summary>
    /// PreviewOnly is declared after ProductionCandidate, so comparing numeric values would rank it
    /// above every other gate.
    /// </summary>
    PreviewOnly
}
