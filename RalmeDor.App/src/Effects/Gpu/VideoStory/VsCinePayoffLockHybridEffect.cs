/*
 * Renders one slide with its own GPU pixel kernel, falling back to the shared CPU pass-through
 * when the executor is null, hardware support is reported missing, or the GPU run throws. The
 * runner receives a callback that turns the slide's EffectParams into a StoryShaderParamSet, with
 * per-key defaults. The pass-through instance is looked up once at construction and reused by both
 * fallback branches.
 */
using Serilog;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public sealed class VsCinePayoffLockHybridEffect : ISlideEffect
{
    private static readonly ILogger Log = Serilog.Log.ForContext<VsCinePayoffLockHybridEffect>();
    /// <summary>
    /// Null means no GPU route at all: RenderAsync goes straight to the pass-through on every call.
    /// </summary>
    private readonly GpuPixelKernelExecutor? _gpu;
    private readonly ISlideEffect _cpuFallback;
    private const string KernelSuffix = "VS.CinePayoffLock.ps";

    public VsCinePayoffLockHybridEffect(GpuPixelKernelExecutor? gpu)
    {
        _gpu = gpu;
        // Looked up once under the "VS|PassThrough" key and kept for the instance lifetime, so no
        // registry lookup happens during rendering.
        _cpuFallback = EffectRegistry.ResolveOrThrow("VS|PassThrough");
    }

    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        // Both conditions are evaluated on every render; the hardware flag is read fresh each
        // time. This branch writes no log entry and does not touch the job.
        if (_gpu == null || !GpuCapabilityCheck.HasHardwareSupport)
        {
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }

        // Exceptions from the awaited runner call, cancellation included, land in the catch below
        // and are answered with a pass-through render.
        try
        {
            // defaultIntensity is this effect's value handed to the runner; the other effects pass
            // their own.
            return await GpuVideoStoryEffectRunner.RunSingleAsyncV2(
                _gpu,
                KernelSuffix,
                slide,
                job,
                cancellationToken,
                defaultIntensity: 1.12f,
                paramProvider: (progress, intensity, fade, seed, time, fps) =>
                {
                    // Missing keys, or a null EffectParams, yield the literal defaults; for
                    // example, an empty slide gives strength 1.28, noiseScale 0.82, speed 0.08.
                    // Whatever is found is cast to float before it enters the parameter set.
                    var strength = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("strength", out var strengthValue) ? strengthValue : 1.28);
                    var noiseScale = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("noiseScale", out var noiseScaleValue) ? noiseScaleValue : 0.82);
                    var speed = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("speed", out var speedValue) ? speedValue : 0.08);
                    var lifeProfile = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeProfile", out var lifeProfileValue) ? lifeProfileValue : 0.36);
                    var lifeAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeAmount", out var lifeAmountValue) ? lifeAmountValue : 0.08);
                    var centerX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerX", out var centerXValue) ? centerXValue : 0.5);
                    var centerY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerY", out var centerYValue) ? centerYValue : 0.44);
                    var radius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("radius", out var radiusValue) ? radiusValue : 0.14);
                    // Falls back to the centerX and centerY just resolved, so a slide that sets
                    // only the primary center moves the secondary point with it; keep the
                    // secondary lines after the primary ones.
                    var secondaryX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryX", out var secondaryXValue) ? secondaryXValue : centerX);
                    var secondaryY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryY", out var secondaryYValue) ? secondaryYValue : centerY);
                    var secondaryRadius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryRadius", out var secondaryRadiusValue) ? secondaryRadiusValue : 0.10);
                    var particleAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("particleAmount", out var particleAmountValue) ? particleAmountValue : 0.04);
                    var lightPulseAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lightPulseAmount", out var lightPulseAmountValue) ? lightPulseAmountValue : 0.18);
                    var shadowAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("shadowAmount", out var shadowAmountValue) ? shadowAmountValue : 0.06);
                    var sourceDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("sourceDrift", out var sourceDriftValue) ? sourceDriftValue : 0.004);
                    var destDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("destDrift", out var destDriftValue) ? destDriftValue : 0.005);
                    // Arguments map by position to the sixteen-slot parameter set; reordering
                    // these locals changes which shader input each value drives.
                    return new StoryShaderParamSet(strength, noiseScale, speed, lifeProfile, lifeAmount, centerX, centerY, radius, secondaryX, secondaryY, secondaryRadius, particleAmount, lightPulseAmount, shadowAmount, sourceDrift, destDrift);
                }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Logged as a warning with the exception attached; the pass-through then renders the
            // same slide, job and token.
            Log.Warning(ex, "[VS_CINEPAYOFFLOCK][CPU_FALLBACK] Reason=GPU failed -> fallback");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }
    }
}
