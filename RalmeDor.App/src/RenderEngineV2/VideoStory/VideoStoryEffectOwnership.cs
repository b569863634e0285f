/*
 * Names who owns an effect, the role it plays and the story phase it falls in during Video Story
 * rendering.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

public enum VideoStoryEffectOwnership
{
    /// <summary>
    /// None is 0 in all three enums, so an unset value reads as None.
    /// </summary>
    None,
    MotionDefault,
    BeatAssigned,
    TransitionHandoff,
    ClipOverride,
    PayoffAccent,
    PreHookConfigured,
    SafetyFallback,
    Motion,
    Reveal
}

public enum VideoStoryEffectRole
{
    None,
    Motion,
    Reveal,
    Transition,
    PayoffAccent,
    PreHook,
    Payoff,
    PayoffBuild
}

public enum VideoStoryScenePhase
{
    None,
    PreHook,
    SceneA,
    RevealToB,
    SceneB,
    RevealToC,
    SceneC,
    Payoff,
    OutroHold,
    Build1Pulse,
    Build2Pulse
}
