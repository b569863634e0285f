/*
 * Defines one GMAD variant on VsGmadHybridEffectBase by supplying its kernel name, log tag,
 * default intensity and micro-animation kind. Parameter building is delegated to
 * GmadLocalShaderParamBuilder.BuildApertureCreep.
 */
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.MicroAnimation;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// VS|GMAD.ApertureCreep — corner가 밀리며 작은 창이 천천히 열리는 프레임.
/// </summary>
public sealed class VsGmadApertureCreepHybridEffect : VsGmadHybridEffectBase
{
    /// <summary>
    /// Passes the possibly null executor straight to the base, which holds it.
    /// </summary>
    public VsGmadApertureCreepHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.GMAD.ApertureCreep.ps";

    protected override string LogTag => "VS_GMAD_APERTURE";

    protected override float DefaultIntensity => 0.94f;

    /// <summary>
    /// The only one of these three GMAD variants that overrides the micro-animation kind; it
    /// selects ApertureOpen.
    /// </summary>
    protected override VsMicroAnimationKind MicroAnimationKind => VsMicroAnimationKind.ApertureOpen;

    /// <summary>
    /// Forwards every argument unchanged to the shared builder's aperture method.
    /// </summary>
    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => GmadLocalShaderParamBuilder.BuildApertureCreep(slide, progress, intensity, fade, seed, time, fps);
}
