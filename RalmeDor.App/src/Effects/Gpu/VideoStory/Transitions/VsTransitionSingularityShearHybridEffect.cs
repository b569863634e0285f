/*
 * Renders a two-image transition slide as a list of frames. RenderAsync checks the slide, reads
 * tuning values from EffectParams through alias lists, and lets image analysis adjust and raise
 * some of them. For each frame it renders a motion layer for the source and one for the target,
 * resolves the three-stage state for that frame's progress, and blends the layers either with GPU
 * passes (an optional pressure pass, the reveal gate, then an optional commit pass) or with the
 * CPU compositor. ApplyTerminalTargetLock then pulls late frames onto the target. Each result is
 * wrapped as a GPU frame packet when possible, or otherwise as a raw RGBA frame.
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
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Transitions;

/// <summary>
/// Two-image transition: both images get motion layers, then a pressure pass, a reveal gate and a
/// commit pass blend them, and the last frames are forced onto the target.
/// </summary>
public sealed class VsTransitionSingularityShearHybridEffect : ISlideEffect
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<VsTransitionSingularityShearHybridEffect>();

    /// <summary>
    /// May be null; then composition uses the CPU compositor, the motion layers use the CPU
    /// synthesizer, and every frame is output as a raw frame.
    /// </summary>
    private readonly GpuPixelKernelExecutor? _gpu;

    public VsTransitionSingularityShearHybridEffect(GpuPixelKernelExecutor? gpu)
    {
        _gpu = gpu;
    }

    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        if (slide == null) throw new ArgumentNullException(nameof(slide));
        // A null job also reaches this check through the null-conditional, so it throws
        // InvalidOperationException rather than ArgumentNullException.
        if (job?.OutputSettings == null) throw new InvalidOperationException("[VS_SINGULARITY_OUTPUT_MISSING] OutputSettings missing.");
        // Both sources must be images with a non-blank path; any other media type is rejected
        // before anything is loaded.
        if (slide.PrimarySource is not ImageMediaSource sourceImage || string.IsNullOrWhiteSpace(sourceImage.PhysicalPath))
            throw new InvalidOperationException("[VS_SINGULARITY_INVALID_SOURCE] PrimarySource must be ImageMediaSource.");
        if (slide.SecondarySource is not ImageMediaSource targetImage || string.IsNullOrWhiteSpace(targetImage.PhysicalPath))
            throw new InvalidOperationException("[VS_SINGULARITY_INVALID_SOURCE] SecondarySource must be ImageMediaSource.");

        int width = job.OutputSettings.Width;
        int height = job.OutputSettings.Height;
        // Non-positive frame rate or duration fall back to 30 fps and 1 ms, so at least one frame
        // is always produced.
        double fps = job.OutputSettings.FrameRate > 0 ? job.OutputSettings.FrameRate : 30.0;
        double totalDuration = slide.DurationSeconds > 0.001 ? slide.DurationSeconds : 0.001;
        // For example 1.5 s at 30 fps gives 45 frames.
        int frameCount = Math.Max(1, (int)Math.Round(totalDuration * fps));

        // Computed once per slide; it only decides whether each output packet also carries a CPU
        // boundary frame.
        bool requiresCpuBoundaryFrames = RalmeDor.Core.RenderEngineV2.Gpu.GpuFrameBoundaryCompatibility.RequiresCpuBoundaryFrames(
            job,
            out string? boundaryReason);

        // A value at or below 0.001 turns the fade-out off, leaving alpha at 1 on every frame.
        double fadeOutSec = GetAny(slide.EffectParams, 0.2, "fadeOutSec");
        // Not clamped; it scales the strength of all three GPU passes and is passed as is to the
        // CPU compositor.
        float intensity = (float)GetAny(slide.EffectParams, 1.1, "intensity", "Intensity");
        // The cast truncates any fractional part of the stored double.
        int seed = (int)GetAny(slide.EffectParams, 17731, "seed");
        var threeStage = ThreeStageTransitionContract.FromEffectParams(slide.EffectParams);
        // The first alias present wins, so stageTargetPreview overrides the other keys; when none
        // is present, the contract's own TargetPreview is the default before clamping to 0..1.
        float targetPreview = Clamp01((float)GetAny(slide.EffectParams, threeStage.TargetPreview, "stageTargetPreview", "nlrsTargetPresenceCap", "targetPresence", "ParamK"));
        // This shares two aliases with targetPreview, so a dictionary holding only
        // nlrsTargetPresenceCap sets both values to the same number.
        float commitBias = Clamp01((float)GetAny(slide.EffectParams, 0.98, "transitionDominanceClamp", "nlrsTargetPresenceCap", "targetPresence"));
        // The hold is clamped between min(0.22, duration) and the duration, so the range stays
        // valid for very short slides.
        float holdMax = (float)Math.Clamp(GetAny(slide.EffectParams, totalDuration, "transitionHoldMaxSec", "holdMaxSec"), Math.Min(0.22, totalDuration), totalDuration);
        float revealDelay = Clamp01((float)GetAny(slide.EffectParams, 0.06, "targetRevealDelay"));
        float revealGamma = Math.Max(0.2f, (float)GetAny(slide.EffectParams, 1.22, "targetRevealGamma"));

        // anchorX and secondaryX also feed the target motion layer's fallbacks, so one key moves
        // both the singularity point and the target layer's motion placement.
        float originX = Clamp01((float)GetAny(slide.EffectParams, 0.28, "anchorX", "singularityOriginX"));
        float originY = Clamp01((float)GetAny(slide.EffectParams, 0.50, "anchorY", "singularityOriginY"));
        float endX = Clamp01((float)GetAny(slide.EffectParams, 0.72, "secondaryX", "singularityEndX"));
        float endY = Clamp01((float)GetAny(slide.EffectParams, 0.50, "secondaryY", "singularityEndY"));
        // The direction defaults to end minus origin; with default points that is (0.44, 0).
        float dirX = (float)GetAny(slide.EffectParams, endX - originX, "singularityDirX");
        float dirY = (float)GetAny(slide.EffectParams, endY - originY, "singularityDirY");
        float magnitude = Clamp01((float)GetAny(slide.EffectParams, 0.75, "singularityMagnitude", "sceneDirectorGestureMagnitude"));
        // Each floor keeps its value above zero even when zero or a negative number is supplied;
        // coreRadius is never lower than 0.05.
        float coreRadius = Math.Max(0.05f, (float)GetAny(slide.EffectParams, 0.16, "singularityCoreRadius", "ParamB"));
        float shearWidth = Math.Max(0.10f, (float)GetAny(slide.EffectParams, 0.34, "singularityShearWidth", "ParamA"));
        float peelDepth = Math.Max(0.08f, (float)GetAny(slide.EffectParams, 0.22, "singularityPeelDepth", "ParamC"));
        float edgeGlow = Math.Max(0.02f, (float)GetAny(slide.EffectParams, 0.20, "singularityEdgeGlow", "ParamD"));
        float edgeBias = Clamp01((float)GetAny(slide.EffectParams, 0.0, "sceneDirectorGestureEdgeBias"));
        // dirX is taken from the points before ApplyToThreeStage may move them. The default drifts
        // are therefore 0.44*0.06=0.0264 and -0.022. They reach only the pressure pass; the motion
        // layers read the sourceDrift and destDrift keys themselves, with a default of 0.
        float sourceDrift = (float)GetAny(slide.EffectParams, dirX * 0.06f, "sourceDrift");
        float destDrift = (float)GetAny(slide.EffectParams, -dirX * 0.05f, "destDrift");
        // Both images are loaded at output size so the per-byte blends below can match lengths.
        var sourceCurrent = VsTransitionImageLoader.LoadImageAsRgbaCover(sourceImage.PhysicalPath, width, height);
        var sourceTarget = VsTransitionImageLoader.LoadImageAsRgbaCover(targetImage.PhysicalPath, width, height);
        var transitionEvidence = TransitionVisualEvidenceHelper.Analyze(
            sourceCurrent,
            sourceTarget,
            width,
            height,
            slide.EffectParams,
            "SingularityShear");
        // Image analysis may adjust these values through ref; the floors below then raise shear,
        // peel and glow to at least evidence-based minimums.
        TransitionVisualEvidenceHelper.ApplyToThreeStage(
            transitionEvidence,
            ref targetPreview,
            ref commitBias,
            ref revealDelay,
            ref revealGamma,
            ref originX,
            ref originY,
            ref endX,
            ref endY);

        // This floor can only raise the value. For example, TransitionSupport 0.5 gives
        // 0.18+0.10=0.28, so the default 0.34 is kept.
        shearWidth = Math.Max(shearWidth, 0.18f + transitionEvidence.TransitionSupport * 0.20f);
        // The floor follows the darker of the two images, e.g. SourceDark 0.5 and TargetDark 0.2
        // give 0.12+0.09=0.21, which is below the default 0.22.
        peelDepth = Math.Max(peelDepth, 0.12f + Math.Max(transitionEvidence.SourceDark, transitionEvidence.TargetDark) * 0.18f);
        edgeGlow = Math.Max(edgeGlow, 0.08f + Math.Max(transitionEvidence.SourceEdge, transitionEvidence.TargetEdge) * 0.18f);
        // Unlike the floors above, this adds to the value and then clamps it again to 0..1.
        magnitude = Clamp01(magnitude + transitionEvidence.CorridorFlow * 0.08f);

        // Both settings sets are built once per slide; the target set uses the crossover
        // fallbacks, so its center defaults to the secondary point.
        var currentMotion = VsTransitionMotionLayerRenderer.FromEffectParams(slide.EffectParams, targetLayer: false);
        var targetMotion = VsTransitionMotionLayerRenderer.FromEffectParams(slide.EffectParams, targetLayer: true);

        var frames = new List<FrameContainer>(frameCount);
        // Checked once before the loop for composition only; the motion layers and the output
        // packet check GPU capability again on every frame.
        bool useGpu = _gpu != null && GpuCapabilityCheck.HasHardwareSupport;
        // Once set, every later frame uses the CPU compositor, so one failure does not retry the
        // GPU on each frame.
        bool gpuRuntimeFallback = false;

        Log.Information(
            "[VS_SINGULARITY_PROFILE] Slide={SlideId} Frames={Frames} Duration={Duration:F3} Origin=({OriginX:F3},{OriginY:F3}) End=({EndX:F3},{EndY:F3}) Magnitude={Magnitude:F3} ShearWidth={ShearWidth:F3} CoreRadius={CoreRadius:F3} PeelDepth={PeelDepth:F3}",
            slide.Id,
            frameCount,
            totalDuration,
            originX,
            originY,
            endX,
            endY,
            magnitude,
            shearWidth,
            coreRadius,
            peelDepth);

        for (int frame = 0; frame < frameCount; frame++)
        {
            // Checked before any work on a frame; the token is also passed into CPU motion
            // synthesis.
            cancellationToken.ThrowIfCancellationRequested();

            // Progress reaches exactly 1 on the last frame; a single frame is rendered fully
            // complete.
            float transitionProgress = frameCount <= 1 ? 1f : (float)(frame / (double)(frameCount - 1));
            float timeSec = (float)(frame / fps);
            float alpha = 1f;
            // Alpha falls linearly over the final fadeOutSec, e.g. 0.1 s left with 0.2 s fade
            // gives 0.5.
            if (fadeOutSec > 0.001 && (totalDuration - timeSec) <= fadeOutSec)
            {
                // The last frame time is (frameCount-1)/fps, so alpha never reaches 0. For
                // example, with 45 frames at 30 fps the last frame sits at 1.4667 s, which gives
                // (1.5-1.4667)/0.2≈0.167.
                alpha = (float)((totalDuration - timeSec) / fadeOutSec);
                alpha = Math.Clamp(alpha, 0f, 1f);
            }

            // The image path is passed so that the CPU fallback can rebuild the layer from the
            // file when the GPU pass is not used.
            var current = VsTransitionMotionLayerRenderer.RenderFrame(
                _gpu,
                sourceImage.PhysicalPath,
                sourceCurrent,
                width,
                height,
                transitionProgress,
                timeSec,
                (float)totalDuration,
                seed,
                currentMotion,
                cancellationToken);
            // XOR gives the target layer a seed that differs from the source's, so their motion is
            // not identical.
            var target = VsTransitionMotionLayerRenderer.RenderFrame(
                _gpu,
                targetImage.PhysicalPath,
                sourceTarget,
                width,
                height,
                transitionProgress,
                timeSec,
                (float)totalDuration,
                seed ^ 0x2A45F1,
                targetMotion,
                cancellationToken);

            byte[] composed;
            // Resolved on both paths because the terminal lock below needs stage.CommitProgress
            // even when the CPU compositor is used.
            var stage = ThreeStageTransitionOrchestrator.Resolve(threeStage, transitionProgress);
            if (useGpu && !gpuRuntimeFallback)
            {
                try
                {
                    // Starts as the source motion layer, so the gate receives it unchanged when
                    // the pressure pass is skipped.
                    var sourceWorking = current;
                    // The pressure pass is skipped while its stage is inactive, so the gate then
                    // reads the untouched source.
                    if (stage.PressureWeight > 0.001f || stage.PressureProgress > 0.001f)
                    {
                        // The stage weight is floored at 0.22, so an active pressure stage gets at
                        // least 22% of intensity times PressureIntensity. Each pass XORs the seed
                        // with its own constant, so the three passes get different seeds.
                        var straighten = GpuStoryCbV2.Build(width, height, stage.PressureProgress, intensity * threeStage.PressureIntensity * Math.Max(0.22f, stage.PressureWeight), alpha, seed ^ 0x17A31, timeSec, new StoryShaderParamSet(
                            coreRadius,
                            targetPreview,
                            shearWidth,
                            0.16f + magnitude * 0.08f,
                            threeStage.PressureIntensity,
                            originX,
                            originY,
                            0.16f + edgeBias * 0.05f,
                            endX,
                            endY,
                            0.12f + peelDepth * 0.18f,
                            dirX,
                            dirY,
                            edgeGlow,
                            sourceDrift,
                            destDrift));
                        // The null-forgiving operator holds here because useGpu is only true when
                        // _gpu is non-null.
                        sourceWorking = _gpu!.Run(current, width, height, "Transition.CinePressureSeed.ps", straighten);
                    }

                    // The gate always runs on the GPU path and is driven by BlendedRevealProgress.
                    // Each pass fills the shared parameter slots in its own order, so a slot's
                    // position means different things in the pressure, gate and commit buffers.
                    var gateCb = GpuStoryCbV2.Build(width, height, stage.BlendedRevealProgress, intensity * threeStage.GateIntensity, alpha, seed ^ 0x77D91, timeSec, new StoryShaderParamSet(
                        shearWidth,
                        targetPreview,
                        threeStage.GateDelay,
                        threeStage.GateIntensity,
                        commitBias,
                        originX,
                        originY,
                        coreRadius,
                        endX,
                        endY,
                        peelDepth,
                        dirX,
                        dirY,
                        edgeGlow,
                        revealDelay,
                        revealGamma));
                    // This is the only pass that takes two inputs: the pressured source and the
                    // target motion layer.
                    var gated = _gpu!.RunDual(sourceWorking, target, width, height, "Transition.CineRevealGate.ps", gateCb);

                    // Without commit weight the gated image is the result; the terminal lock below
                    // still finishes on the target.
                    if (stage.CommitWeight > 0.001f)
                    {
                        // The weight floor here is 0.28; the last slot carries HardCommitLock as 1
                        // or 0, since the parameter set holds only floats.
                        var commitCb = GpuStoryCbV2.Build(width, height, stage.CommitProgress, intensity * threeStage.CommitIntensity * Math.Max(0.28f, stage.CommitWeight), alpha, seed ^ 0x55F37, timeSec, new StoryShaderParamSet(
                            threeStage.CommitBias,
                            commitBias,
                            threeStage.CommitIntensity,
                            edgeGlow,
                            peelDepth,
                            endX,
                            endY,
                            0.14f,
                            originX,
                            originY,
                            0.12f,
                            dirX,
                            dirY,
                            magnitude,
                            holdMax,
                            threeStage.HardCommitLock ? 1f : 0f));
                        composed = _gpu!.Run(gated, width, height, "Transition.CineDominanceLock.ps", commitCb);
                    }
                    else
                    {
                        composed = gated;
                    }
                }
                catch (Exception ex)
                {
                    // Set before the CPU compose, so this frame and every later frame skip GPU
                    // composition. The CPU blend uses the motion layers directly and ignores any
                    // pressure output.
                    gpuRuntimeFallback = true;
                    Log.Warning(ex, "[VS_SINGULARITY_GPU_FAIL] Fallback=CPU InkRevealMorph");
                    // The CPU compositor gets the raw frame progress, not the stage values, and
                    // none of the singularity geometry (origin, end, shear, peel, glow).
                    composed = VsTransitionCpuCompositor.Compose(
                        current,
                        target,
                        width,
                        height,
                        transitionProgress,
                        intensity,
                        alpha,
                        seed,
                        VsTransitionCpuMode.InkRevealMorph,
                        commitBias,
                        holdMax,
                        (float)totalDuration,
                        revealDelay,
                        revealGamma);
                }
            }
            else
            {
                // Must match the arguments of the fallback call above so that frames look alike
                // whether the CPU was chosen up front or after a GPU failure.
                composed = VsTransitionCpuCompositor.Compose(
                    current,
                    target,
                    width,
                    height,
                    transitionProgress,
                    intensity,
                    alpha,
                    seed,
                    VsTransitionCpuMode.InkRevealMorph,
                    commitBias,
                    holdMax,
                    (float)totalDuration,
                    revealDelay,
                    revealGamma);
            }

            // Runs on both paths so the sequence always ends exactly on the target image.
            composed = ApplyTerminalTargetLock(
                composed,
                target,
                transitionProgress,
                stage.CommitProgress,
                threeStage.HardCommitLock);

            var ts = TimeSpan.FromSeconds(frame / fps);
            // Built before the packet attempt so that it is ready if wrapping fails.
            var raw = new RawFrame(composed, width, height, "rgba", ts);

            // A failed packet wrap only logs at debug and falls back to a raw CPU frame for that
            // frame.
            if (_gpu != null && GpuCapabilityCheck.HasHardwareSupport)
            {
                try
                {
                    // An empty pass chain only wraps the composed bytes in a packet; the pixels
                    // are not changed.
                    var outputPacket = _gpu.RunReplaceChainToFramePacket(
                        composed,
                        width,
                        height,
                        Array.Empty<GpuKernelSurfacePass>(),
                        ts,
                        $"Transition.{GetType().Name}.OutputPacket.{frame}",
                        includeLegacyCpuBoundaryFrame: requiresCpuBoundaryFrames);

                    frames.Add(FrameContainer.FromGpuPacket(frame, frameCount, outputPacket));
                    // Skips the raw add below, so each frame index is added exactly once.
                    continue;
                }
                catch (Exception ex)
                {
                    Log.Debug(
                        ex,
                        "[TRANSITION_OUTPUT_PACKET_FALLBACK] Type={Type} Frame={Frame}",
                        GetType().Name,
                        frame);
                }
            }

            frames.Add(new FrameContainer(frame, frameCount, raw));
        }

        // The list holds frameCount entries in frame order, with a mix of packet frames and raw
        // frames when wrapping failed for some of them.
        return frames;
    }

    /// <summary>
    /// Blends toward the target at the end; from 0.999 progress it returns a copy of the target
    /// exactly.
    /// </summary>
    private static byte[] ApplyTerminalTargetLock(
        byte[] currentRgba,
        byte[] targetRgba,
        float progress,
        float commitProgress,
        bool hardCommitLock)
    {
        // Mismatched or missing buffers pass through unchanged rather than throwing.
        if (currentRgba == null || targetRgba == null || currentRgba.Length != targetRgba.Length)
            return currentRgba;

        // Either progress reaching 0.999 forces the exact target; the frame's progress alone is
        // enough even when commitProgress lags behind.
        if (progress >= 0.999f || commitProgress >= 0.999f)
        {
            // A fresh copy is returned so the result never shares memory with the target layer.
            // That layer can be the shared target image buffer itself when target intensity is
            // near zero.
            var exact = new byte[targetRgba.Length];
            Buffer.BlockCopy(targetRgba, 0, exact, 0, targetRgba.Length);
            return exact;
        }

        // A hard lock ramps over the last 8% of progress, e.g. progress 0.96 gives 0.5; otherwise
        // the ramp follows commit progress from 0.90.
        float timeLock = hardCommitLock
            ? SmoothStep01((progress - 0.92f) / 0.08f)
            : SmoothStep01((commitProgress - 0.90f) / 0.10f);

        // Without a hard lock, commitProgress 0.95 gives SmoothStep01(0.5)=0.5. Below the
        // threshold the input array is returned as is, with no allocation.
        if (timeLock <= 0.0001f)
            return currentRgba;

        var output = new byte[currentRgba.Length];
        // The length check above ensures the target index is always in range.
        for (int i = 0; i < currentRgba.Length; i++)
        {
            // Mixes every byte, alpha included.
            output[i] = (byte)Math.Clamp(Math.Round(currentRgba[i] * (1f - timeLock) + targetRgba[i] * timeLock), 0.0, 255.0);
        }

        return output;
    }

    /// <summary>
    /// Clamps first, then applies the cubic 3v²-2v³, e.g. 0.25 gives 0.0625*2.5=0.15625; inputs
    /// outside 0..1 map to 0 or 1.
    /// </summary>
    private static float SmoothStep01(float value)
    {
        value = Clamp01(value);
        return value * value * (3f - 2f * value);
    }

    /// <summary>
    /// Keys are tried in order and the first present wins, so earlier aliases override later ones.
    /// </summary>
    private static double GetAny(IReadOnlyDictionary<string, double> p, double fallback, params string[] keys)
    {
        // A null dictionary or an empty key list returns the fallback, and blank keys in the list
        // are skipped.
        if (p == null || keys == null || keys.Length == 0) return fallback;
        for (int i = 0; i < keys.Length; i++)
        {
            var key = keys[i];
            if (string.IsNullOrWhiteSpace(key)) continue;
            if (p.TryGetValue(key, out var v)) return v;
        }

        return fallback;
    }

    /// <summary>
    /// NaN fails both comparisons and is returned unchanged, so a NaN parameter passes through this
    /// clamp.
    /// </summary>
    private static float Clamp01(float value)
    {
        if (value < 0f) return 0f;
        if (value > 1f) return 1f;
        return value;
    }
}
