/*
 * Renders a slide with the VS.ShadowDelay shader through the dual-input GPU runner. It falls back
 * to the registered VS|PassThrough effect when there is no executor, no hardware support, no video
 * source, or a failure. Each fallback is first recorded on the job's GpuEffectIsland with a
 * reason. The IGpuAcceleratedSlideEffect properties report the same kernel and the same
 * availability check that RenderAsync applies.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using Serilog;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public sealed class VsShadowDelayHybridEffect : ISlideEffect, IGpuAcceleratedSlideEffect
{
    private static readonly ILogger Log = Serilog.Log.ForContext<VsShadowDelayHybridEffect>();
    private readonly GpuPixelKernelExecutor _gpu;
    private const string KernelSuffix = "VS.ShadowDelay.ps";
    private readonly ISlideEffect _cpuFallback = new PassThroughFallback();

    public VsShadowDelayHybridEffect(GpuPixelKernelExecutor gpu)
    {
        _gpu = gpu;
    }

    public string GpuBackendName => "D3D11/HLSL";
    public string GpuKernelName => KernelSuffix;
    /// <summary>
    /// Uses the same test as the first guard in RenderAsync.
    /// </summary>
    public bool IsGpuExecutorAvailable => _gpu is not null && GpuCapabilityCheck.HasHardwareSupport;
    public string CpuFallbackBehavior => "PassThrough";

    /// <summary>
    /// Looks up VS|PassThrough in the registry on every render call instead of holding a resolved
    /// instance.
    /// </summary>
    private sealed class PassThroughFallback : ISlideEffect
    {
        public Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
            => EffectRegistry.ResolveOrThrow("VS|PassThrough").RenderAsync(slide, job, cancellationToken);
    }

    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        if (_gpu is null || !GpuCapabilityCheck.HasHardwareSupport)
        {
            job.GpuEffectIsland.MarkCpuFallback(0, slide, "GPU unavailable or disabled.");
            Log.Information("[VS_SHADOWDELAY][CPU_FALLBACK] Reason=GPU unavailable");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }

        // Only video sources are sent to the dual runner; any other source kind is recorded and
        // rendered through the fallback.
        if (slide.PrimarySource is not VideoMediaSource)
        {
            job.GpuEffectIsland.MarkCpuFallback(0, slide, "GPU shader requires video source.");
            Log.Warning("[VS_SHADOWDELAY][CPU_FALLBACK] Reason=Non-video source");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            try
            {
                // The kernel is run with defaultIntensity 0.8 and defaultDelayFrames 10. The
                // callback returns an eight-value tuple in which only the first slot, the ghost
                // value from EffectParams (default 1.0), is non-zero.
                return await GpuVideoStoryEffectRunner.TryRunDualAsync(
                    _gpu, slide, job, KernelSuffix, cancellationToken,
                    defaultIntensity: 0.8f,
                    defaultDelayFrames: 10,
                    paramProvider: (p, i, f, s, t, fps) =>
                    {
                        var ghost = (float)(slide.EffectParams is not null && slide.EffectParams.TryGetValue("ghost", out var gv) ? gv : 1.0);
                        return (ghost, 0f, 0f, 0f, 0f, 0f, 0f, (0f));
                    }).ConfigureAwait(false);
            }
            catch (System.Exception ex)
            {
                // Catches every failure of the GPU run, records the exception message on the job,
                // and renders through the fallback.
                job.GpuEffectIsland.MarkCpuFallback(0, slide, ex.Message);
                Log.Warning(ex, "[VS_SHADOWDELAY][CPU_FALLBACK] Reason=GPU failed -> fallback");
                return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (System.Exception ex)
        {
            // Only receives exceptions thrown inside the inner handler, such as from recording the
            // fallback or from the fallback render itself. It records the message, logs at error
            // level and calls the fallback once more.
            job.GpuEffectIsland.MarkCpuFallback(0, slide, ex.Message);
            Log.Error(ex, "[VS_SHADOWDELAY][CPU_FALLBACK] Reason=Exception");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }
    }
}
