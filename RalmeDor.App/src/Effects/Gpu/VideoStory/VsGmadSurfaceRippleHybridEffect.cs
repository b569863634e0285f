using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// VS|GMAD.SurfaceRipple: the VS.GMAD.SurfaceRipple.ps kernel on the slide's target.
/// </summary>
public sealed class VsGmadSurfaceRippleHybridEffect : VsGmadHybridEffectBase
{
    public VsGmadSurfaceRippleHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.GMAD.SurfaceRipple.ps";

    protected override string LogTag => "VS_GMAD_SURFACE_RIPPLE";

    /// <summary>
    /// 0.88 is the default strength for the runner when the slide supplies none. No micro animation
    /// follows.
    /// </summary>
    protected override float DefaultIntensity => 0.88f;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => GmadLocalShaderParamBuilder.BuildSurfaceRipple(slide, progress, intensity, fade, seed, time, fps);
}
