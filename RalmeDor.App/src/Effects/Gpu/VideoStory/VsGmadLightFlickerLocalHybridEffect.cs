using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// VS|GMAD.LightFlickerLocal: the VS.GMAD.LightFlickerLocal.ps kernel on the slide's target.
/// </summary>
public sealed class VsGmadLightFlickerLocalHybridEffect : VsGmadHybridEffectBase
{
    public VsGmadLightFlickerLocalHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    /// <summary>
    /// There is no DefaultIntensity override, so the runner gets 1, and no micro animation runs
    /// after the kernel.
    /// </summary>
    protected override string KernelSuffix => "VS.GMAD.LightFlickerLocal.ps";

    protected override string LogTag => "VS_GMAD_LIGHT_FLICKER";

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => GmadLocalShaderParamBuilder.BuildLightFlicker(slide, progress, intensity, fade, seed, time, fps);
}
