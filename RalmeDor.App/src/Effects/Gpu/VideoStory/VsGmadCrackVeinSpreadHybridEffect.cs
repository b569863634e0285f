/*
 * Configures the crack-vein variant of VsGmadHybridEffectBase: kernel name, log tag and default
 * intensity, with parameters from GmadLocalShaderParamBuilder.BuildCrackVein.
 */
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.MicroAnimation;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// VS|GMAD.CrackVeinSpread — crack/vein mask를 유지하는 범위가 아주 조금 확장되는 frame-local 재연출.
/// </summary>
public sealed class VsGmadCrackVeinSpreadHybridEffect : VsGmadHybridEffectBase
{
    /// <summary>
    /// The executor, null or not, is handed unchanged to the base constructor.
    /// </summary>
    public VsGmadCrackVeinSpreadHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.GMAD.CrackVeinSpread.ps";

    protected override string LogTag => "VS_GMAD_CRACK";

    /// <summary>
    /// MicroAnimationKind is left to the base class, since this variant does not override it.
    /// </summary>
    protected override float DefaultIntensity => 0.98f;

    /// <summary>
    /// Forwards every argument as-is to the crack-vein builder.
    /// </summary>
    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => GmadLocalShaderParamBuilder.BuildCrackVein(slide, progress, intensity, fade, seed, time, fps);
}
