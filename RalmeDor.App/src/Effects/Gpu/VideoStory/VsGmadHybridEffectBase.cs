using Serilog;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.App.Effects.Gpu.VideoStory.MicroAnimation;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// Shared body of the GMAD and Scene Director local hybrid effects: one kernel run through the
/// video-story runner with the effect's own parameters, an optional micro animation on top, and
/// the pass-through effect when the GPU is missing or fails.
/// </summary>
public abstract class VsGmadHybridEffectBase : ISlideEffect, IGpuAcceleratedSlideEffect
{
    private static readonly ILogger Log = Serilog.Log.ForContext<VsGmadHybridEffectBase>();
    private readonly GpuPixelKernelExecutor? _gpu;
    private readonly ISlideEffect _cpuFallback;

    protected VsGmadHybridEffectBase(GpuPixelKernelExecutor? gpu)
    {
        _gpu = gpu;
        // The fallback is resolved once per instance, at construction, not on each render.
        _cpuFallback = EffectRegistry.ResolveOrThrow("VS|PassThrough");
    }

    protected abstract string KernelSuffix { get; }

    protected abstract string LogTag { get; }

    protected virtual float DefaultIntensity => 1f;

    protected virtual VsMicroAnimationKind MicroAnimationKind => VsMicroAnimationKind.None;

    protected abstract StoryShaderParamSet BuildParams(SlideRenderInfo slide, float progress, float intensity, float fade, float seed, float time, float fps);

    public string GpuBackendName => "D3D11/HLSL";

    public string GpuKernelName => KernelSuffix;

    /// <summary>
    /// This uses the same condition that RenderAsync checks before trying the GPU.
    /// </summary>
    public bool IsGpuExecutorAvailable => _gpu != null && GpuCapabilityCheck.HasHardwareSupport;

    public string CpuFallbackBehavior => "PassThrough";

    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        if (_gpu == null || !GpuCapabilityCheck.HasHardwareSupport)
        {
            // The fallback is recorded on the job's island before the pass-through frames are
            // produced.
            job.GpuEffectIsland.MarkCpuFallback(0, slide, "GPU unavailable or disabled.");
            Log.Information("[{Tag}][CPU_FALLBACK] Reason=GPU unavailable", LogTag);
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            IReadOnlyList<FrameContainer> frames = await GpuVideoStoryEffectRunner.RunSingleAsyncV2(
                _gpu,
                KernelSuffix,
                slide,
                job,
                cancellationToken,
                DefaultIntensity,
                (progress, intensity, fade, seed, time, fps) => BuildParams(slide, progress, intensity, fade, seed, time, fps)).ConfigureAwait(false);

            // Without a micro animation, the kernel frames are returned as they are.
            if (MicroAnimationKind == VsMicroAnimationKind.None)
                return frames;

            return VsMicroAnimationFrameProcessor.TryApply(frames, BuildMicroAnimationPlan(slide), Log, LogTag);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            job.GpuEffectIsland.MarkCpuFallback(0, slide, ex.Message);
            Log.Warning(ex, "[{Tag}][CPU_FALLBACK] Reason=GPU failed -> fallback", LogTag);
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The micro animation plays over the whole slide at the effect's target (centerX, centerY,
    /// radius), scaled by the slide's intensity.
    /// </summary>
    private VsMicroAnimationPlan BuildMicroAnimationPlan(SlideRenderInfo slide)
    {
        // A missing map, missing key or non-finite value takes the fallback.
        double Read(string key, double fallback) =>
            slide.EffectParams != null && slide.EffectParams.TryGetValue(key, out double value) && double.IsFinite(value) ? value : fallback;

        // Centres are clamped to 0..1, radius to 0..0.5 and gain to 0..1.5. A slide intensity of
        // 2.0 gives 1.5, and no intensity uses DefaultIntensity.
        return new VsMicroAnimationPlan
        {
            Kind = MicroAnimationKind,
            CenterX = Math.Clamp(Read("centerX", 0.5), 0, 1),
            CenterY = Math.Clamp(Read("centerY", 0.5), 0, 1),
            Radius = Math.Clamp(Read("radius", 0.08), 0, 0.5),
            StartSeconds = 0,
            EndSeconds = Math.Max(0, slide.DurationSeconds),
            VisibilityGain = Math.Clamp(Read("intensity", DefaultIntensity), 0, 1.5)
        };
    }
}
