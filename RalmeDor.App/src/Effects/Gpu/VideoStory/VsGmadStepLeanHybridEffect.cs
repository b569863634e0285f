using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.MicroAnimation;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// VS|GMAD.StepLeanV1: the VS.GMAD.StepLean.ps kernel on the slide's target, with the StepLean micro animation over it.
/// </summary>
public sealed class VsGmadStepLeanHybridEffect : VsGmadHybridEffectBase
{
    public VsGmadStepLeanHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.GMAD.StepLean.ps";

    protected override string LogTag => "VS_GMAD_STEP_LEAN";

    /// <summary>
    /// StepLean runs after the kernel. With no override, its gain falls back to 1 when the slide
    /// sets no intensity.
    /// </summary>
    protected override VsMicroAnimationKind MicroAnimationKind => VsMicroAnimationKind.StepLean;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => GmadLocalShaderParamBuilder.BuildParticleCarry(slide, progress, intensity, fade, seed, time, fps);
}
