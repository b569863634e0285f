using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

// The Scene Director local and ambient effects: each runs its own kernel at the default strength
// of its executable spec, with parameters from SceneDirectorLocalShaderParamBuilder.

public sealed class VsSdUnstableLightHybridEffect : VsGmadHybridEffectBase
{
    /// <summary>
    /// A null executor is accepted; the base class then renders every slide through the
    /// pass-through effect.
    /// </summary>
    public VsSdUnstableLightHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    /// <summary>
    /// Passed to the video-story runner as the kernel to run, and reported as GpuKernelName, so it
    /// must match a kernel name exactly.
    /// </summary>
    protected override string KernelSuffix => "VS.SD.UnstableLight.ps";
    /// <summary>
    /// Prefixes this effect's CPU fallback log lines in the base class.
    /// </summary>
    protected override string LogTag => "VS_SD_UNSTABLE_LIGHT";
    /// <summary>
    /// Handed to the runner as the default strength. The local effects here sit above 1 (1.05 to
    /// 1.16); the ambient ones sit below it.
    /// </summary>
    protected override float DefaultIntensity => 1.08f;

    /// <summary>
    /// Only the builder method differs between these classes; the arguments are forwarded in the
    /// same order.
    /// </summary>
    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => SceneDirectorLocalShaderParamBuilder.BuildUnstableLight(slide, progress, intensity, fade, seed, time, fps);
}

/// <summary>
/// This effect has the highest default strength in this file (1.16).
/// </summary>
public sealed class VsSdPowerSurgeHybridEffect : VsGmadHybridEffectBase
{
    /// <summary>
    /// Like the other effects here, no micro animation is declared, so the kernel frames are
    /// returned unchanged.
    /// </summary>
    public VsSdPowerSurgeHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.SD.PowerSurge.ps";
    protected override string LogTag => "VS_SD_POWER_SURGE";
    protected override float DefaultIntensity => 1.16f;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => SceneDirectorLocalShaderParamBuilder.BuildPowerSurge(slide, progress, intensity, fade, seed, time, fps);
}

/// <summary>
/// Of the local effects, this one has the lowest default strength (1.05).
/// </summary>
public sealed class VsSdOminousPulseHybridEffect : VsGmadHybridEffectBase
{
    public VsSdOminousPulseHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.SD.OminousPulse.ps";
    protected override string LogTag => "VS_SD_OMINOUS_PULSE";
    protected override float DefaultIntensity => 1.05f;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => SceneDirectorLocalShaderParamBuilder.BuildOminousPulse(slide, progress, intensity, fade, seed, time, fps);
}

public sealed class VsSdDustBurstHybridEffect : VsGmadHybridEffectBase
{
    public VsSdDustBurstHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.SD.DustBurst.ps";
    protected override string LogTag => "VS_SD_DUST_BURST";
    protected override float DefaultIntensity => 1.10f;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => SceneDirectorLocalShaderParamBuilder.BuildDustBurst(slide, progress, intensity, fade, seed, time, fps);
}

/// <summary>
/// This effect and UnstableLight share the default strength of 1.08.
/// </summary>
public sealed class VsSdRevealPulseHybridEffect : VsGmadHybridEffectBase
{
    public VsSdRevealPulseHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.SD.RevealPulse.ps";
    protected override string LogTag => "VS_SD_REVEAL_PULSE";
    protected override float DefaultIntensity => 1.08f;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => SceneDirectorLocalShaderParamBuilder.BuildRevealPulse(slide, progress, intensity, fade, seed, time, fps);
}

public sealed class VsSdAttentionSweepHybridEffect : VsGmadHybridEffectBase
{
    public VsSdAttentionSweepHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.SD.AttentionSweep.ps";
    protected override string LogTag => "VS_SD_ATTENTION_SWEEP";
    protected override float DefaultIntensity => 1.06f;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => SceneDirectorLocalShaderParamBuilder.BuildAttentionSweep(slide, progress, intensity, fade, seed, time, fps);
}

/// <summary>
/// The ambient effects start here. Their default strengths run from 0.86 to 0.92, all below the
/// local effects.
/// </summary>
public sealed class VsSdAmbientDustHybridEffect : VsGmadHybridEffectBase
{
    public VsSdAmbientDustHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.SD.AmbientDust.ps";
    protected override string LogTag => "VS_SD_AMBIENT_DUST";
    /// <summary>
    /// This is the highest ambient default; DirectionalWind has the lowest at 0.86.
    /// </summary>
    protected override float DefaultIntensity => 0.92f;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => SceneDirectorLocalShaderParamBuilder.BuildAmbientDust(slide, progress, intensity, fade, seed, time, fps);
}

public sealed class VsSdHeatHazeHybridEffect : VsGmadHybridEffectBase
{
    public VsSdHeatHazeHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.SD.HeatHaze.ps";
    protected override string LogTag => "VS_SD_HEAT_HAZE";
    protected override float DefaultIntensity => 0.90f;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => SceneDirectorLocalShaderParamBuilder.BuildHeatHaze(slide, progress, intensity, fade, seed, time, fps);
}

/// <summary>
/// Built by BuildFrostLens with the same seven arguments as every other effect here.
/// </summary>
public sealed class VsSdFrostLensHybridEffect : VsGmadHybridEffectBase
{
    public VsSdFrostLensHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.SD.FrostLens.ps";
    protected override string LogTag => "VS_SD_FROST_LENS";
    protected override float DefaultIntensity => 0.88f;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => SceneDirectorLocalShaderParamBuilder.BuildFrostLens(slide, progress, intensity, fade, seed, time, fps);
}

/// <summary>
/// This is the last ambient effect. Its parameters come from BuildDirectionalWind.
/// </summary>
public sealed class VsSdDirectionalWindHybridEffect : VsGmadHybridEffectBase
{
    public VsSdDirectionalWindHybridEffect(GpuPixelKernelExecutor? gpu) : base(gpu)
    {
    }

    protected override string KernelSuffix => "VS.SD.DirectionalWind.ps";
    protected override string LogTag => "VS_SD_DIRECTIONAL_WIND";
    protected override float DefaultIntensity => 0.86f;

    protected override StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps)
        => SceneDirectorLocalShaderParamBuilder.BuildDirectionalWind(slide, progress, intensity, fade, seed, time, fps);
}
