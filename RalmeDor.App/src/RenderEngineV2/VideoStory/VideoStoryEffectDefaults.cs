/*
 * Also holds the beat and transition timing defaults, all in seconds.
 */
namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// Canonical Video Story effect identity strings used by per-scene effect selection.
/// </summary>
public static class VideoStoryEffectDefaults
{
    public const string PassThroughEffectId = "VS|PassThrough";

    /// <summary>
    /// The motion, pre-hook and both reveal ids all point to the same effect string.
    /// </summary>
    public const string MotionEffectId = "VS|Motion.CineAnchorFlow";
    public const string PreHookEffectId = "VS|Motion.CineAnchorFlow";
    public const string RevealPrimaryEffectId = "VS|Motion.CineAnchorFlow";
    public const string RevealSecondaryEffectId = "VS|Motion.CineAnchorFlow";
    /// <summary>
    /// Payoff is the only scene effect here that uses CinePayoffLock.
    /// </summary>
    public const string PayoffEffectId = "VS|Motion.CinePayoffLock";
    /// <summary>
    /// Both transitions use the same string as TransitionEffectIds.CineThreeStageGate.
    /// </summary>
    public const string TransitionAToBEffectId = "VS|Transition.CineThreeStageGate";
    public const string TransitionBToCEffectId = "VS|Transition.CineThreeStageGate";

    public const double BeatStartOffsetSeconds = 0.04;
    public const double BeatLeadOutSeconds = 0.24;
    public const double EndLeadSeconds = 0.18;
    public const double DefaultRevealFadeSeconds = 0.42;
    public const double DefaultTransitionFadeSeconds = 0.18;
    public const double DefaultTransitionDurationSeconds = 1.65;
    public const double MinWindowSeconds = 0.10;
}
