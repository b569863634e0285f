/*
 * Renders a two-image transition slide as a list of frames, going through the frames one by one.
 * It checks the inputs and reads the tuning values from the slide's effect parameters. It then
 * decodes both images once and, for each frame, works out the progress and the tail fade. Each
 * frame is tried first as a GPU dual-kernel packet. After any GPU failure, that frame and all
 * later frames are composed on the CPU instead. When hardware is present, each CPU-composed frame
 * is uploaded back as a GPU packet. Subclasses supply only the kernel name, the CPU compose mode
 * and a tag used in logs and warning keys.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Transitions;

/// <summary>
/// Base hibrid transisi: GPU path untuk source A/B, dengan fallback compose CPU.
/// </summary>
public abstract class VsTransitionBaseHybridEffect : ISlideEffect, IGpuAcceleratedSlideEffect
{
    private readonly ILogger _log;
    /// <summary>
    /// When null, every frame takes the CPU compose path and is never uploaded back as a packet.
    /// </summary>
    private readonly GpuPixelKernelExecutor? _gpu;

    protected VsTransitionBaseHybridEffect(GpuPixelKernelExecutor? gpu, ILogger log)
    {
        _gpu = gpu;
        _log = log;
    }

    /// <summary>
    /// Passed as the kernel name to the dual GPU run and shown in logs.
    /// </summary>
    protected abstract string KernelSuffix { get; }
    protected abstract VsTransitionCpuMode CpuMode { get; }
    /// <summary>
    /// Used in packet labels and in the per-job warning-once keys, so each subclass warns
    /// separately.
    /// </summary>
    protected abstract string EffectTag { get; }

    public string GpuBackendName => "D3D11/HLSL";
    public string GpuKernelName => KernelSuffix;
    public bool IsGpuExecutorAvailable => _gpu != null && GpuCapabilityCheck.HasHardwareSupport;
    public string CpuFallbackBehavior => CpuMode.ToString();

    public Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
        => RenderInternalAsync(slide, job, cancellationToken);

    private async Task<IReadOnlyList<FrameContainer>> RenderInternalAsync(SlideRenderInfo slide, RenderJob job, CancellationToken ct)
    {
        if (slide == null) throw new ArgumentNullException(nameof(slide));
        if (job == null) throw new ArgumentNullException(nameof(job));
        if (job.OutputSettings == null) throw new InvalidOperationException("[VS_TRANSITION_OUTPUT_MISSING] OutputSettings missing.");

        if (slide.PrimarySource is not ImageMediaSource a || string.IsNullOrWhiteSpace(a.PhysicalPath))
            throw new InvalidOperationException("[VS_TRANSITION_INVALID_SOURCE] PrimarySource must be ImageMediaSource.");
        if (slide.SecondarySource is not ImageMediaSource b || string.IsNullOrWhiteSpace(b.PhysicalPath))
            throw new InvalidOperationException("[VS_TRANSITION_INVALID_SOURCE] SecondarySource must be ImageMediaSource.");

        int outW = job.OutputSettings.Width;
        int outH = job.OutputSettings.Height;
        // A zero or negative frame rate falls back to 30 fps rather than failing.
        double fps = job.OutputSettings.FrameRate > 0 ? job.OutputSettings.FrameRate : 30.0;
        if (outW <= 0 || outH <= 0) throw new InvalidOperationException("[VS_TRANSITION_BAD_OUTPUT] Width/Height invalid.");

        // The duration is floored at 1 ms so the frame count and fade math never divide by or
        // round from zero. Example: 2.5 s at 30 fps gives 75 frames, and any very short slide
        // still yields 1 frame.
        double duration = slide.DurationSeconds > 0.001 ? slide.DurationSeconds : 0.001;
        int frames = Math.Max(1, (int)Math.Round(duration * fps));

        // This flag is passed unchanged to every packet-producing GPU call below.
        bool cpuBoundaryFrame = GpuFrameBoundaryCompatibility.RequiresCpuBoundaryFrames(job, out string whyCpuBoundary);

        // ── Parameter standar ──
        bool noSourceFadeOut = Get(slide.EffectParams, "transitionNoSourceFadeOut", Get(slide.EffectParams, "sceneDirectorTransitionAtomicCorridor", 0.0)) >= 0.5;
        bool useGlobalProgress = Get(slide.EffectParams, "transitionUseGlobalProgress", 0.0) >= 0.5;
        double p0 = Get(slide.EffectParams, "transitionProgressOffset", 0.0);
        double pScale = Get(slide.EffectParams, "transitionProgressScale", 1.0);
        // When the no-fade-out flag is set, the fade length is forced to zero whatever fadeOutSec
        // says.
        double fadeOutSec = noSourceFadeOut ? 0.0 : Get(slide.EffectParams, "fadeOutSec", 0.0);
        float intensity = (float)Get(slide.EffectParams, "intensity", 1.0);
        // A fractional seed is truncated toward zero by the cast.
        int seed = (int)Get(slide.EffectParams, "seed", 1337.0);

        // Keeps the fade inside [0, duration], so the tail-fade ratio below stays meaningful.
        if (fadeOutSec < 0) fadeOutSec = 0;
        if (fadeOutSec > duration) fadeOutSec = duration;

        // In global mode, the local 0..1 progress is remapped into a window. Example: with p0 =
        // 0.25 and pScale = 0.5, frames run from 0.25 to 0.75. A negative, NaN or infinite scale
        // resets to 1, and the scale is capped at 1.
        if (useGlobalProgress)
        {
            p0 = Clamp01(p0);
            if (double.IsNaN(pScale) || double.IsInfinity(pScale) || pScale < 0.0) pScale = 1.0;
            pScale = Math.Min(1.0, pScale);
        }

        // Both images are decoded and cover-fitted to the output size once, then reused for every
        // frame on both paths.
        byte[] farRgba = VsTransitionImageLoader.LoadImageAsRgbaCover(a.PhysicalPath, outW, outH);
        byte[] nearRgba = VsTransitionImageLoader.LoadImageAsRgbaCover(b.PhysicalPath, outW, outH);
        TransitionVisualEvidence evidence = TransitionVisualEvidenceHelper.Analyze(farRgba, nearRgba, outW, outH, slide.EffectParams, EffectTag);
        TransitionMotionLayerSettings layerSettings = VsTransitionMotionLayerRenderer.FromEffectParams(slide.EffectParams, false);
        TransitionMotionLayerSettings targetLayerSettings = VsTransitionMotionLayerRenderer.FromEffectParams(slide.EffectParams, true);

        // forceCpuMonotonic wins when present; monotonicReveal is read only if that key is absent.
        bool acceptanceForceCpu = Get(slide.EffectParams, "forceCpuMonotonic", Get(slide.EffectParams, "monotonicReveal", 0.0)) >= 0.5;

        bool usedGpu = !acceptanceForceCpu && _gpu != null && GpuCapabilityCheck.HasHardwareSupport;
        if (!usedGpu)
        {
            string why = acceptanceForceCpu
                ? "CPU monotonic transition mode requested."
                : "GPU unavailable or disabled.";
            // Records the fallback once for the whole slide before any frame is rendered.
            job.GpuEffectIsland.MarkCpuFallback(0, slide, why);
        }
        float transitionDominanceClamp = (float)Get(slide.EffectParams, "transitionDominanceClamp", 0.0);
        // Defaults to the full slide duration when not set.
        float transitionHoldMaxSec = (float)Get(slide.EffectParams, "transitionHoldMaxSec", duration);
        float targetRevealDelay = (float)Get(slide.EffectParams, "targetRevealDelay", 0.0);
        float targetRevealGamma = (float)Get(slide.EffectParams, "targetRevealGamma", 1.0);
        // Each of the sixteen params prefers the capitalised key and falls back to the lower-case
        // one, then to 0.
        float paramA = (float)Get(slide.EffectParams, "ParamA", Get(slide.EffectParams, "paramA", 0.0));
        float paramB = (float)Get(slide.EffectParams, "ParamB", Get(slide.EffectParams, "paramB", 0.0));
        float paramC = (float)Get(slide.EffectParams, "ParamC", Get(slide.EffectParams, "paramC", 0.0));
        float paramD = (float)Get(slide.EffectParams, "ParamD", Get(slide.EffectParams, "paramD", 0.0));
        float paramE = (float)Get(slide.EffectParams, "ParamE", Get(slide.EffectParams, "paramE", 0.0));
        float paramF = (float)Get(slide.EffectParams, "ParamF", Get(slide.EffectParams, "paramF", 0.0));
        float paramG = (float)Get(slide.EffectParams, "ParamG", Get(slide.EffectParams, "paramG", 0.0));
        float paramH = (float)Get(slide.EffectParams, "ParamH", Get(slide.EffectParams, "paramH", 0.0));
        float paramI = (float)Get(slide.EffectParams, "ParamI", Get(slide.EffectParams, "paramI", 0.0));
        float paramJ = (float)Get(slide.EffectParams, "ParamJ", Get(slide.EffectParams, "paramJ", 0.0));
        float paramK = (float)Get(slide.EffectParams, "ParamK", Get(slide.EffectParams, "paramK", 0.0));
        float paramL = (float)Get(slide.EffectParams, "ParamL", Get(slide.EffectParams, "paramL", 0.0));
        float paramM = (float)Get(slide.EffectParams, "ParamM", Get(slide.EffectParams, "paramM", 0.0));
        float paramN = (float)Get(slide.EffectParams, "ParamN", Get(slide.EffectParams, "paramN", 0.0));
        float paramO = (float)Get(slide.EffectParams, "ParamO", Get(slide.EffectParams, "paramO", 0.0));
        float paramP = (float)Get(slide.EffectParams, "ParamP", Get(slide.EffectParams, "paramP", 0.0));
        StoryShaderParamSet baseParams = TransitionVisualEvidenceHelper.BuildBaseParamSet(
            evidence, paramA, paramB, paramC, paramD, paramE, paramF, paramG, paramH,
            paramI, paramJ, paramK, paramL, paramM, paramN, paramO, paramP);

        // The locals are overwritten with the values returned by the base-param builder, so the
        // log and the per-frame constant buffer use those values rather than the raw parameters.
        paramA = baseParams.A; paramB = baseParams.B; paramC = baseParams.C; paramD = baseParams.D;
        paramE = baseParams.E; paramF = baseParams.F; paramG = baseParams.G; paramH = baseParams.H;
        paramI = baseParams.I; paramJ = baseParams.J; paramK = baseParams.K; paramL = baseParams.L;
        paramM = baseParams.M; paramN = baseParams.N; paramO = baseParams.O; paramP = baseParams.P;

        _log.Debug(
            "[TRANSITION_START] Tag={Tag} Frames={Frames} Dur={Dur:F3}s FadeOut={Fade:F3}s GPU={Gpu} ForceCpuMonotonic={ForceCpu} Kernel={Kernel} Seed={Seed} Intensity={Intensity:F2}",
            EffectTag, frames, duration, fadeOutSec, usedGpu, acceptanceForceCpu, KernelSuffix, seed, intensity);
        if (usedGpu)
        {
            _log.Debug(
                "[TRANSITION_GPU_PARAMS] Tag={Tag} ParamA={A} ParamB={B} ParamC={C} ParamD={D} ParamE={E} ParamF={F} ParamG={G} ParamH={H} ParamI={I} ParamJ={J} ParamK={K} ParamL={L} ParamM={M} ParamN={N} ParamO={O} ParamP={P}",
                EffectTag, paramA, paramB, paramC, paramD, paramE, paramF, paramG, paramH,
                paramI, paramJ, paramK, paramL, paramM, paramN, paramO, paramP);
        }

        var outFrames = new List<FrameContainer>(frames);
        // Set by the first GPU exception, after which all remaining frames skip the GPU attempt.
        bool gpuFrameExecutionBroken = false;
        for (int i = 0; i < frames; i++)
        {
            ct.ThrowIfCancellationRequested();

            // Progress runs evenly from 0 to 1 across frames. Example: with 5 frames, i = 2 gives
            // 0.5. A single frame gets 1.
            float progress = frames <= 1 ? 1.0f : (float)i / (frames - 1);
            float transProgress = useGlobalProgress ? (float)Clamp01(p0 + progress * pScale) : progress;

            float ts = (float)(i / fps);
            float tailFade = 1.0f;

            // tailFade falls linearly to 0 over the last fadeOutSec seconds. Example: duration 2
            // s, fade 0.5 s, ts 1.75 s gives remain 0.25 and tailFade 0.5.
            if (!noSourceFadeOut && fadeOutSec > 0.001)
            {
                double remain = duration - ts;
                if (remain <= fadeOutSec)
                {
                    tailFade = (float)(remain / fadeOutSec);
                    if (tailFade < 0f) tailFade = 0f;
                    if (tailFade > 1f) tailFade = 1f;
                }
            }

            var frameTs = TimeSpan.FromSeconds(i / fps);

            if (usedGpu && !gpuFrameExecutionBroken)
            {
                // Declared outside the try so the finally block can release the source packets
                // whatever happens.
                GpuFramePacket? srcFar = null;
                GpuFramePacket? srcNear = null;
                GpuFramePacket? dual = null;

                try
                {
                    // Render source A/B sebagai packet GPU, lalu jalankan kernel transisi dual.
                    srcFar = VsTransitionMotionLayerRenderer.RenderFramePacket(
                        _gpu!, farRgba, outW, outH, transProgress, ts, seed, layerSettings, frameTs,
                        $"Transition.{EffectTag}.Source.{i}", cpuBoundaryFrame);
                    // XORing the seed gives the target layer a different random stream from the
                    // source layer.
                    srcNear = VsTransitionMotionLayerRenderer.RenderFramePacket(
                        _gpu!, nearRgba, outW, outH, transProgress, ts, seed ^ 2770417, targetLayerSettings, frameTs,
                        $"Transition.{EffectTag}.Target.{i}", cpuBoundaryFrame);

                    byte[] cb = GpuStoryCbV2.Build(
                        outW,
                        outH,
                        transProgress,
                        intensity,
                        tailFade,
                        seed,
                        ts,
                        new StoryShaderParamSet(paramA, paramB, paramC, paramD, paramE, paramF, paramG, paramH, paramI, paramJ, paramK, paramL, paramM, paramN, paramO, paramP));

                    // Combines the two source packets with the transition kernel, using the
                    // constant buffer built above.
                    dual = _gpu!.RunDualToFramePacketFromPackets(
                        srcFar,
                        srcNear,
                        null,
                        null,
                        outW,
                        outH,
                        KernelSuffix,
                        cb,
                        frameTs,
                        $"Transition.{EffectTag}.Dual.{i}",
                        cpuBoundaryFrame);
                    outFrames.Add(FrameContainer.FromGpuPacket(i, frames, dual));
                    // Ownership has passed to the frame container, so clearing this keeps the
                    // catch block from disposing a frame that is already stored.
                    dual = null;
                    // Skips the CPU path; the finally block still disposes both source packets.
                    continue;
                }
                catch (Exception exGpu)
                {
                    // Fallback CPU kalau pass GPU source atau output transisi gagal.
                    gpuFrameExecutionBroken = true;
                    // The failed frame is not lost: control falls through to the CPU path below
                    // and renders the same index there.
                    job.GpuEffectIsland.MarkCpuFallback(0, slide, exGpu.Message);
                    dual?.Dispose();
                    // Warns at most once per job for this tag, even if several slides fail.
                    if (job.TryRaiseWarningOnce(EffectTag + "|GPU_FAIL"))
                    {
                        _log.Warning(exGpu, "[TRANSITION_FALLBACK] Tag={Tag} Reason=GPU packet transition failed -> CPU fallback Fix=Check Vortice shader packet runtime, D3D11 resources and shader bytecode.", EffectTag);
                    }
                }
                finally
                {
                    // Disposal errors are swallowed so they cannot hide the render result or the
                    // original exception.
                    try { srcFar?.Dispose(); } catch { }
                    try { srcNear?.Dispose(); } catch { }
                }
            }

            // CPU fallback: render layer source lalu compose di CPU.
            byte[] far = VsTransitionMotionLayerRenderer.RenderFrame(_gpu, a.PhysicalPath, farRgba, outW, outH, transProgress, ts, (float)duration, seed, layerSettings, ct);
            byte[] near = VsTransitionMotionLayerRenderer.RenderFrame(_gpu, b.PhysicalPath, nearRgba, outW, outH, transProgress, ts, (float)duration, seed ^ 2770417, targetLayerSettings, ct);

            // Only the never-used-GPU case logs here; GPU failures were already warned about in
            // the catch block.
            if (!usedGpu && job.TryRaiseWarningOnce(EffectTag + "|GPU_UNAVAIL"))
            {
                _log.Information("[TRANSITION_FALLBACK] Tag={Tag} Reason=GPU unavailable -> CPU", EffectTag);
            }

            // Blends the two rendered layers in the subclass's CpuMode, applying the hold,
            // dominance and reveal-delay/gamma settings.
            var rgba = VsTransitionCpuCompositor.Compose(
                far, near, outW, outH, transProgress, intensity, tailFade, seed, CpuMode,
                transitionDominanceClamp, transitionHoldMaxSec, (float)duration, targetRevealDelay, targetRevealGamma);

            // Frame hasil compose CPU diunggah kembali menjadi packet GPU bila GPU tersedia.
            var raw = new RawFrame(rgba, outW, outH, "rgba", frameTs);
            // Even on the CPU path, the frame is handed on as a GPU packet whenever hardware
            // exists, so downstream gets a uniform frame type where possible.
            if (_gpu != null && GpuCapabilityCheck.HasHardwareSupport)
            {
                try
                {
                    // An empty pass list only uploads the composed pixels, with no kernel applied.
                    var pkt = _gpu.RunReplaceChainToFramePacket(
                        rgba,
                        outW,
                        outH,
                        Array.Empty<GpuKernelSurfacePass>(),
                        frameTs,
                        $"Transition.{EffectTag}.CpuFallbackGpuPacket.{i}",
                        cpuBoundaryFrame);
                    outFrames.Add(FrameContainer.FromGpuPacket(i, frames, pkt));
                    continue;
                }
                catch (Exception exGpuBridge)
                {
                    // An upload failure is logged only at debug level, and the CPU frame is kept
                    // instead.
                    _log.Debug(exGpuBridge,
                        "[TRANSITION_CPU_FALLBACK_PACKET_UPLOAD_FAILED] Tag={Tag} Frame={Frame} Reason=GPU packet upload failed; keeping CPU fallback frame.",
                        EffectTag, i);
                }
            }

            // Used when no GPU is present or the upload failed; the raw frame carries the CPU RGBA
            // buffer.
            outFrames.Add(new FrameContainer(i, frames, raw));
        }

        // UsedGPU reports false if any frame fell back after a GPU failure.
        _log.Debug("[TRANSITION_OK] Tag={Tag} Frames={Frames} UsedGPU={UsedGpu}", EffectTag, outFrames.Count, usedGpu && !gpuFrameExecutionBroken);
        // All rendering above runs synchronously on the calling thread; this await comes only
        // after it.
        await Task.Yield();
        return outFrames;
    }

    // ── Helper statis ──
    private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    /// <summary>
    /// Returns the default when the dictionary is null or the key is absent, so nested calls act as
    /// an ordered list of fallback keys.
    /// </summary>
    private static double Get(Dictionary<string, double>? p, string key, double def)
    {
        if (p == null) return def;
        return p.TryGetValue(key, out var v) ? v : def;
    }
}
