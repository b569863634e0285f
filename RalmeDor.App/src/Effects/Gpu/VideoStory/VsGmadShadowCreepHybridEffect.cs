using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// VS|GMAD.ShadowCreep: the VS.GMAD.ShadowCreep.ps kernel on the slide's target.
/// </summary>
public sealed class VsGmadShadowCreepHybridEffect : VsGmadHybridEffectBase
{
    public VsGmadShadowCreepHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    /// <summary>
    /// This effect uses the default strength of 1 and no micro animation; only the kernel and its
    /// builder are specific.
    /// </summary>
    protected override string KernelSuffix => "VS.GMAD.ShadowCreep.ps";

    protected override string LogTag => "VS_GMAD_SHADOW_CREEP";

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => GmadLocalShaderParamBuilder.BuildShadowCreep(slide, progress, intensity, fade, seed, time, fps);
}
