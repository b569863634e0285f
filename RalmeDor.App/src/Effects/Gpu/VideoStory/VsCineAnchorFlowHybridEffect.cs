/*
 * Renders a slide with the VS.CineAnchorFlow.ps pixel kernel when a GPU executor and hardware
 * support are present, and otherwise through the VS|PassThrough effect. The shader parameters come
 * from the slide's EffectParams, each with a fixed default. A GPU failure falls back to
 * PassThrough, except on the BeatLab native GPU path, where it is logged as an error and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public sealed class VsCineAnchorFlowHybridEffect : ISlideEffect
{
    private readonly GpuPixelKernelExecutor? _gpu;
    /// <summary>
    /// Resolved once in the constructor and reused both for the no-GPU case and for recoverable GPU
    /// failures.
    /// </summary>
    private readonly ISlideEffect _cpuFallback;
    private static readonly ILogger Log = Serilog.Log.ForContext<VsCineAnchorFlowHybridEffect>();
    private const string KernelSuffix = "VS.CineAnchorFlow.ps";

    public VsCineAnchorFlowHybridEffect(GpuPixelKernelExecutor? gpu)
    {
        _gpu = gpu;
        _cpuFallback = EffectRegistry.ResolveOrThrow("VS|PassThrough");
    }

    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        // A null executor or missing hardware support goes straight to PassThrough, without
        // logging.
        if (_gpu == null || !GpuCapabilityCheck.HasHardwareSupport)
        {
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            return await GpuVideoStoryEffectRunner.RunSingleAsyncV2(
                _gpu,
                KernelSuffix,
                slide,
                job,
                cancellationToken,
                1.04f,
                (progress, intensity, fade, seed, time, fps) =>
                {
                    // Each value is looked up in slide.EffectParams by name and falls back to the
                    // literal beside it when the dictionary is null or lacks the key. Stored
                    // doubles are narrowed to float.
                    var strength = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("strength", out var s) ? s : 2.28);
                    var noiseScale = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("noiseScale", out var n) ? n : 1.1);
                    var speed = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("speed", out var sp) ? sp : 0.16);
                    var lifeProfile = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeProfile", out var lp) ? lp : 0.52);
                    var lifeAmount = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lifeAmount", out var la) ? la : 0.18);
                    var centerX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerX", out var cx) ? cx : 0.5);
                    var centerY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("centerY", out var cy) ? cy : 0.48);
                    var radius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("radius", out var r) ? r : 0.22);
                    // An unset secondary point defaults to the resolved center, so with no
                    // parameters both points sit at 0.5, 0.48.
                    var secondaryX = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryX", out var sx) ? sx : centerX);
                    var secondaryY = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryY", out var sy) ? sy : centerY);
                    var secondaryRadius = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("secondaryRadius", out var sr) ? sr : 0.16);
                    var particle = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("particleAmount", out var pa) ? pa : 0.10);
                    var light = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("lightPulseAmount", out var la2) ? la2 : 0.10);
                    var shadow = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("shadowAmount", out var sa) ? sa : 0.10);
                    var sourceDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("sourceDrift", out var sd) ? sd : 0.02);
                    var destDrift = (float)(slide.EffectParams != null && slide.EffectParams.TryGetValue("destDrift", out var dd) ? dd : 0.03);
                    return new StoryShaderParamSet(strength, noiseScale, speed, lifeProfile, lifeAmount, centerX, centerY, radius, secondaryX, secondaryY, secondaryRadius, particle, light, shadow, sourceDrift, destDrift);
                }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // On the BeatLab path the exception is logged and rethrown, so the caller sees the
            // failure rather than a PassThrough frame. Elsewhere it is logged as a warning, and
            // PassThrough renders the slide.
            if (IsBeatLabNativeGpuPath(slide, job))
            {
                Log.Error(ex, "[BEAT_LAB_GPU_EFFECT_REQUIRED_FAIL] Effect=VS|Motion.CineAnchorFlow Reason=GPU surface-chain failed; CPU/PassThrough fallback is blocked for BeatLab FX overlay.");
                throw;
            }

            Log.Warning(ex, "[VS_CINEANCHORFLOW][CPU_FALLBACK] Reason=GPU failed -> fallback");
            return await _cpuFallback.RenderAsync(slide, job, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True when either job flag is set, or when any of five slide flags is above 0.5. A null job
    /// or slide counts as unset.
    /// </summary>
    private static bool IsBeatLabNativeGpuPath(SlideRenderInfo? slide, RenderJob? job)
    {
        if (job?.NativeGpuBeatCardMainPathRequired == true ||
            job?.NativeGpuBeatCardPreviewJob == true)
        {
            return true;
        }

        var values = slide?.EffectParams;
        if (values == null)
        {
            return false;
        }

        return HasFlag(values, "BeatLabFxOverlayOnly")
            || HasFlag(values, "BeatLabTrueOverlayCarrier")
            || HasFlag(values, "BeatLabNoEffectSegmentDecode")
            || HasFlag(values, "BeatLabCarrierContinuity")
            || HasFlag(values, "BeatLabFxLayerStackExecutorArmed");
    }

    /// <summary>
    /// Absent keys and values of 0.5 or less count as off, so 1 is on and 0.5 is off.
    /// </summary>
    private static bool HasFlag(Dictionary<string, double> values, string key)
    {
        return values.TryGetValue(key, out var value) && value > 0.5;
    }
}
