/*
 * Renders one slide through a GPU pixel kernel and falls back to a CPU pass-through effect in two
 * cases: when no executor or hardware support is present, or when the GPU run throws. On the GPU
 * route, RenderAsync hands the kernel name, slide, job and token to
 * GpuVideoStoryEffectRunner.RunSingleAsyncV2. It also passes a callback that builds a
 * StoryShaderParamSet from the slide's EffectParams, using fixed defaults for absent keys. The
 * pass-through effect is resolved once in the constructor and shared by both fallback routes.
 */
using Serilog;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public sealed class VsCineHookPulseHybridEffect : ISlideEffect
{
    private static readonly ILogger Log = Serilog.Log.ForContext<VsCineHookPulseHybridEffect>();
    /// <summary>
    /// A null executor sends every render to the CPU pass-through. The field is readonly, so that
    /// choice is fixed for the lifetime of the instance.
    /// </summary>
    private readonly GpuPixelKernelExecutor? _gpu;
    private readonly ISlideEffect _cpuFallback;
    /// <summary>
    /// Kernel name handed to the runner on every GPU render; it is the only thing that selects
    /// which shader this effect runs.
    /// </summary>
    private const string KernelSuffix = "VS.CineHookPulse.ps";

    public VsCineHookPulseHybridEffect(GpuPixelKernelExecutor? gpu)
    {
        _gpu = gpu;
        // Resolved once here rather than per render, so the unavailable branch and the exception
        // branch in RenderAsync reuse the same instance.
        _cpuFallback = EffectRegistry.ResolveOrThrow("VS|PassThrough");
    }

    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        // GpuCapabilityCheck is read on every render, not only in the constructor. A GPU that
        // becomes unavailable later is still routed to the CPU pass-through. This path writes no
        // log entry.
        if (_gpu == null || !GpuCapabilityCheck.HasHardwareSupport)
        {
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }

        // Any exception surfacing from the awaited runner call is caught below,
        // OperationCanceledException included, and the slide is then rendered by the pass-through
        // with the same token.
        try
        {
            return await GpuVideoStoryEffectRunner.RunSingleAsyncV2(
                _gpu,
                KernelSuffix,
                slide,
                job,
                cancellationToken,
                defaultIntensity: 0.42f,
                paramProvider: (progress, intensity, fade, seed, time, fps) =>
                {
                    // Each line reads one key from EffectParams and uses its literal default when
                    // the dictionary is null or the key is missing; the chosen value is then
                    // narrowed to float. With EffectParams null, every field takes its default,
                    // e.g. pulse 0.52, zoom 0.008, edgeBoost 0.14. The set depends on
                    // slide.EffectParams alone.
                    var pulse = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("pulse", out var pulseValue) ? pulseValue : 0.52);
                    var zoom = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("zoom", out var zoomValue) ? zoomValue : 0.008);
                    var edgeBoost = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("edgeBoost", out var edgeBoostValue) ? edgeBoostValue : 0.14);
                    var lifeProfile = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeProfile", out var lifeProfileValue) ? lifeProfileValue : 0.18);
                    var lifeAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeAmount", out var lifeAmountValue) ? lifeAmountValue : 0.05);
                    var centerX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerX", out var centerXValue) ? centerXValue : 0.5);
                    var centerY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerY", out var centerYValue) ? centerYValue : 0.48);
                    var radius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("radius", out var radiusValue) ? radiusValue : 0.12);
                    // The secondary point defaults to the already resolved primary center, so
                    // these lines must stay after centerX and centerY. For example, with centerX
                    // supplied as 0.3 and secondaryX absent, secondaryX becomes 0.3.
                    var secondaryX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryX", out var secondaryXValue) ? secondaryXValue : centerX);
                    var secondaryY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryY", out var secondaryYValue) ? secondaryYValue : centerY);
                    var secondaryRadius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryRadius", out var secondaryRadiusValue) ? secondaryRadiusValue : 0.10);
                    var particleAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("particleAmount", out var particleAmountValue) ? particleAmountValue : 0.03);
                    var lightPulseAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lightPulseAmount", out var lightPulseAmountValue) ? lightPulseAmountValue : 0.06);
                    var shadowAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("shadowAmount", out var shadowAmountValue) ? shadowAmountValue : 0.04);
                    var sourceDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("sourceDrift", out var sourceDriftValue) ? sourceDriftValue : 0.003);
                    var destDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("destDrift", out var destDriftValue) ? destDriftValue : 0.006);
                    // The sixteen values are positional and must stay in the StoryShaderParamSet
                    // constructor's order. Here pulse, zoom and edgeBoost fill the first three
                    // slots.
                    return new StoryShaderParamSet(pulse, zoom, edgeBoost, lifeProfile, lifeAmount, centerX, centerY, radius, secondaryX, secondaryY, secondaryRadius, particleAmount, lightPulseAmount, shadowAmount, sourceDrift, destDrift);
                }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A GPU failure, unlike the unavailable branch, is logged as a warning with the
            // exception before the slide is re-rendered through the pass-through.
            Log.Warning(ex, "[VS_CINEHOOKPULSE][CPU_FALLBACK] Reason=GPU failed -> fallback");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }
    }
}
