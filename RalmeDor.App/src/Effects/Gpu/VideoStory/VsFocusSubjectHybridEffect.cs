/*
 * Renders one slide with a GPU pixel kernel and falls back to the CPU pass-through when the
 * executor is null, hardware support is missing, or the GPU run throws. The runner gets a callback
 * that builds a StoryShaderParamSet from the slide's EffectParams. In that set, the life,
 * particle, light, shadow and drift terms default to zero. Both fallback branches log; neither
 * records anything on the job.
 */
using Serilog;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// Implements only ISlideEffect, so unlike VsDepthPullHybridEffect it reports no GPU metadata and
/// records no fallback on job.GpuEffectIsland.
/// </summary>
public sealed class VsFocusSubjectHybridEffect : ISlideEffect
{
    private static readonly ILogger Log = Serilog.Log.ForContext<VsFocusSubjectHybridEffect>();
    private readonly GpuPixelKernelExecutor? _gpu;
    private readonly ISlideEffect _cpuFallback;
    private const string KernelSuffix = "VS.FocusSubject.ps";

    public VsFocusSubjectHybridEffect(GpuPixelKernelExecutor? gpu)
    {
        _gpu = gpu;
        _cpuFallback = EffectRegistry.ResolveOrThrow("VS|PassThrough");
    }

    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        // Read anew on every render, so losing hardware support after construction still routes
        // here.
        if (_gpu == null || !GpuCapabilityCheck.HasHardwareSupport)
        {
            // Logged at information level with no exception, then the pass-through renders the
            // slide unchanged by this effect.
            Log.Information("[VS_FOCUSSUBJECT][CPU_FALLBACK] Reason=GPU unavailable");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }

        // A throw from the awaited runner, including cancellation, is caught below and turned into
        // a pass-through render.
        try
        {
            return await GpuVideoStoryEffectRunner.RunSingleAsyncV2(
                _gpu,
                KernelSuffix,
                slide,
                job,
                cancellationToken,
                defaultIntensity: 1f,
                paramProvider: (progress, intensity, fade, seed, time, fps) =>
                {
                    // Each value comes from EffectParams when the dictionary exists and has the
                    // key, otherwise from the literal default, and is then cast to float. An empty
                    // slide yields strength 1.08, noiseScale 0.96, speed 0.1, radius 0.16.
                    var strength = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("strength", out var strengthValue) ? strengthValue : 1.08);
                    var noiseScale = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("noiseScale", out var noiseScaleValue) ? noiseScaleValue : 0.96);
                    var speed = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("speed", out var speedValue) ? speedValue : 0.1);
                    // Defaults of 0.00 here and in the later amount and drift lines mean these
                    // terms contribute nothing unless the slide sets them explicitly.
                    var lifeProfile = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeProfile", out var lifeProfileValue) ? lifeProfileValue : 0.00);
                    var lifeAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeAmount", out var lifeAmountValue) ? lifeAmountValue : 0.00);
                    var centerX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerX", out var centerXValue) ? centerXValue : 0.5);
                    var centerY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerY", out var centerYValue) ? centerYValue : 0.46);
                    var radius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("radius", out var radiusValue) ? radiusValue : 0.16);
                    // Copies the resolved primary center when absent; with centerY supplied as 0.6
                    // and secondaryY missing, secondaryY is 0.6.
                    var secondaryX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryX", out var secondaryXValue) ? secondaryXValue : centerX);
                    var secondaryY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryY", out var secondaryYValue) ? secondaryYValue : centerY);
                    var secondaryRadius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryRadius", out var secondaryRadiusValue) ? secondaryRadiusValue : 0.12);
                    var particleAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("particleAmount", out var particleAmountValue) ? particleAmountValue : 0.00);
                    var lightPulseAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lightPulseAmount", out var lightPulseAmountValue) ? lightPulseAmountValue : 0.00);
                    var shadowAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("shadowAmount", out var shadowAmountValue) ? shadowAmountValue : 0.00);
                    var sourceDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("sourceDrift", out var sourceDriftValue) ? sourceDriftValue : 0.00);
                    var destDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("destDrift", out var destDriftValue) ? destDriftValue : 0.00);
                    // Positional order must match the sixteen-slot StoryShaderParamSet
                    // constructor.
                    return new StoryShaderParamSet(strength, noiseScale, speed, lifeProfile, lifeAmount, centerX, centerY, radius, secondaryX, secondaryY, secondaryRadius, particleAmount, lightPulseAmount, shadowAmount, sourceDrift, destDrift);
                }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Warning with the exception attached; the same slide, job and token then go to the
            // pass-through.
            Log.Warning(ex, "[VS_FOCUSSUBJECT][CPU_FALLBACK] Reason=GPU failed -> fallback");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }
    }
}
