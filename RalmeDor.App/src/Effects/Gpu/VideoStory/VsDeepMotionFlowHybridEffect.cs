/*
 * Renders one slide with a runtime-compiled GPU kernel, falling back to the CPU pass-through when
 * there is no executor, no hardware support, or any failure inside the try. Before the runner
 * starts, the kernel is compiled from its HLSL source. The parameter set is built from
 * EffectParams with defaults, and is then passed, together with the raw EffectParams, through
 * MotionShaderQualityBridge.Apply. The runner receives the adjusted set.
 */
using Serilog;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public sealed class VsDeepMotionFlowHybridEffect : ISlideEffect
{
    private static readonly ILogger Log = Serilog.Log.ForContext<VsDeepMotionFlowHybridEffect>();
    /// <summary>
    /// When null, RenderAsync never compiles the shader or calls the runner; every render uses the
    /// pass-through.
    /// </summary>
    private readonly GpuPixelKernelExecutor? _gpu;
    private readonly ISlideEffect _cpuFallback;
    private const string KernelSuffix = "VS.DeepMotionFlow.ps";

    public VsDeepMotionFlowHybridEffect(GpuPixelKernelExecutor? gpu)
    {
        _gpu = gpu;
        // Fetched once here; both fallback branches below reuse this instance.
        _cpuFallback = EffectRegistry.ResolveOrThrow("VS|PassThrough");
    }

    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        // Checked on each call rather than cached, and this branch neither logs nor marks the job
        // before falling back.
        if (_gpu == null || !GpuCapabilityCheck.HasHardwareSupport)
        {
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }

        // Because the shader compile sits inside this try, a compile failure takes the same
        // warning-and-pass-through route as a failed GPU run.
        try
        {
            // 실제 렌더에서 runtime HLSL을 명시 컴파일하고, 그 다음 slide read를 시작한다.
            RuntimePixelShaderCompiler.EnsureCompiled(KernelSuffix, "VS.DeepMotionFlow.hlsl");

            return await GpuVideoStoryEffectRunner.RunSingleAsyncV2(
                _gpu,
                KernelSuffix,
                slide,
                job,
                cancellationToken,
                defaultIntensity: 1.12f,
                paramProvider: (progress, intensity, fade, seed, time, fps) =>
                {
                    // Lookups fall back to literal defaults when EffectParams is null or lacks the
                    // key; the result is cast to float. An empty slide therefore starts from
                    // strength 1.0, noiseScale 1.42, speed 0.24, radius 0.26.
                    var strength = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("strength", out var strengthValue) ? strengthValue : 1.0);
                    var noiseScale = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("noiseScale", out var noiseScaleValue) ? noiseScaleValue : 1.42);
                    var speed = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("speed", out var speedValue) ? speedValue : 0.24);
                    var lifeProfile = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeProfile", out var lifeProfileValue) ? lifeProfileValue : 0.56);
                    var lifeAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeAmount", out var lifeAmountValue) ? lifeAmountValue : 0.34);
                    var centerX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerX", out var centerXValue) ? centerXValue : 0.5);
                    var centerY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerY", out var centerYValue) ? centerYValue : 0.48);
                    var radius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("radius", out var radiusValue) ? radiusValue : 0.26);
                    // Unlike the other effects, the secondary point has fixed defaults of 0.56 and
                    // 0.52 instead of copying the primary center. Moving centerX alone leaves the
                    // secondary point where it was.
                    var secondaryX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryX", out var secondaryXValue) ? secondaryXValue : 0.56);
                    var secondaryY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryY", out var secondaryYValue) ? secondaryYValue : 0.52);
                    var secondaryRadius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryRadius", out var secondaryRadiusValue) ? secondaryRadiusValue : 0.20);
                    var particleAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("particleAmount", out var particleAmountValue) ? particleAmountValue : 0.07);
                    var lightPulseAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lightPulseAmount", out var lightPulseAmountValue) ? lightPulseAmountValue : 0.07);
                    var shadowAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("shadowAmount", out var shadowAmountValue) ? shadowAmountValue : 0.10);
                    var sourceDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("sourceDrift", out var sourceDriftValue) ? sourceDriftValue : 0.036);
                    var destDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("destDrift", out var destDriftValue) ? destDriftValue : 0.044);

                    // Built positionally in the sixteen-slot order of StoryShaderParamSet; this
                    // set is not returned directly.
                    var p = new StoryShaderParamSet(strength, noiseScale, speed, lifeProfile, lifeAmount, centerX, centerY, radius, secondaryX, secondaryY, secondaryRadius, particleAmount, lightPulseAmount, shadowAmount, sourceDrift, destDrift);
                    // The bridge receives the effect key, the built set and the raw EffectParams,
                    // and its return value is what the runner gets.
                    return MotionShaderQualityBridge.Apply("VS|Motion.DeepMotionFlow", p, slide.EffectParams);
                }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Logged as a warning with the exception; compile and runner failures alike end in a
            // pass-through render of the same slide.
            Log.Warning(ex, "[VS_DEEP_MOTION_FLOW][CPU_FALLBACK] Reason=GPU failed -> fallback");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }
    }
}
