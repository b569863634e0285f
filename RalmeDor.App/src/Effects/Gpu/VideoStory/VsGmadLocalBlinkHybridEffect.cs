using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.MicroAnimation;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// VS|GMAD.LocalBlink: the VS.GMAD.LocalBlink.ps kernel on the slide's target, with the Blink micro animation over it.
/// </summary>
public sealed class VsGmadLocalBlinkHybridEffect : VsGmadHybridEffectBase
{
    public VsGmadLocalBlinkHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.GMAD.LocalBlink.ps";

    protected override string LogTag => "VS_GMAD_BLINK";

    /// <summary>
    /// 0.90 is the runner default and also the Blink gain when the slide sets no intensity.
    /// </summary>
    protected override float DefaultIntensity => 0.90f;

    /// <summary>
    /// Blink runs over the kernel output at the slide's centerX, centerY and radius.
    /// </summary>
    protected override VsMicroAnimationKind MicroAnimationKind => VsMicroAnimationKind.Blink;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => GmadLocalShaderParamBuilder.BuildBlink(slide, progress, intensity, fade, seed, time, fps);
}
