using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// VS|GMAD.ParticleCarry: the VS.GMAD.ParticleCarry.ps kernel on the slide's target.
/// </summary>
public sealed class VsGmadParticleCarryHybridEffect : VsGmadHybridEffectBase
{
    public VsGmadParticleCarryHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    /// <summary>
    /// This effect has no micro animation and uses the default strength of 1, so the kernel frames
    /// are returned as rendered.
    /// </summary>
    protected override string KernelSuffix => "VS.GMAD.ParticleCarry.ps";

    protected override string LogTag => "VS_GMAD_PARTICLE_CARRY";

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => GmadLocalShaderParamBuilder.BuildParticleCarry(slide, progress, intensity, fade, seed, time, fps);
}
