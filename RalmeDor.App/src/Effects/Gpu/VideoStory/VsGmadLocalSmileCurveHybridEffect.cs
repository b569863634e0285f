using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.MicroAnimation;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// VS|GMAD.LocalSmileCurve: the VS.GMAD.LocalSmileCurve.ps kernel on the slide's target, with the Smile micro animation over it.
/// </summary>
public sealed class VsGmadLocalSmileCurveHybridEffect : VsGmadHybridEffectBase
{
    public VsGmadLocalSmileCurveHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.GMAD.LocalSmileCurve.ps";

    protected override string LogTag => "VS_GMAD_SMILE";

    /// <summary>
    /// Default intensity stays at 1, which is also the Smile gain when the slide gives no
    /// intensity.
    /// </summary>
    protected override VsMicroAnimationKind MicroAnimationKind => VsMicroAnimationKind.Smile;

    /// <summary>
    /// The parameters come from BuildSmile, with the arguments forwarded in the base class order.
    /// </summary>
    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => GmadLocalShaderParamBuilder.BuildSmile(slide, progress, intensity, fade, seed, time, fps);
}
