using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory;
using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;
using RalmeDor.Core.RenderEngineV2.Effects;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// The video-story motion, payoff and transition effects under the ids that the effect plan and
/// the hook planner write into slides. Single-source effects take a still or a clip; transitions
/// need a second image.
/// </summary>
public static class VideoStoryEffectRegistry
{
    /// <summary>
    /// Each id is registered together with its media contract. Renaming an id breaks the plans and
    /// slides that carry it.
    /// </summary>
    public static void RegisterAll(GpuPixelKernelExecutor gpu)
    {
        RegisterSingle(VideoStoryEffectDefaults.MotionEffectId, new VsCineAnchorFlowHybridEffect(gpu));
        RegisterSingle(VideoStoryEffectDefaults.PayoffEffectId, new VsCinePayoffLockHybridEffect(gpu));
        RegisterSingle("VS|Motion.CineHookPulse", new VsCineHookPulseHybridEffect(gpu));
        RegisterSingle("VS|Motion.DeepMotionFlow", new VsDeepMotionFlowHybridEffect(gpu));
        RegisterSingle("VS|Payoff.PresenceShock", new VsPayoffPresenceShockHybridEffect(gpu));
        RegisterSingle("VS|ShadowDelay", new VsShadowDelayHybridEffect(gpu));
        RegisterSingle("VS|FocusSubject", new VsFocusSubjectHybridEffect(gpu));

        RegisterTransition(TransitionEffectIds.CineThreeStageGate, new VsTransitionCineThreeStageHybridEffect(gpu));
        RegisterTransition(TransitionEffectIds.CineForwardGate, new VsTransitionCineForwardGateHybridEffect(gpu));
        RegisterTransition(TransitionEffectIds.RevealTearMorph, new VsTransitionRevealTearMorphHybridEffect(gpu));
        RegisterTransition("VS|Transition.SD.SingularityShear", new VsTransitionSingularityShearHybridEffect(gpu));
    }

    /// <summary>
    /// Single-source effects are marked media-safe, so they run on a still or a clip.
    /// </summary>
    private static void RegisterSingle(string id, ISlideEffect effect)
    {
        EffectRegistry.Register(id, effect);
        EffectRegistry.SetEffectKeyContract(id, EffectMediaContract.MediaSafeSingleSource);
    }

    /// <summary>
    /// Transitions are limited to images and need a second source.
    /// </summary>
    private static void RegisterTransition(string id, ISlideEffect effect)
    {
        EffectRegistry.Register(id, effect);
        EffectRegistry.SetEffectKeyContract(id, EffectMediaContract.ImageOnlyDualSource);
    }
}
