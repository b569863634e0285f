/*
 * Renders a transition between two still images as a list of frames. Each frame can pass through
 * up to three GPU pixel shaders: a pressure pass on the source, a dual-input reveal gate that
 * combines source and target, and a commit pass. A CPU compositor is the fallback. RenderAsync
 * first reads and reconciles many effect parameters and loads both images at output size. Then,
 * for each frame, it renders motion layers, asks ThreeStageTransitionOrchestrator for stage
 * weights from progress, and composites. It finishes each frame with a terminal target lock and a
 * luma-based blackout floor. One GPU failure switches every later frame to the CPU path. Finished
 * frames are wrapped as GPU packets when hardware exists, or as raw RGBA frames otherwise.
 */
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Transitions;

/// <summary>
/// Tier-3 hybrid transition:
/// Stage 1 Goo Steal pressure preloader,
/// Stage 2 NLRS focus gate,
/// Stage 3 SceneDirector commit lock.
///
/// Contract is intentionally one-way: Goo does not inhale/eject, NLRS does not own final commit,
/// SceneDirector does not re-drive pressure/reveal.
/// </summary>
public sealed class VsTransitionCineThreeStageHybridEffect : ISlideEffect
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext<VsTransitionCineThreeStageHybridEffect>();
    /// <summary>
    /// Shader executor. It may be null; both hardware checks below test it before any shader or
    /// packet call.
    /// </summary>
    private readonly GpuPixelKernelExecutor _gpu;

    public VsTransitionCineThreeStageHybridEffect(GpuPixelKernelExecutor gpu)
    {
        _gpu = gpu;
    }

    /// <summary>
    /// Returns exactly frameCount frames in index order. Each frame's progress runs from 0 on the
    /// first frame to 1 on the last.
    /// </summary>
    public async Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
    {
        if (slide == null) throw new ArgumentNullException(nameof(slide));
        // Both sources must be images with non-blank paths, and the job must carry output
        // settings; otherwise it throws before any work is done.
        if (job?.OutputSettings == null) throw new InvalidOperationException("[VS_THREESTAGE_OUTPUT_MISSING] OutputSettings missing.");
        if (slide.PrimarySource is not ImageMediaSource from || string.IsNullOrWhiteSpace(from.PhysicalPath)) throw new InvalidOperationException("[VS_THREESTAGE_INVALID_SOURCE] PrimarySource must be ImageMediaSource.");
        if (slide.SecondarySource is not ImageMediaSource to || string.IsNullOrWhiteSpace(to.PhysicalPath)) throw new InvalidOperationException("[VS_THREESTAGE_INVALID_SOURCE] SecondarySource must be ImageMediaSource.");

        int width = job.OutputSettings.Width;
        int height = job.OutputSettings.Height;
        // A non-positive frame rate falls back to 30 fps.
        double fps = job.OutputSettings.FrameRate > 0 ? job.OutputSettings.FrameRate : 30.0;
        double duration = slide.DurationSeconds > 0.001 ? slide.DurationSeconds : 0.001;
        // Example: 1.5 s at 30 fps gives 45 frames. The 0.001 s duration floor gives 0.03, which
        // rounds to 0 and is raised to 1.
        int frameCount = Math.Max(1, (int)Math.Round(duration * fps));
        // Only the boolean is used. It is passed to packet conversion so frames can cross a CPU
        // boundary when the job requires it.
        bool useCpuBoundary = GpuFrameBoundaryCompatibility.RequiresCpuBoundaryFrames(job, out string _);

        // Length in seconds of the linear fade at the end of the slide; default 0.18.
        double fadeOut = GetAny(slide.EffectParams, 0.18, "fadeOutSec");
        float overallIntensity = (float)GetAny(slide.EffectParams, 1.0, "intensity", "Intensity");
        int seed = (int)GetAny(slide.EffectParams, 1337, "seed");

        // The contract supplies the defaults for the stage settings and the per-frame stage state
        // used below.
        ThreeStageTransitionContract contract = ThreeStageTransitionContract.FromEffectParams(slide.EffectParams);

        // Master semantics are handled here, then synchronized to stage parameters.
        float targetPreview = Clamp01((float)GetAny(slide.EffectParams, contract.TargetPreview, "stageTargetPreview", "nlrsTargetPresenceCap", "targetPresence", "ParamK"));
        // GetAny returns the first key present, so the key order sets the priority between names.
        float dominanceClamp = Clamp01((float)GetAny(slide.EffectParams, 0.92, "transitionDominanceClamp", "nlrsTargetPresenceCap", "targetPresence"));
        // Short slides get a minimum hold of 45% of their duration. Example: a 0.1 s slide gives
        // 0.045 s. Longer slides use 0.18 s.
        float minHold = duration < 0.18 ? Math.Max(0.001f, (float)(duration * 0.45)) : 0.18f;
        // By default the hold equals the duration. In that case the CPU compositor does not
        // compress progress, because it needs holdMaxSec < duration.
        float transitionHoldMaxSec = (float)Math.Clamp(
            GetAny(slide.EffectParams, duration, "transitionHoldMaxSec", "holdMaxSec"),
            minHold,
            (float)duration);
        float targetRevealDelay = Clamp01((float)GetAny(slide.EffectParams, 0.1, "targetRevealDelay"));
        // The reveal gamma is floored at 0.2 so it stays positive.
        float targetRevealGamma = Math.Max(0.2f, (float)GetAny(slide.EffectParams, 1.18, "targetRevealGamma"));

        // Both images are loaded once at output size and reused for every frame.
        byte[] srcRgba = VsTransitionImageLoader.LoadImageAsRgbaCover(from.PhysicalPath, width, height);
        byte[] dstRgba = VsTransitionImageLoader.LoadImageAsRgbaCover(to.PhysicalPath, width, height);
        // The evidence comes from both images. ApplyToThreeStage may then rewrite the preview,
        // dominance, reveal settings and both anchor points by ref. This is why the anchors are
        // read before that call.
        TransitionVisualEvidence evidence = TransitionVisualEvidenceHelper.Analyze(srcRgba, dstRgba, width, height, slide.EffectParams, "ThreeStage");
        float anchorX = (float)GetAny(slide.EffectParams, 0.28, "anchorX");
        float anchorY = (float)GetAny(slide.EffectParams, 0.50, "anchorY");
        float secondaryX = (float)GetAny(slide.EffectParams, 0.72, "secondaryX");
        float secondaryY = (float)GetAny(slide.EffectParams, 0.50, "secondaryY");
        TransitionVisualEvidenceHelper.ApplyToThreeStage(evidence, ref targetPreview, ref dominanceClamp, ref targetRevealDelay, ref targetRevealGamma, ref anchorX, ref anchorY, ref secondaryX, ref secondaryY);
        // Each first-class parameter tries its named keys first and then the generic Param
        // letters. Several defaults fall back to the values already reconciled above.
        float fcSeamWidth = Math.Clamp((float)GetAny(slide.EffectParams, 0.32, "fcSeamWidth", "ParamA", "crackWidth"), 0.12f, 0.62f);
        float fcTargetPreview = Clamp01((float)GetAny(slide.EffectParams, targetPreview, "stageTargetPreview", "fcTargetPreview", "ParamB"));
        float fcGateDelay = Clamp01((float)GetAny(slide.EffectParams, contract.GateDelay, "stageGateDelay", "fcGateDelay", "ParamC"));
        float fcGateIntensity = Math.Clamp((float)GetAny(slide.EffectParams, contract.GateIntensity, "stageGateIntensity", "fcGateIntensity", "ParamD"), 0.1f, 2.4f);
        float fcDominanceClamp = Clamp01((float)GetAny(slide.EffectParams, dominanceClamp, "transitionDominanceClamp", "fcDominanceClamp", "ParamE"));
        float fcSourceExitPressure = Clamp01((float)GetAny(slide.EffectParams, contract.PressurePulse, "fcSourceExitPressure", "ParamH", "stagePressurePulse"));
        float fcMotionBlur = Clamp01((float)GetAny(slide.EffectParams, 0.16, "fcMotionBlur", "ParamK"));
        float fcEdgeShadow = Clamp01((float)GetAny(slide.EffectParams, 0.20, "fcEdgeShadow", "ParamL"));
        float fcLumaMatch = Clamp01((float)GetAny(slide.EffectParams, 0.84, "fcLumaMatch", "ParamM"));
        float fcChromaticEdge = Clamp01((float)GetAny(slide.EffectParams, 0.035, "fcChromaticEdge", "ParamN"));
        float fcTargetRevealDelay = Clamp01((float)GetAny(slide.EffectParams, targetRevealDelay, "targetRevealDelay", "fcTargetRevealDelay", "ParamO"));
        float fcTargetRevealGamma = Math.Clamp((float)GetAny(slide.EffectParams, targetRevealGamma, "targetRevealGamma", "fcTargetRevealGamma", "ParamP"), 0.7f, 1.45f);
        float fcReadableGateFloor = Clamp01((float)GetAny(slide.EffectParams, 0.72, "fcReadableGateFloor", "sceneDirectorTransitionReadableGateFloor"));
        // The minimum presence defaults to 62% of the preview. Example: preview 0.5 gives 0.31, so
        // the next line only raises the preview when this key is set explicitly higher.
        float fcMinimumTargetPresence = Clamp01((float)GetAny(slide.EffectParams, fcTargetPreview * 0.62, "fcMinimumTargetPresence"));
        fcTargetPreview = Clamp01(Math.Max(fcTargetPreview, fcMinimumTargetPresence));
        // Hard caps apply whatever the input: gate delay at most 0.05, reveal delay at most 0.04,
        // reveal gamma at most 1.02.
        fcGateDelay = Math.Min(fcGateDelay, 0.05f);
        fcTargetRevealDelay = Math.Min(fcTargetRevealDelay, 0.04f);
        fcTargetRevealGamma = Math.Min(fcTargetRevealGamma, 1.02f);
        // Master values are synced to the first-class ones. Preview and dominance take the larger
        // value, reveal delay the smaller, and gamma is replaced outright. The CPU fallback
        // therefore sees the same capped values.
        targetPreview = Clamp01(Math.Max(targetPreview, fcTargetPreview));
        dominanceClamp = Clamp01(Math.Max(dominanceClamp, fcDominanceClamp));
        targetRevealDelay = Clamp01(Math.Min(targetRevealDelay, fcTargetRevealDelay));
        targetRevealGamma = fcTargetRevealGamma;

        // Source and target get separate motion settings, chosen by the targetLayer flag.
        TransitionMotionLayerSettings srcMotion = VsTransitionMotionLayerRenderer.FromEffectParams(slide.EffectParams, targetLayer: false);
        TransitionMotionLayerSettings dstMotion = VsTransitionMotionLayerRenderer.FromEffectParams(slide.EffectParams, targetLayer: true);

        var frames = new List<FrameContainer>(frameCount);

        // Hardware support is checked once. gpuDisabled latches after the first shader failure, so
        // later frames skip the GPU stages.
        bool hasGpu = _gpu != null && GpuCapabilityCheck.HasHardwareSupport;
        bool gpuDisabled = false;

        Log.Information(
            "[VS_THREESTAGE_PROFILE] Slide={SlideId} Frames={Frames} Duration={Duration:F3} PreviewCap={PreviewCap:F3} GateDelay={GateDelay:F3} CommitBias={CommitBias:F3} DominanceClamp={DominanceClamp:F3} TargetRevealDelay={TargetRevealDelay:F3} TargetRevealGamma={TargetRevealGamma:F3} HardCommit={HardCommit}",
            slide.Id, frameCount, duration, targetPreview, fcGateDelay, contract.CommitBias, dominanceClamp, targetRevealDelay, targetRevealGamma, contract.HardCommitLock);

        Log.Information(
            "[FIRST_CLASS_TRANSITION_SHADER_PARAMS] Slide={SlideId} ShaderFamily=FocusGate Seam={Seam:F3} Preview={Preview:F3} Delay={Delay:F3} Intensity={Intensity:F3} Dominance={Dominance:F3} Anchor=({AnchorX:F3},{AnchorY:F3}) Target=({TargetX:F3},{TargetY:F3}) SourceExit={SourceExit:F3} MotionBlur={MotionBlur:F3} EdgeShadow={EdgeShadow:F3} LumaMatch={LumaMatch:F3} Chroma={Chroma:F3} RevealDelay={RevealDelay:F3} RevealGamma={RevealGamma:F3}",
            slide.Id, fcSeamWidth, targetPreview, fcGateDelay, fcGateIntensity, dominanceClamp, anchorX, anchorY, secondaryX, secondaryY, fcSourceExitPressure, fcMotionBlur, fcEdgeShadow, fcLumaMatch, fcChromaticEdge, targetRevealDelay, targetRevealGamma);
        Log.Information("[FIRST_CLASS_TRANSITION_SHADER_BOUND] Slide={SlideId} ShaderFamily=FocusGate Pressure=Transition.CinePressureSeed.ps Reveal=Transition.CineRevealGate.ps Commit=Transition.CineDominanceLock.ps Contract=FirstClassParamAtoP", slide.Id);
        // Makes sure only the first frame that triggers the blackout floor is logged.
        bool blackoutLogged = false;
        for (int frame = 0; frame < frameCount; frame++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Example: with 45 frames, frame 22 has progress 0.5 and frame 44 has exactly 1. A
            // single frame gets 1.
            float progress = frameCount <= 1 ? 1f : (float)(frame / (double)(frameCount - 1));
            // Time in seconds for this frame. The last frame lands at (frameCount-1)/fps, just
            // short of duration.
            float t = (float)(frame / fps);

            float currentFade = 1f;
            // Linear fade over the last fadeOut seconds. Example: duration 1.5 and fadeOut 0.18
            // start the fade at 1.32 s, and t = 1.4 gives 0.1/0.18 ≈ 0.56. If fadeOut is longer
            // than the slide, even frame 0 starts below 1.
            if (fadeOut > 0.001)
            {
                double fadeStart = duration - fadeOut;
                if (t >= fadeStart)
                {
                    currentFade = (float)((duration - t) / fadeOut);
                    currentFade = Math.Clamp(currentFade, 0f, 1f);
                }
            }

            // Motion layers are rendered every frame on both paths. The target uses an XOR-derived
            // seed so its randomness differs from the source's.
            byte[] sourceMotioned = VsTransitionMotionLayerRenderer.RenderFrame(_gpu, from.PhysicalPath, srcRgba, width, height, progress, (float)t, (float)duration, seed, srcMotion, cancellationToken);
            byte[] targetMotioned = VsTransitionMotionLayerRenderer.RenderFrame(_gpu, to.PhysicalPath, dstRgba, width, height, progress, (float)t, (float)duration, seed ^ 0x002A_45F1, dstMotion, cancellationToken);
            byte[] outRgba;

            // Stage weights and progress come only from the contract and overall progress.
            ThreeStageTransitionState state = ThreeStageTransitionOrchestrator.Resolve(contract, progress);

            if (hasGpu && !gpuDisabled)
            {
                try
                {
                    // When the pressure stage is inactive, the reveal gate receives the motioned
                    // source unchanged.
                    byte[] pressureBuffer = sourceMotioned;
                    if (state.PressureWeight > 0.001f || state.PressureProgress > 0.001f)
                    {
                        // Once the pressure stage is active, its strength never drops below 18% of
                        // the contract pressure intensity, even at small weights.
                        byte[] pressureCb = GpuStoryCbV2.Build(
                            width, height,
                            state.PressureProgress,
                            overallIntensity * contract.PressureIntensity * Math.Max(0.18f, state.PressureWeight),
                            currentFade,
                            (seed ^ 0x0001_7A31),
                            (float)t,
                            new StoryShaderParamSet(fcSeamWidth, targetPreview, fcGateDelay, Math.Max(0.1f, contract.PressureIntensity), dominanceClamp,
                                anchorX, anchorY, fcSourceExitPressure, secondaryX, secondaryY, fcMotionBlur, fcEdgeShadow, fcLumaMatch, fcChromaticEdge, targetRevealDelay, targetRevealGamma));
                        pressureBuffer = _gpu.Run(sourceMotioned, width, height, "Transition.CinePressureSeed.ps", pressureCb);
                    }

                    // Stage 2 final image must be target-side: source color only as controlled echo/pressure.
                    byte[] stage2Cb = GpuStoryCbV2.Build(
                        width, height,
                        state.BlendedRevealProgress,
                        overallIntensity * contract.GateIntensity,
                        currentFade,
                        (seed ^ 0x0007_7D91),
                        (float)t,
                        new StoryShaderParamSet(fcSeamWidth, targetPreview, fcGateDelay, fcGateIntensity, dominanceClamp,
                            anchorX, anchorY, fcSourceExitPressure, secondaryX, secondaryY, fcMotionBlur, fcEdgeShadow, fcLumaMatch, fcChromaticEdge, targetRevealDelay, targetRevealGamma));
                    // The reveal gate always runs. It takes the pressure output and the motioned
                    // target as its two inputs.
                    byte[] reveal = _gpu.RunDual(pressureBuffer, targetMotioned, width, height, "Transition.CineRevealGate.ps", stage2Cb);

                    // The commit pass runs only when its weight is meaningful. Its strength is
                    // floored at 22% of the contract intensity, and it caps motion blur at 0.22.
                    if (state.CommitWeight > 0.001f)
                    {
                        byte[] stage3Cb = GpuStoryCbV2.Build(
                            width, height,
                            state.CommitProgress,
                            overallIntensity * contract.CommitIntensity * Math.Max(0.22f, state.CommitWeight),
                            currentFade,
                            (seed ^ 0x0005_5F37),
                            (float)t,
                            new StoryShaderParamSet(fcSeamWidth, targetPreview, Math.Min(fcGateDelay, 0.42f), Math.Max(0.1f, contract.CommitIntensity), dominanceClamp,
                                anchorX, anchorY, fcSourceExitPressure, secondaryX, secondaryY, Math.Min(fcMotionBlur, 0.22f), fcEdgeShadow, fcLumaMatch, fcChromaticEdge, targetRevealDelay, targetRevealGamma));
                        outRgba = _gpu.Run(reveal, width, height, "Transition.CineDominanceLock.ps", stage3Cb);
                    }
                    else
                    {
                        // Without a commit stage, the reveal output is the frame.
                        outRgba = reveal;
                    }
                }
                catch (Exception ex)
                {
                    // This frame and every later one use the CPU compositor. The fallback starts
                    // from the motioned source, not from any pressure output.
                    gpuDisabled = true;
                    Log.Warning(ex, "[VS_THREESTAGE_GPU_FAIL] Fallback=CPU InkRevealMorph");
                    // With the default dominance of 0.92, the compositor's lock mode is on,
                    // because it needs at least 0.5.
                    outRgba = VsTransitionCpuCompositor.Compose(
                        sourceMotioned, targetMotioned, width, height,
                        progress, overallIntensity, currentFade, seed,
                        VsTransitionCpuMode.InkRevealMorph,
                        dominanceClamp, transitionHoldMaxSec, (float)duration, targetRevealDelay, targetRevealGamma);
                }
            }
            else
            {
                // The same CPU call as the failure fallback, so both paths see identical
                // parameters.
                outRgba = VsTransitionCpuCompositor.Compose(
                        sourceMotioned, targetMotioned, width, height,
                        progress, overallIntensity, currentFade, seed,
                        VsTransitionCpuMode.InkRevealMorph,
                        dominanceClamp, transitionHoldMaxSec, (float)duration, targetRevealDelay, targetRevealGamma);
            }

            // Commit lock: once transition is effectively complete, final pixels must
            // continue from the target generation instead of drifting in the kernel
            // into a flatter/darker secondary frame.
            outRgba = ApplyTerminalTargetLock(outRgba, targetMotioned, progress, state.CommitProgress, contract.HardCommitLock);

            // Global blackout safety floor. Some heavy transition chains can flatten much
            // darker than either source during packet conversion/capture. That should read as
            // a rendering failure, not as a deliberate transition effect.
            outRgba = ApplyBlackoutSafetyFloor(outRgba, sourceMotioned, targetMotioned, progress, fcReadableGateFloor, fcMinimumTargetPresence, out bool blackoutTriggered);
            if (blackoutTriggered && !blackoutLogged)
            {
                blackoutLogged = true;
                Log.Information("[FIRST_CLASS_TRANSITION_BLACKOUT_SAFETY] Slide={SlideId} Frame={Frame} Progress={Progress:F3} Reason=OutputLumaTooLowComparedToSources", slide.Id, frame, progress);
            }

            var timestamp = TimeSpan.FromSeconds(frame / fps);
            // The raw frame is built first so both fallback branches can reuse it.
            var raw = new RawFrame(outRgba, width, height, "rgba", timestamp);
            // This check ignores gpuDisabled, so packet conversion is still attempted after a
            // shader failure.
            if (_gpu != null && GpuCapabilityCheck.HasHardwareSupport)
            {
                try
                {
                    // The surface pass list is empty, so this call only converts outRgba into a
                    // frame packet. The label is unique per frame.
                    var packet = _gpu.RunReplaceChainToFramePacket(outRgba, width, height, System.Array.Empty<GpuKernelSurfacePass>(), timestamp, $"Transition.{GetType().Name}.OutputPacket.{frame}", useCpuBoundary);
                    frames.Add(FrameContainer.FromGpuPacket(frame, frameCount, packet));
                }
                catch (Exception gpuEx)
                {
                    // A packet failure affects only this frame, which falls back to the raw RGBA
                    // container.
                    Log.Debug(gpuEx, "[TRANSITION_OUTPUT_PACKET_FALLBACK] Type={Type} Frame={Frame}", GetType().Name, frame);
                    frames.Add(new FrameContainer(frame, frameCount, raw));
                }
            }
            else
            {
                frames.Add(new FrameContainer(frame, frameCount, raw));
            }
        }

        return frames;
    }

    /// <summary>
    /// Blackout safety floor. The visible stage cap keeps Source as the pre-cut owner, but this
    /// floor prevents a bad GPU/CPU chain from outputting near-black frames when either source has
    /// usable content. This is deliberately luma-based so it cannot solve the visual transition by
    /// adding clean scene blur.
    /// </summary>
    private static byte[] ApplyBlackoutSafetyFloor(byte[] currentRgba, byte[] sourceRgba, byte[] targetRgba, float progress, float readableFloor, float minimumTargetPresence, out bool triggered)
    {
        // Returns the input untouched if any buffer is null or the lengths differ. In that case
        // triggered stays false.
        triggered = false;
        if (currentRgba == null || sourceRgba == null || targetRgba == null)
            return currentRgba;
        if (currentRgba.Length != sourceRgba.Length || currentRgba.Length != targetRgba.Length)
            return currentRgba;

        // All three lumas are sampled averages on a 0–255 scale.
        float currentLuma = SampleAverageLuma(currentRgba);
        float sourceLuma = SampleAverageLuma(sourceRgba);
        float targetLuma = SampleAverageLuma(targetRgba);
        float brighterSource = Math.Max(sourceLuma, targetLuma);

        // Do not fight genuinely dark scenes. The safety is for catastrophic "screen turned black"
        // artifacts that are much darker than both source and target.
        if (brighterSource < 16f)
            return currentRgba;

        // Expected target share. It is the larger of smoothstep(progress) and the minimum presence
        // times a ramp over progress 0.08–0.60. Example: progress 0.3 with presence 0.31 gives
        // max(0.216, 0.12) = 0.216.
        float progressBlend = Math.Clamp(Math.Max(SmoothStep01(progress), minimumTargetPresence * SmoothStep01((progress - 0.08f) / 0.52f)), 0f, 1f);
        float expectedBase = sourceLuma * (1f - progressBlend) + targetLuma * progressBlend;
        // Example: source 120, target 80 and share 0.216 give an expected luma of 111.4. Times a
        // floor of 0.72 that is 80.2, which beats 0.54 × 120 = 64.8. The upper bound is 110.4, so
        // the required floor is 80.2.
        float requiredFloor = Math.Clamp(Math.Max(22f, Math.Max(expectedBase * readableFloor, brighterSource * 0.54f)), 18f, Math.Max(22f, brighterSource * 0.92f));
        // The 0.88 tolerance means a luma of 70.6 or more passes unchanged in that example.
        if (currentLuma >= requiredFloor * 0.88f)
            return currentRgba;

        triggered = true;
        // The mix is the fractional shortfall, clamped so that severe shortfalls (below half the
        // floor) mix at least 0.78. Example: current 30 against 80.2 gives 0.63, raised to 0.78.
        float mix = Math.Clamp((requiredFloor - currentLuma) / Math.Max(1f, requiredFloor), currentLuma < requiredFloor * 0.5f ? 0.78f : 0.48f, 0.94f);
        // Writes a new buffer, so the caller's array is not modified.
        var repaired = new byte[currentRgba.Length];
        // Pixels are taken as groups of four bytes. Each RGB value moves toward the source/target
        // blend, and alpha is kept from the current frame.
        for (int i = 0; i < currentRgba.Length; i += 4)
        {
            float baseR = sourceRgba[i] * (1f - progressBlend) + targetRgba[i] * progressBlend;
            float baseG = sourceRgba[i + 1] * (1f - progressBlend) + targetRgba[i + 1] * progressBlend;
            float baseB = sourceRgba[i + 2] * (1f - progressBlend) + targetRgba[i + 2] * progressBlend;
            float r = currentRgba[i] * (1f - mix) + baseR * mix;
            float g = currentRgba[i + 1] * (1f - mix) + baseG * mix;
            float b = currentRgba[i + 2] * (1f - mix) + baseB * mix;
            repaired[i] = (byte)Math.Clamp(Math.Round(r), 0, 255);
            repaired[i + 1] = (byte)Math.Clamp(Math.Round(g), 0, 255);
            repaired[i + 2] = (byte)Math.Clamp(Math.Round(b), 0, 255);
            repaired[i + 3] = currentRgba[i + 3];
        }
        return repaired;
    }

    private static float SampleAverageLuma(byte[] rgba)
    {
        if (rgba == null || rgba.Length < 4) return 0f;
        // Samples roughly 4096 points on a 4-byte-aligned stride. Example: 1920×1080 RGBA
        // (8,294,400 bytes) gives a stride of 2024 bytes, which is every 506th pixel.
        int stride = Math.Max(4, (rgba.Length / 4096) / 4 * 4);
        double sum = 0;
        int count = 0;
        // The i + 2 bound keeps the R, G and B reads inside the array.
        for (int i = 0; i + 2 < rgba.Length; i += stride)
        {
            // Rec. 709 luma weights applied to R, G and B.
            sum += rgba[i] * 0.2126 + rgba[i + 1] * 0.7152 + rgba[i + 2] * 0.0722;
            count++;
        }
        return count > 0 ? (float)(sum / count) : 0f;
    }

    private static byte[] ApplyTerminalTargetLock(byte[] currentRgba, byte[] targetRgba, float progress, float commitProgress, bool hardCommitLock)
    {
        // Returns the input untouched when a buffer is missing or the lengths differ.
        if (currentRgba == null || targetRgba == null || currentRgba.Length != targetRgba.Length)
            return currentRgba;

        // Absolute terminal guarantee: progress == 1 or commit == 1 means the user
        // has been promised the target slide. Do not leave even a blurred echo of
        // source/intermediate generation at the terminal frame.
        if (progress >= 0.999f || commitProgress >= 0.999f)
        {
            // Copies the target so the returned frame never aliases the target buffer.
            var exact = new byte[targetRgba.Length];
            Buffer.BlockCopy(targetRgba, 0, exact, 0, targetRgba.Length);
            return exact;
        }

        // The hard lock ramps over overall progress 0.92–1. Otherwise the ramp runs over commit
        // progress 0.90–1. Example: hard lock at progress 0.96 gives smoothstep(0.5) = 0.5.
        float blend = hardCommitLock
            ? SmoothStep01((progress - 0.92f) / 0.08f)
            : SmoothStep01((commitProgress - 0.90f) / 0.10f);

        if (blend <= 0.0001f)
            return currentRgba;

        var lockedOutput = new byte[currentRgba.Length];
        // The blend runs per byte, alpha included.
        for (int i = 0; i < currentRgba.Length; i++)
        {
            lockedOutput[i] = (byte)Math.Clamp(Math.Round(currentRgba[i] * (1f - blend) + targetRgba[i] * blend), 0, 255);
        }
        return lockedOutput;
    }

    /// <summary>
    /// Clamps to [0,1] and then applies 3v² − 2v³, which gives 0 at 0, 0.5 at 0.5 and 1 at 1.
    /// </summary>
    private static float SmoothStep01(float value)
    {
        value = Clamp01(value);
        return value * value * (3f - 2f * value);
    }

    /// <summary>
    /// A null dictionary or empty key list yields the fallback. Blank keys are skipped, and the
    /// first key present wins even when a later key also exists.
    /// </summary>
    private static double GetAny(IReadOnlyDictionary<string, double> p, double fallback, params string[] keys)
    {
        if (p == null || keys == null || keys.Length == 0)
            return fallback;

        for (int i = 0; i < keys.Length; i++)
        {
            string key = keys[i];
            if (string.IsNullOrWhiteSpace(key))
                continue;
            if (p.TryGetValue(key, out double value))
                return value;
        }

        return fallback;
    }

    private static float Clamp01(float value)
    {
        if (value < 0f) return 0f;
        if (value > 1f) return 1f;
        return value;
    }
}
