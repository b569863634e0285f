using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.Diagnostics;
using RalmeDor.App.Effects.Gpu.MotionAnchor;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;
using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public static partial class GpuVideoStoryEffectRunner
{
    private const string BaseMotionKernelSuffix = "VS.BaseMotion.ps";
    private const string DeepMotionKernelSuffix = "VS.BaseMotion.DeepMotion.ps";

    /// <summary>
    /// Unlike string.Contains, an empty or null part gives false, never true.
    /// </summary>
    private static bool Contains(string text, string part)
        => !string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(part) &&
           text.Contains(part, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A still slide with its base motion and no effect layers: the same frames an effect would
    /// start from, one per output frame of the slide.
    /// </summary>
    public static Task<IReadOnlyList<FrameContainer>> RenderBaseMotionOnlyAsync(
        GpuPixelKernelExecutor gpu,
        SlideRenderInfo slide,
        RenderJob job,
        CancellationToken ct)
    {
        // Throws instead of returning no frames.
        if (job?.OutputSettings is null)
            throw new InvalidOperationException("[VS_GPU_ERROR] OutputSettings missing.");

        // At 30 fps a 2.5 s slide gives 75 frames. A zero or tiny duration still gives one frame.
        int frameCount = Math.Max(1, (int)Math.Round(job.OutputSettings.FrameRate * slide.DurationSeconds));
        return GetFramesOrSynthesizeImageAsync(gpu, slide, job, frameCount, ct);
    }

    /// <summary>
    /// The base-motion constant buffer of one frame: the layer's base-motion settings, steered to
    /// the detected subject when an image motion profile is usable, whose depth values then fill
    /// the extended slots. Video frames have no profile.
    /// </summary>
    private static byte[] BuildBaseMotionConstantBuffer(
        SlideRenderInfo slide,
        RenderJob job,
        float seed,
        float intensity,
        float localProgress,
        float timeSec,
        GpuImageMotionDepthProfile profile = null)
    {
        var settings = VsTransitionMotionLayerRenderer.FromEffectParams(slide?.EffectParams, targetLayer: false);
        // A null profile counts as unusable, so the layer's own centres and radii are kept.
        bool usable = profile is { IsUsable: true };
        var paramSet = new StoryShaderParamSet(
            settings.Strength,
            settings.NoiseScale,
            settings.Speed,
            settings.LifeProfile,
            settings.LifeAmount,
            usable ? profile.SubjectX : settings.CenterX,
            usable ? profile.SubjectY : settings.CenterY,
            usable ? profile.SubjectRadius : settings.Radius,
            usable ? profile.SecondaryX : settings.SecondaryX,
            usable ? profile.SecondaryY : settings.SecondaryY,
            usable ? profile.SecondaryRadius : settings.SecondaryRadius,
            settings.ParticleAmount,
            settings.LightPulseAmount,
            settings.ShadowAmount,
            settings.SourceDrift,
            settings.DestDrift);

        if (usable)
        {
            // The indexer reads below throw if ApplyImageMotionDepthProfileValues leaves any of
            // the keys paramQ to paramX unwritten.
            var depth = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            ApplyImageMotionDepthProfileValues(depth, profile);
            paramSet = paramSet.WithExtended(
                (float)depth["paramQ"],
                (float)depth["paramR"],
                (float)depth["paramS"],
                (float)depth["paramT"],
                (float)depth["paramU"],
                (float)depth["paramV"],
                (float)depth["paramW"],
                (float)depth["paramX"]);
        }

        return GpuStoryCbV2.Build(
            job.OutputSettings.Width,
            job.OutputSettings.Height,
            localProgress,
            intensity,
            1f,
            seed,
            timeSec,
            paramSet);
    }

    /// <summary>
    /// Still-image base motion on the GPU: the image is uploaded once and the base-motion kernel
    /// runs once per frame with that frame's constants. False, with no frames, when no GPU is
    /// available or the batch fails, so the caller synthesizes the motion on the CPU.
    /// </summary>
    private static bool TryRenderImageBaseMotionGpuBatch(
        GpuPixelKernelExecutor gpu,
        SlideRenderInfo slide,
        RenderJob job,
        ImageMediaSource image,
        byte[] baseRgba,
        int frameCount,
        float seed,
        float baseMotionIntensity,
        CancellationToken ct,
        out IReadOnlyList<FrameContainer> frames)
    {
        frames = null;
        // Every early false leaves frames null, which tells the caller to fall back.
        if (gpu == null || !GpuCapabilityCheck.HasHardwareSupport || job?.OutputSettings == null || baseRgba == null)
            return false;

        int width = job.OutputSettings.Width;
        int height = job.OutputSettings.Height;
        // A non-positive frame rate falls back to 30 so that i / fps stays finite.
        double fps = job.OutputSettings.FrameRate > 0 ? job.OutputSettings.FrameRate : 30.0;
        try
        {
            // The profile is estimated once and shared by every frame of the batch.
            var profile = TryEstimateImageMotionDepthProfile(slide, baseRgba, width, height, "ImageBaseMotion");
            string kernelSuffix = ResolveBaseMotionKernelSuffix(slide);
            var constantBuffers = new List<byte[]>(frameCount);
            for (int i = 0; i < frameCount; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Progress runs from 0 to 1 inclusive: 5 frames give 0, 0.25, 0.5, 0.75, 1. A
                // single frame gets 1, the end state of the motion.
                float localProgress = frameCount <= 1 ? 1f : (float)i / (frameCount - 1);
                // Frame 45 at 30 fps has time 1.5 s.
                constantBuffers.Add(BuildBaseMotionConstantBuffer(slide, job, seed, baseMotionIntensity, localProgress, (float)(i / fps), profile));
            }

            var outputs = gpu.RunStaticSourceFrames(baseRgba, width, height, kernelSuffix, constantBuffers);
            // Thrown inside the try, so a short or long batch becomes a CPU fallback rather than a
            // partial result.
            if (outputs.Count != frameCount)
                throw new InvalidOperationException($"[VS_GPU_BASEMOTION_COUNT_MISMATCH] Expected={frameCount} Actual={outputs.Count}");

            var result = new List<FrameContainer>(frameCount);
            for (int i = 0; i < outputs.Count; i++)
            {
                result.Add(new FrameContainer(i, frameCount, new RawFrame(outputs[i], width, height, "rgba", TimeSpan.FromSeconds(i / fps))));
            }

            frames = result;
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this call's token escapes. Any other cancellation is logged and
            // falls back like a failure.
            throw;
        }
        catch (Exception ex)
        {
            // The image is used only for this log line.
            Log.Warning(ex, "[VS_GPU_BASEMOTION_BATCH_FALLBACK] Image={Image} Frames={Frames} Action=CpuSynthesis", image?.PhysicalPath ?? "<none>", frameCount);
            return false;
        }
    }

    private static void LogFinalLocalStackCoverage(
        string path,
        SlideRenderInfo slide,
        VideoStoryEffectStackPayload payload,
        List<StackLayerRuntimePlan> plans,
        int affectedFrames,
        int passTotal,
        int baseMotionPasses,
        int stackPasses)
    {
        int probed = 0;
        int proFx = 0;
        foreach (var plan in plans ?? new List<StackLayerRuntimePlan>())
        {
            if (plan == null) continue;
            if (plan.RuntimeMaskedProbeReady) probed++;
            // A flag counts as set from 0.5 upward.
            if (Get(plan.LayerParams, "gpuProFxGraphEnabled", 0d) >= 0.5) proFx++;
        }

        // One throttle window of 20 s per path, slide and owner.
        string key = $"VS_FINAL_LOCAL_STACK_COVERAGE|{path}|{slide?.Id}|{payload?.OwnerEffectId}";
        if (!LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(20), out int suppressed))
            return;

        // The count of suppressed lines is reported before the line that is allowed through.
        if (suppressed > 0)
            Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", key, suppressed, 20);

        Log.Information(
            "[VS_FINAL_LOCAL_STACK_COVERAGE] Path={Path} Slide={SlideId} Owner={Owner} Plans={Plans} ProbedPlans={Probed} ProFxGraphPlans={ProFx} AffectedFrames={Affected} Passes={Passes} BaseMotionPasses={BaseMotion} StackPasses={StackPasses}",
            path,
            slide?.Id ?? "<none>",
            payload?.OwnerEffectId ?? "<none>",
            plans?.Count ?? 0,
            probed,
            proFx,
            affectedFrames,
            passTotal,
            baseMotionPasses,
            stackPasses);
    }

    /// <summary>
    /// Ignores the plans' time windows. TryApplyRuntimeMaskedRoiProbe skips null and already-probed
    /// plans itself.
    /// </summary>
    private static void EnsureRuntimeMaskedRoiProbeForAllPlans(List<StackLayerRuntimePlan> plans, byte[] rgba, int width, int height, string source)
    {
        if (plans == null || rgba == null)
            return;

        foreach (var plan in plans)
            TryApplyRuntimeMaskedRoiProbe(plan, rgba, width, height, source);
    }

    /// <summary>
    /// Per-frame form: only the plans active at t are probed, each once, on the frame it starts on.
    /// Without a CPU frame there is nothing to probe.
    /// </summary>
    private static void EnsureRuntimeMaskedRoiProbeForPlans(List<StackLayerRuntimePlan> plans, byte[] rgba, int width, int height, double t, string source)
    {
        if (plans == null || rgba == null)
            return;

        foreach (var plan in plans)
        {
            // Both window bounds are inclusive. Only ready plans are skipped, so a probe that
            // failed is tried again on each later frame in the window.
            if (plan == null || plan.RuntimeMaskedProbeReady || t < plan.StartSec || t > plan.EndSec)
                continue;

            TryApplyRuntimeMaskedRoiProbe(plan, rgba, width, height, source);
        }
    }

    /// <summary>
    /// The stack-layer twin of EnsureSingleEffectVisualProbe: probes the executed RGBA frame inside
    /// the layer's mask once, reuses evidence the layer already carries unless the user took the
    /// layer over, and rebuilds the layer's application fields from what it found.
    /// </summary>
    private static bool TryApplyRuntimeMaskedRoiProbe(StackLayerRuntimePlan plan, byte[] rgba, int width, int height, string source)
    {
        // Frames narrower or shorter than 2 pixels are never probed.
        if (plan?.LayerParams == null || rgba == null || width <= 1 || height <= 1)
            return false;

        // Repeat calls on a probed plan do nothing and report success.
        if (plan.RuntimeMaskedProbeReady)
            return true;

        // The spec's id is used first, as for graph resolution.
        string effectId = plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? string.Empty;
        if (!VisualProbeParamWriter.IsVisualEvidenceEligibleEffect(effectId))
            return false;

        var values = plan.LayerParams;
        // Either flag makes the layer user-owned.
        bool userOwned = Get(values, "sceneDirectorUserOwned", 0.0) >= 0.5 ||
                         Get(values, "sceneDirectorInvalidateVisualEvidence", 0.0) >= 0.5;
        // Evidence the layer already carries is reused only when the user has not taken the layer
        // over.
        if (!userOwned &&
            (Get(values, "visualProbeRealImageAnalysis", 0.0) >= 0.5 ||
             Get(values, "sdProbeRealImageAnalysis", 0.0) >= 0.5))
        {
            RebuildVisualApplicationFields(effectId, values);
            plan.RuntimeMaskedProbeReady = true;
            plan.RuntimeMaskedProbeReason = "ExistingVisualEvidence";
            LogVisualEvidenceCoverage(plan, source, "ExistingVisualEvidence", success: true, fallbackUsed: false, failureReason: string.Empty);
            return true;
        }

        if (userOwned)
        {
            // Marks the old evidence as invalid and clears both evidence flags. This holds even if
            // the probe below fails, so stale evidence is never reused later.
            values["sceneDirectorInvalidateVisualEvidence"] = 1.0;
            values["sdProbeRealImageAnalysis"] = 0.0;
            values["visualProbeRealImageAnalysis"] = 0.0;
        }

        var result = SceneDirectorRgbaIntelligenceProbe.AnalyzeMaskedRgba(rgba, width, height, values, maxSamples: 4096);
        // On failure the plan stays not ready, so the per-frame form probes it again.
        if (!result.Success)
        {
            values["visualProbeFallbackUsed"] = 1.0;
            values["visualProbeFailed"] = 1.0;
            plan.RuntimeMaskedProbeReason = string.IsNullOrWhiteSpace(result.FallbackReason) ? "ProbeFailed" : result.FallbackReason;
            LogVisualEvidenceCoverage(plan, source, "RuntimeMaskedRgba", success: false, fallbackUsed: true, failureReason: plan.RuntimeMaskedProbeReason);
            return false;
        }

        // Results are written before the rebuild, which works from these values.
        SceneDirectorRgbaIntelligenceProbe.TryWriteRuntimeProbeTo(values, result);
        RebuildVisualApplicationFields(effectId, values);
        plan.RuntimeMaskedProbeReady = true;
        plan.RuntimeMaskedProbeReason = "RuntimeMaskedRgba";
        LogVisualEvidenceCoverage(plan, source, "RuntimeMaskedRgba", success: true, fallbackUsed: false, failureReason: string.Empty);
        return true;
    }

    /// <summary>
    /// Reads the frame's motion anchors once and steers every plan active at t toward them. The
    /// stream key ties consecutive frames of one slide source together so motion and tracking
    /// carry over between frames.
    /// </summary>
    private static void ApplyGpuMotionAnchorFieldToPlans(List<StackLayerRuntimePlan> plans, byte[] rgba, int width, int height, double t, float seed, string source)
    {
        if (plans == null || plans.Count == 0 || rgba == null)
            return;

        GpuMotionAnchorFrameField field = null;
        foreach (var plan in plans)
        {
            if (plan?.LayerParams == null || t < plan.StartSec || t > plan.EndSec)
                continue;

            // The field is estimated lazily, only when some plan is active at t, and at most once
            // per frame. The seed is formatted with no decimals: seed 12.7 at 1920x1080 gives
            // "<source>|13|1920x1080".
            field ??= GpuMotionAnchorFieldEstimator.Estimate(rgba, width, height, t, $"{source}|{seed:0}|{width}x{height}");
            // An unusable field stops the whole loop, so no plan is steered on this frame.
            if (!field.IsUsable)
                return;

            GpuMotionAnchorParamWriter.TryApply(plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? string.Empty, plan.LayerParams, field, source);
        }
    }

    /// <summary>
    /// Ambient layers carry the media time of the frame they are drawn on, which their continuity
    /// plan turns into a refresh window for the support maps.
    /// </summary>
    private static void ApplyAmbientVideoContinuityPolicy(StackLayerRuntimePlan plan, double t, string source)
    {
        if (plan?.LayerParams == null || !AmbientVideoContinuityPlanner.IsAmbientEffect(plan.Spec?.EffectId ?? plan.Layer?.EffectId))
            return;

        // Overwritten on every frame, so it always holds the time of the current frame.
        plan.LayerParams["sdAmbientVideoMediaTimeSeconds"] = t;
    }

    private static void ApplyAmbientVideoContinuityPolicy(SlideRenderInfo slide, double t, string source)
    {
        if (slide == null || !AmbientVideoContinuityPlanner.IsAmbientEffect(slide.EffectId))
            return;

        // Creates the parameter map when the slide has none, so the time is always kept.
        slide.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        slide.EffectParams["sdAmbientVideoMediaTimeSeconds"] = t;
    }

    private static HeroFxProSupportMapTextureCoordinator ResolveAmbientProTextureCoordinator(string effectId)
    {
        // The first match wins. An id that contains two family names gets the earlier family.
        if (Contains(effectId, "FrostLens")) return FrostLensProTextureCoordinator;
        if (Contains(effectId, "HeatHaze")) return HeatHazeProTextureCoordinator;
        if (Contains(effectId, "Ambient.Dust") || Contains(effectId, "AmbientDust")) return AmbientDustProTextureCoordinator;
        return null;
    }

    /// <summary>
    /// Material bindings for the ambient Pro effects. Wind has its own builder; frost, heat haze
    /// and dust share one that follows it, each with its own map cache.
    /// </summary>
    private static MaterialBindingSet TryBuildAmbientProMaterialBindings(StackLayerRuntimePlan plan, byte[] sourceRgba, int width, int height, string probeSource)
    {
        string effectId = plan?.Spec?.EffectId;
        // Wind is checked before the coordinator lookup and has no frame-size check here.
        if (IsDirectionalWindProMaterialCandidate(effectId))
            return TryBuildDirectionalWindProMaterialBindings(plan, sourceRgba, width, height, probeSource);

        var coordinator = ResolveAmbientProTextureCoordinator(effectId);
        // The source must be tightly packed RGBA: exactly width × height × 4 bytes.
        if (coordinator == null || plan?.LayerParams == null || sourceRgba == null || sourceRgba.Length != width * height * 4)
            return null;

        var metadata = plan.Layer?.StringMetadata;
        // The event id comes from the scene-director id, then the plain id, then a stable id made
        // from the effect and its time window.
        string eventId = ReadStringMeta(metadata, "SceneDirectorEventId", ReadStringMeta(metadata, "EventId", StableHeroFxTextId(effectId, plan.StartSec, plan.EndSec)));
        return TryBuildAmbientFamilyProMaterialBindings(
            coordinator,
            effectId,
            plan.LayerParams,
            eventId,
            ReadStringMeta(metadata, "SceneDirectorTargetHash", ReadStringMeta(metadata, "TargetHash", string.Empty)),
            sourceRgba,
            width,
            height,
            probeSource,
            (maps, finalBackend) => BuildSharedShaderDataContextForPlan(plan, sourceRgba, width, height, probeSource, maps, finalBackend));
    }

    private static MaterialBindingSet TryBuildAmbientProMaterialBindings(SlideRenderInfo slide, byte[] sourceRgba, int width, int height, string kernelSuffix, string probeSource)
    {
        if (slide == null)
            return null;

        if (IsDirectionalWindProMaterialCandidate(slide.EffectId) || IsDirectionalWindProMaterialCandidate(kernelSuffix))
            return TryBuildDirectionalWindProMaterialBindings(slide, sourceRgba, width, height, kernelSuffix, probeSource);

        string effectId = slide.EffectId ?? kernelSuffix;
        // With no effect id on the slide, the kernel suffix stands in for it in both lookups.
        var coordinator = ResolveAmbientProTextureCoordinator(effectId) ?? ResolveAmbientProTextureCoordinator(kernelSuffix);
        if (coordinator == null || sourceRgba == null || sourceRgba.Length != width * height * 4)
            return null;

        // With no slide params, the markers written later land in a temporary map and are not kept
        // on the slide.
        var values = slide.EffectParams ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // A slide without an id gets a stable id spanning 0 to its duration.
        string eventId = string.IsNullOrWhiteSpace(slide.Id) ? StableHeroFxTextId(effectId, 0, slide.DurationSeconds) : slide.Id;
        return TryBuildAmbientFamilyProMaterialBindings(
            coordinator,
            effectId,
            values,
            eventId,
            string.Empty,
            sourceRgba,
            width,
            height,
            probeSource,
            (maps, finalBackend) => BuildSharedShaderDataContextForSlide(slide, effectId, sourceRgba, width, height, probeSource, maps, finalBackend));
    }

    private static MaterialBindingSet TryBuildAmbientFamilyProMaterialBindings(
        HeroFxProSupportMapTextureCoordinator coordinator,
        string effectId,
        Dictionary<string, double> values,
        string eventId,
        string storedTargetHash,
        byte[] sourceRgba,
        int width,
        int height,
        string probeSource,
        Func<HeroFxProSupportMapTextureSet, bool, RalmeDor.App.Features.VisualEffects.SharedShaderDataContext> sharedContextFactory)
    {
        try
        {
            var target = BuildDirectionalWindTargetScope(values);
            // The family leads the derived hash, so two ambient families on one slide never share
            // a cached map set.
            string targetHash = string.IsNullOrWhiteSpace(storedTargetHash)
                ? effectId + "|" + BuildDirectionalWindTargetHash(values, target)
                : storedTargetHash;
            // The scene-director revision is used first, then the plain revision, then 1. Values
            // below 1 are raised to 1, so 0 or -3 become 1.
            int targetRevision = (int)Math.Round(Get(values, "sceneDirectorTargetRevision", Get(values, "targetRevision", 1)));
            if (targetRevision < 1) targetRevision = 1;
            var family = HeroFxGraphV2Definitions.ResolveFamily(effectId);
            var proContract = HeroFxProContractCatalog.Resolve(effectId, family);
            var continuity = AmbientVideoContinuityPlanner.Resolve(effectId, values, probeSource, Get(values, "sdAmbientVideoMediaTimeSeconds", 0));
            AmbientVideoContinuityPlanner.Stamp(values, continuity);
            var maps = continuity.IsVideoFrame
                ? coordinator.ResolveForVideoFrame(sourceRgba, width, height, target, eventId, targetHash, targetRevision, effectId, continuity)
                : coordinator.ResolveForImage(sourceRgba, width, height, target, eventId, targetHash, targetRevision, effectId);
            // Any source containing "Preview" or "Fast", ignoring case, gets the non-final
            // backend. A null source counts as final.
            bool finalBackend = !Contains(probeSource, "Preview") && !Contains(probeSource, "Fast");
            var bindings = HeroFxProMaterialBindingSetBuilder.BuildWithRuntimeMaster(maps, proContract, finalBackend, sharedContextFactory(maps, finalBackend));
            // These markers are written only on success. Any exception returns null and leaves
            // them untouched.
            values["sdAmbientProMaterialPassReady"] = 1d;
            values["sdAmbientProMaterialBindingHash"] = StableHeroFxV2Hash(bindings.DebugLabel);
            values["sdAmbientProTextureSetConfidence"] = maps.Confidence;
            values["sdAmbientProTextureSetHash"] = StableHeroFxV2Hash(maps.DiagnosticHash);
            return bindings;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[SD_AMBIENT_PRO_BINDING_FALLBACK] Effect={EffectId} Source={Source} Reason={Reason}", effectId ?? "<none>", probeSource, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Frame proof of a HeroFX graph layer: written once per layer, under the same switches as the
    /// support-map export, and it carries the measured pixel delta of the frame.
    /// </summary>
    private static void TryExportHeroFxGraphV2FrameProof(
        StackLayerRuntimePlan plan,
        byte[] beforeRgba,
        byte[] afterRgba,
        int width,
        int height,
        double timeSeconds,
        string source,
        HeroFxGraphV2PixelDeltaResult delta)
    {
        // Exported once per layer. The flag below blocks all later frames.
        if (plan?.LayerParams == null || Get(plan.LayerParams, "sdHeroFxFrameProofExported", 0d) >= 0.5)
            return;

        // Requires forensic reports to be enabled, plus either the layer's debug flag or the
        // environment variable set to exactly "1".
        if (!(HeroFxGraphV2DiagnosticsPathResolver.ForensicDebugReportsEnabled &&
              (Get(plan.LayerParams, "sdHeroFxDebugExport", 0d) >= 0.5 ||
               string.Equals(Environment.GetEnvironmentVariable("OBVOVO_HEROFX_DEBUG_EXPORT"), "1", StringComparison.OrdinalIgnoreCase))))
            return;

        string effectId = plan.Spec?.EffectId ?? plan.Layer?.EffectId ?? string.Empty;
        string eventId = HeroFxV2ReadMeta(plan.Layer?.StringMetadata, "SceneDirectorEventId", "event");
        string jobId = HeroFxV2ReadMeta(plan.Layer?.StringMetadata, "SceneDirectorJobId", "job");
        string packageHash = HeroFxGraphV2ForensicDebugExporter.Export(
            HeroFxGraphV2DiagnosticsPathResolver.ResolveForensicRoot(null, jobId),
            jobId,
            eventId,
            effectId,
            "SDX-FRAME-PROOF",
            plan.LayerParams,
            plan.Layer?.StringMetadata,
            null,
            null,
            delta,
            "FrameProof",
            (source ?? "RuntimeFrame") + "@" + timeSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));

        // Set only after Export returns. If Export throws, the flag stays unset and a later frame
        // tries again.
        plan.LayerParams["sdHeroFxFrameProofExported"] = 1d;
        plan.LayerParams["sdHeroFxFrameProofPackageHash"] = StableHeroFxV2Hash(packageHash);
    }
}
