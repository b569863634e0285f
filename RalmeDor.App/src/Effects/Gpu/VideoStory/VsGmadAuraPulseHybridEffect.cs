/*
 * Configures the aura variant of VsGmadHybridEffectBase with its kernel, log tag and default
 * intensity, and builds parameters through GmadLocalShaderParamBuilder.BuildAuraPulse.
 */
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.MicroAnimation;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// VS|GMAD.AuraPulse — subject 주변 soft aura가 낮은 주기로 커졌다 작아지는 프레임.
/// </summary>
public sealed class VsGmadAuraPulseHybridEffect : VsGmadHybridEffectBase
{
    /// <summary>
    /// Only forwards the executor, which may be null, to the base.
    /// </summary>
    public VsGmadAuraPulseHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.GMAD.AuraPulse.ps";

    protected override string LogTag => "VS_GMAD_AURA";

    /// <summary>
    /// MicroAnimationKind is not overridden here, so the base class value applies.
    /// </summary>
    protected override float DefaultIntensity => 1f;

    /// <summary>
    /// All seven arguments pass through unchanged to the aura builder.
    /// </summary>
    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => GmadLocalShaderParamBuilder.BuildAuraPulse(slide, progress, intensity, fade, seed, time, fps);
}
