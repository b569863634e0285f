/*
 * Renders one slide with a GPU pixel kernel and also reports GPU metadata through
 * IGpuAcceleratedSlideEffect: backend name, kernel name, executor availability and fallback
 * behavior. When the executor or hardware support is missing, and again when the GPU run throws,
 * it records a CPU fallback on job.GpuEffectIsland, logs, and renders through the pass-through.
 * The runner gets a callback that builds a StoryShaderParamSet from EffectParams, with defaults
 * that leave most secondary terms at zero.
 */
using Serilog;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// The second interface exposes the read-only properties below, which describe this effect without
/// rendering anything.
/// </summary>
public sealed class VsDepthPullHybridEffect : ISlideEffect, IGpuAcceleratedSlideEffect
{
    private static readonly ILogger Log = Serilog.Log.ForContext<VsDepthPullHybridEffect>();
    private readonly GpuPixelKernelExecutor? _gpu;
    private readonly ISlideEffect _cpuFallback;
    private const string KernelSuffix = "VS.DepthPull.ps";

    public VsDepthPullHybridEffect(GpuPixelKernelExecutor? gpu)
    {
        _gpu = gpu;
        _cpuFallback = EffectRegistry.ResolveOrThrow("VS|PassThrough");
    }

    /// <summary>
    /// Fixed string reported to callers of the interface; it does not influence how RenderAsync
    /// runs.
    /// </summary>
    public string GpuBackendName => "D3D11/HLSL";

    /// <summary>
    /// Reports the same kernel name that RenderAsync hands to the runner, so the two cannot drift
    /// apart.
    /// </summary>
    public string GpuKernelName => KernelSuffix;

    /// <summary>
    /// Same condition RenderAsync tests before choosing the GPU route. Since it reads
    /// GpuCapabilityCheck each time, its answer can change between calls.
    /// </summary>
    public bool IsGpuExecutorAvailable => _gpu != null && GpuCapabilityCheck.HasHardwareSupport;

    /// <summary>
    /// Describes the fallback that RenderAsync actually uses, the "VS|PassThrough" effect resolved
    /// in the constructor.
    /// </summary>
    public string CpuFallbackBehavior => "PassThrough";

    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        // Evaluated per render and identical to IsGpuExecutorAvailable; keep the two in step if
        // either changes.
        if (_gpu == null || !GpuCapabilityCheck.HasHardwareSupport)
        {
            // Records the fallback on the job before rendering, with a fixed reason string; the
            // exception branch records ex.Message instead.
            job.GpuEffectIsland.MarkCpuFallback(0, slide, "GPU unavailable or disabled.");
            // Logged at information level because no exception is involved; GPU failures below use
            // Warning.
            Log.Information("[VS_DEPTHPULL][CPU_FALLBACK] Reason=GPU unavailable");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }

        // Any exception from the awaited runner, cancellation included, is recorded on the job,
        // logged, and answered with a pass-through render.
        try
        {
            return await GpuVideoStoryEffectRunner.RunSingleAsyncV2(
                _gpu,
                KernelSuffix,
                slide,
                job,
                cancellationToken,
                defaultIntensity: 0.92f,
                paramProvider: (progress, intensity, fade, seed, time, fps) =>
                {
                    // Missing keys or a null EffectParams fall back to the literal default, cast
                    // to float. For this kernel, lifeProfile, lifeAmount, particleAmount,
                    // lightPulseAmount, shadowAmount and both drifts default to 0.00, so on an
                    // empty slide only strength 1.95, noiseScale 1.18, speed 0.18 and the geometry
                    // are non-zero.
                    var strength = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("strength", out var strengthValue) ? strengthValue : 1.95);
                    var noiseScale = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("noiseScale", out var noiseScaleValue) ? noiseScaleValue : 1.18);
                    var speed = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("speed", out var speedValue) ? speedValue : 0.18);
                    var lifeProfile = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeProfile", out var lifeProfileValue) ? lifeProfileValue : 0.00);
                    var lifeAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeAmount", out var lifeAmountValue) ? lifeAmountValue : 0.00);
                    var centerX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerX", out var centerXValue) ? centerXValue : 0.5);
                    var centerY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerY", out var centerYValue) ? centerYValue : 0.5);
                    var radius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("radius", out var radiusValue) ? radiusValue : 0.22);
                    // Defaults to the primary center resolved above, e.g. centerY 0.5 gives
                    // secondaryY 0.5 unless the key is supplied; the order of these lines matters.
                    var secondaryX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryX", out var secondaryXValue) ? secondaryXValue : centerX);
                    var secondaryY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryY", out var secondaryYValue) ? secondaryYValue : centerY);
                    var secondaryRadius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryRadius", out var secondaryRadiusValue) ? secondaryRadiusValue : 0.16);
                    var particleAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("particleAmount", out var particleAmountValue) ? particleAmountValue : 0.00);
                    var lightPulseAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lightPulseAmount", out var lightPulseAmountValue) ? lightPulseAmountValue : 0.00);
                    var shadowAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("shadowAmount", out var shadowAmountValue) ? shadowAmountValue : 0.00);
                    var sourceDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("sourceDrift", out var sourceDriftValue) ? sourceDriftValue : 0.00);
                    var destDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("destDrift", out var destDriftValue) ? destDriftValue : 0.00);

                    // Values go in by position; the sixteen arguments follow the
                    // StoryShaderParamSet constructor order.
                    return new StoryShaderParamSet(
                        strength,
                        noiseScale,
                        speed,
                        lifeProfile,
                        lifeAmount,
                        centerX,
                        centerY,
                        radius,
                        secondaryX,
                        secondaryY,
                        secondaryRadius,
                        particleAmount,
                        lightPulseAmount,
                        shadowAmount,
                        sourceDrift,
                        destDrift);
                }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The exception message becomes the recorded fallback reason on the job.
            job.GpuEffectIsland.MarkCpuFallback(0, slide, ex.Message);
            // The full exception is attached to the warning, while the job record keeps only its
            // message.
            Log.Warning(ex, "[VS_DEPTHPULL][CPU_FALLBACK] Reason=GPU failed -> fallback");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }
    }
}
