/*
 * Two effect classes supply the kernel suffix, log tag, default intensity and shader parameters
 * that VsGmadHybridEffectBase asks for through its overrides. VsSdBeatPackHybridEffect takes all
 * four at construction, so one class can serve many beat-pack variants. VsSdBeatPullHybridEffect
 * hard-codes the lens-push kernel and its parameter builder.
 */
using System;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

public sealed class VsSdBeatPackHybridEffect : VsGmadHybridEffectBase
{
    private readonly string _kernelSuffix;
    private readonly string _logTag;
    private readonly float _defaultIntensity;
    /// <summary>
    /// Called with the same seven arguments that BuildParams receives, in the same order.
    /// </summary>
    private readonly Func<SlideRenderInfo, float, float, float, float, float, float, StoryShaderParamSet> _builder;

    public VsSdBeatPackHybridEffect(
        GpuPixelKernelExecutor gpu,
        string kernelSuffix,
        string logTag,
        float defaultIntensity,
        Func<SlideRenderInfo, float, float, float, float, float, float, StoryShaderParamSet> builder)
        : base(gpu)
    {
        // A null, empty or whitespace suffix fails at construction, so no effect object exists
        // without a kernel to name.
        _kernelSuffix = string.IsNullOrWhiteSpace(kernelSuffix)
            ? throw new ArgumentException("Kernel suffix is required.", nameof(kernelSuffix))
            : kernelSuffix;

        // A blank tag falls back to a fixed tag instead of throwing.
        _logTag = string.IsNullOrWhiteSpace(logTag)
            ? "VS_SD_BEAT_PACK"
            : logTag;

        // Out-of-range values are clamped: 0 becomes 0.1 and 10 becomes 4.
        _defaultIntensity = Math.Clamp(defaultIntensity, 0.1f, 4f);
        _builder = builder ?? throw new ArgumentNullException(nameof(builder));
    }

    protected override string KernelSuffix => _kernelSuffix;
    protected override string LogTag => _logTag;
    protected override float DefaultIntensity => _defaultIntensity;

    protected override StoryShaderParamSet BuildParams(
        SlideRenderInfo slide,
        float progress,
        float intensity,
        float fade,
        float seed,
        float time,
        float fps)
    {
        // Passes every argument straight to the delegate, unchanged.
        return _builder(slide, progress, intensity, fade, seed, time, fps);
    }
}

public sealed class VsSdBeatPullHybridEffect : VsGmadHybridEffectBase
{
    public VsSdBeatPullHybridEffect(GpuPixelKernelExecutor gpu)
        : base(gpu)
    {
    }

    /// <summary>
    /// Runs the lens-push kernel, not a separate pull kernel, as the log tag also shows.
    /// </summary>
    protected override string KernelSuffix => "VS.SD.BeatLensPushPro.ps";
    protected override string LogTag => "VS_SD_BEAT_PULL_ALIAS_TO_LENS_PUSH_PRO";
    protected override float DefaultIntensity => 1.20f;

    protected override StoryShaderParamSet BuildParams(
        SlideRenderInfo slide,
        float progress,
        float intensity,
        float fade,
        float seed,
        float time,
        float fps)
    {
        // Uses the same parameter builder as lens push, so the parameters match that kernel's
        // inputs.
        return SceneDirectorLocalShaderParamBuilder.BuildBeatLensPush(
            slide,
            progress,
            intensity,
            fade,
            seed,
            time,
            fps);
    }
}
