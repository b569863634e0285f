using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// VS|GMAD.ReflectionMismatch: the VS.GMAD.ReflectionMismatch.ps kernel on the slide's target.
/// </summary>
public sealed class VsGmadReflectionMismatchHybridEffect : VsGmadHybridEffectBase
{
    public VsGmadReflectionMismatchHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.GMAD.ReflectionMismatch.ps";

    protected override string LogTag => "VS_GMAD_REFLECTION";

    /// <summary>
    /// 0.92 is the default strength handed to the runner when the slide supplies none.
    /// </summary>
    protected override float DefaultIntensity => 0.92f;

    /// <summary>
    /// The parameters come from BuildReflectionMismatch; no micro animation follows the kernel.
    /// </summary>
    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => GmadLocalShaderParamBuilder.BuildReflectionMismatch(slide, progress, intensity, fade, seed, time, fps);
}
