/*
 * Puts the Gmad VideoStory effects into the shared EffectRegistry. RegisterAll builds one hybrid
 * effect per GmadEffectIds constant, giving each the same GpuPixelKernelExecutor, and sends each
 * through Register. Register stores the effect and marks its key as supporting video.
 * GetManualEffectIds hands back GmadEffectIds.AllManualIds, which names the same eleven ids.
 */
using System.Collections.Generic;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory;
using RalmeDor.Core.RenderEngineV2.Effects;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

public static class GmadEffectRegistry
{
    /// <summary>
    /// Builds eleven effects and registers each one under its matching id, in the order the ids are
    /// declared.
    /// </summary>
    public static void RegisterAll(GpuPixelKernelExecutor gpu)
    {
        Register(GmadEffectIds.LocalBlink, new VsGmadLocalBlinkHybridEffect(gpu));
        Register(GmadEffectIds.LocalSmileCurve, new VsGmadLocalSmileCurveHybridEffect(gpu));
        Register(GmadEffectIds.ReflectionMismatch, new VsGmadReflectionMismatchHybridEffect(gpu));
        Register(GmadEffectIds.LightFlickerLocal, new VsGmadLightFlickerLocalHybridEffect(gpu));
        Register(GmadEffectIds.ShadowCreep, new VsGmadShadowCreepHybridEffect(gpu));
        Register(GmadEffectIds.AuraPulse, new VsGmadAuraPulseHybridEffect(gpu));
        Register(GmadEffectIds.ApertureCreep, new VsGmadApertureCreepHybridEffect(gpu));
        Register(GmadEffectIds.SurfaceRipple, new VsGmadSurfaceRippleHybridEffect(gpu));
        Register(GmadEffectIds.CrackVeinSpread, new VsGmadCrackVeinSpreadHybridEffect(gpu));
        Register(GmadEffectIds.ParticleCarry, new VsGmadParticleCarryHybridEffect(gpu));
        Register(GmadEffectIds.StepLeanV1, new VsGmadStepLeanHybridEffect(gpu));
    }

    /// <summary>
    /// Returns the shared static list itself, so every call gets the same instance.
    /// </summary>
    public static IReadOnlyList<string> GetManualEffectIds() => GmadEffectIds.AllManualIds;

    /// <summary>
    /// Every Gmad effect goes through this helper, so each registered id is also flagged for video
    /// with that same id.
    /// </summary>
    private static void Register(string id, ISlideEffect effect)
    {
        EffectRegistry.Register(id, effect);
        EffectRegistry.MarkEffectKeySupportsVideo(id);
    }
}
