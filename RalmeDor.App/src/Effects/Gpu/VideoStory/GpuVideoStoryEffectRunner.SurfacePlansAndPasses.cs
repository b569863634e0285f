/*
 * Turns video story effect stacks into GPU surface pass chains and runs them.
 * TryBuildReplaceSurfacePlans converts payload layers into time-windowed plans.
 * BuildActiveSurfacePasses turns the plans active at a given time into kernel passes.
 * RunEffectPassesFromBestAvailableInput executes those passes from the frame's GPU packet or from
 * CPU RGBA bytes, after which TryAcceptBeatFxSurfaceOutput can reject beat output and
 * DisposeReplacedSourcePacket releases the input packet. TryRunImageStaticSourceSingleSurfaceChain
 * is a still-image path that uploads one source and renders every frame's passes in one executor
 * call. All members share the static Log and LogThrottle.
 */
using System.Windows;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.NativeGpu;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public static partial class GpuVideoStoryEffectRunner
{
    /// <summary>
    /// Returns true when any of four BeatLab flags in the slide's effect params is above 0.5. The
    /// doubles act as booleans, missing keys count as off, and a null slide or null params give
    /// false.
    /// </summary>
    private static bool IsBeatLabOverlayRuntime(SlideRenderInfo slide)
    {
        Dictionary<string, double>? p = slide?.EffectParams;
        if (p == null) return false;
        return (p.TryGetValue("BeatLabFxOverlayOnly", out double overlay) && overlay > 0.5) ||
               (p.TryGetValue("BeatLabTrueOverlayCarrier", out double carrier) && carrier > 0.5) ||
               (p.TryGetValue("BeatLabNoEffectSegmentDecode", out double decode) && decode > 0.5) ||
               (p.TryGetValue("BeatLabFxLayerStackExecutorArmed", out double armed) && armed > 0.5);
    }
    /// <summary>
    /// The job name check runs first, so a job named with the preview-variant marker
    /// (case-insensitive) counts even when the slide or its params are null. Otherwise any of five
    /// variant flags above 0.5 makes it true.
    /// </summary>
    private static bool IsBeatVariantPreviewRuntime(SlideRenderInfo slide, RenderJob job)
    {
        string jobName = job?.Name ?? string.Empty;
        if (jobName.Contains("BeatMusic_Preview_Variant", StringComparison.OrdinalIgnoreCase))
            return true;

        Dictionary<string, double>? p = slide?.EffectParams;
        if (p == null) return false;
        return (p.TryGetValue("BeatVariantPreviewAutoFx", out double autoFx) && autoFx > 0.5) ||
               (p.TryGetValue("BeatVariantLookDeckV1", out double lookDeck) && lookDeck > 0.5) ||
               (p.TryGetValue("BeatVariantContinuousLooksNoCuts", out double continuousLooks) && continuousLooks > 0.5) ||
               (p.TryGetValue("BeatPreviewDeckV2RealFxPreview", out double deckRealFx) && deckRealFx > 0.5) ||
               (p.TryGetValue("VariantAutoFxPreview", out double variantAutoFx) && variantAutoFx > 0.5);
    }

    /// <summary>
    /// Chooses the pass chain's input. A packet holding a GPU frame is used directly, with
    /// rgbaFallback passed along. Without one, the CPU RGBA bytes are required. When both are
    /// missing it throws instead of rendering. Example: a null sourceFrame leaves source null, so
    /// only the RGBA branch can run.
    /// </summary>
    private static GpuFramePacket RunEffectPassesFromBestAvailableInput(
        RalmeDor.App.Effects.Gpu.D3D11.GpuPixelKernelExecutor gpu,
        FrameContainer sourceFrame,
        byte[]? rgbaFallback,
        int width,
        int height,
        IReadOnlyList<GpuKernelSurfacePass> passes,
        TimeSpan timestamp,
        string debugName,
        bool includeLegacyCpuBoundaryFrame)
    {
        GpuFramePacket? source = sourceFrame?.GpuPacket;
        // Comparing with true lets a null packet, or a packet without a GPU frame, fall through to
        // the CPU branch.
        if (source?.HasGpuFrame == true)
        {
            ObvovoLogThrottle.Debug(
                Log,
                "VS_STACK_SURFACE_INPUT_PACKET",
                "[VS_STACK_SURFACE_INPUT_PACKET] Frame={Frame} Source={Source} HasNativeSurface={HasNativeSurface} HasGpuFrame={HasGpuFrame} Debug={Debug}",
                sourceFrame.Index,
                source.SourceStage,
                source.HasNativeSurfaceFrame,
                source.GpuFrame != null,
                debugName);
            return gpu.RunReplaceChainToFramePacketFromPacket(
                source,
                rgbaFallback,
                width,
                height,
                passes,
                timestamp,
                debugName,
                includeLegacyCpuBoundaryFrame);
        }

        // Reached only when there is no usable GPU packet, so missing RGBA bytes leave nothing to
        // render from.
        if (rgbaFallback == null)
        {
            throw new InvalidOperationException("[VS_STACK_SURFACE_CPU_FALLBACK_MISSING] Frame has no GPU packet and no RGBA fallback.");
        }

        return gpu.RunReplaceChainToFramePacket(
            rgbaFallback,
            width,
            height,
            passes,
            timestamp,
            debugName,
            includeLegacyCpuBoundaryFrame);
    }


    /// <summary>
    /// Accepts or rejects a frame's output. Owners that are not beat effects are always accepted
    /// with an empty reason. For beat owners the checks run in order: null packet, CPU copy that
    /// looks solid green, then no shader-readable RGBA/BGRA surface. Each rejection sets a distinct
    /// reason and logs a source-passthrough fallback.
    /// </summary>
    private static bool TryAcceptBeatFxSurfaceOutput(
        GpuFramePacket? packet,
        FrameContainer sourceFrame,
        string ownerEffectId,
        int frameIndex,
        string debugName,
        out string reason)
    {
        reason = string.Empty;
        if (!IsBeatFxOwner(ownerEffectId))
            return true;

        if (packet is null)
        {
            reason = "OutputPacketNull";
            Log.Warning(
                "[BEAT_FX_INVALID_OUTPUT_PASSTHROUGH] EffectId={EffectId} FrameIndex={FrameIndex} Reason={Reason} Fallback=SourcePassthrough Debug={Debug}",
                ownerEffectId,
                frameIndex,
                reason,
                debugName);
            return false;
        }

        // Computed before the proof log because the log reports it. The green test runs only when
        // the packet carries CPU bytes.
        bool shaderColorOwnsOutput = HasShaderColorSurface(packet);
        bool cpuLooksSolidGreen = packet.CpuFrame?.Data is not null &&
                                  IsLikelySolidGreenRgba(packet.CpuFrame.Data, packet.CpuFrame.Width, packet.CpuFrame.Height, packet.CpuFrame.PixelFormat);
        // Throttled per owner effect id, so each beat effect gets its own proof entries.
        ObvovoLogThrottle.Information(
            Log,
            "BEAT_FX_SURFACE_OUTPUT_PROOF|" + ownerEffectId,
            "[BEAT_FX_SURFACE_OUTPUT_PROOF] EffectId={EffectId} InputSurfaceFormat={InputSurfaceFormat} ShaderColorSurfaceValid={ShaderColorSurfaceValid} EncoderNv12CreatedFromFinalColor={EncoderNv12CreatedFromFinalColor} UsedPreferredEncoderSurfaceAsShaderInput={UsedPreferredEncoderSurfaceAsShaderInput} FrameIndex={FrameIndex} Debug={Debug}",
            ownerEffectId,
            ResolvePacketColorFormat(packet),
            shaderColorOwnsOutput,
            shaderColorOwnsOutput && packet.HasPreferredEncoderSurfaceFrame,
            !shaderColorOwnsOutput && packet.HasPreferredEncoderSurfaceFrame && packet.HasGpuFrame,
            frameIndex,
            debugName);

        // Runs before the surface check, so a packet with a valid color surface is still rejected
        // when its CPU copy looks green.
        if (cpuLooksSolidGreen)
        {
            reason = "LikelySolidGreenOutput";
            Log.Warning(
                "[BEAT_FX_GREEN_FRAME_REJECTED] EffectId={EffectId} FrameIndex={FrameIndex} Reason={Reason} Fallback=SourcePassthrough Debug={Debug}",
                ownerEffectId,
                frameIndex,
                reason,
                debugName);
            return false;
        }

        if (!shaderColorOwnsOutput)
        {
            reason = "MissingValidRgbaOrBgraColorSurface";
            Log.Warning(
                "[BEAT_FX_INVALID_OUTPUT_PASSTHROUGH] EffectId={EffectId} FrameIndex={FrameIndex} Reason={Reason} Fallback=SourcePassthrough Debug={Debug}",
                ownerEffectId,
                frameIndex,
                reason,
                debugName);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Case-insensitive substring match. For example, "SD.BeatPulse" matches "SD.Beat", and any id
    /// containing "BodyBounce" also counts. Null or whitespace ids are not beat owners.
    /// </summary>
    private static bool IsBeatFxOwner(string? ownerEffectId)
    {
        if (string.IsNullOrWhiteSpace(ownerEffectId))
            return false;

        return ownerEffectId.Contains("SD.Beat", StringComparison.OrdinalIgnoreCase) ||
               ownerEffectId.Contains("Beat.", StringComparison.OrdinalIgnoreCase) ||
               ownerEffectId.Contains("BeatFx", StringComparison.OrdinalIgnoreCase) ||
               ownerEffectId.Contains("BodyBounce", StringComparison.OrdinalIgnoreCase) ||
               ownerEffectId.Contains("DropSlam", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only GpuFrame and then NativeSurfaceFrame are consulted. Each must be GPU-resident,
    /// shader-readable and RGBA/BGRA. PreferredEncoderSurfaceFrame alone never satisfies this.
    /// </summary>
    private static bool HasShaderColorSurface(GpuFramePacket packet)
    {
        if (packet.GpuFrame?.IsGpuResident == true && packet.GpuFrame.CanShaderRead && IsColorFormat(packet.GpuFrame.PixelFormat))
            return true;

        if (packet.NativeSurfaceFrame?.IsGpuResident == true &&
            packet.NativeSurfaceFrame.CanShaderRead &&
            IsColorFormat(packet.NativeSurfaceFrame.Metadata.PixelFormat))
            return true;

        return false;
    }

    /// <summary>
    /// Used only for the proof log. It reports the first GPU-resident surface in the order
    /// GpuFrame, native surface, preferred encoder surface, then falls back to the packet's own
    /// PixelFormat or an empty string.
    /// </summary>
    private static string ResolvePacketColorFormat(GpuFramePacket packet)
    {
        if (packet.GpuFrame?.IsGpuResident == true)
            return packet.GpuFrame.PixelFormat;
        if (packet.NativeSurfaceFrame?.IsGpuResident == true)
            return packet.NativeSurfaceFrame.Metadata.PixelFormat.ToString();
        if (packet.PreferredEncoderSurfaceFrame?.IsGpuResident == true)
            return packet.PreferredEncoderSurfaceFrame.Metadata.PixelFormat.ToString();
        return packet.PixelFormat ?? string.Empty;
    }

    private static bool IsColorFormat(NativeGpuSurfacePixelFormat format)
        => format is NativeGpuSurfacePixelFormat.Rgba8 or NativeGpuSurfacePixelFormat.Bgra8;

    /// <summary>
    /// Strips underscores, dashes and spaces and lowercases before matching. For example,
    /// "B8G8R8A8_UNORM" becomes "b8g8r8a8unorm" and matches, while "NV12" or null gives false.
    /// </summary>
    private static bool IsColorFormat(string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
            return false;

        string normalized = format.Replace("_", string.Empty, StringComparison.Ordinal)
                                  .Replace("-", string.Empty, StringComparison.Ordinal)
                                  .Replace(" ", string.Empty, StringComparison.Ordinal)
                                  .ToLowerInvariant();
        return normalized.Contains("rgba", StringComparison.Ordinal) ||
               normalized.Contains("bgra", StringComparison.Ordinal) ||
               normalized.Contains("r8g8b8a8", StringComparison.Ordinal) ||
               normalized.Contains("b8g8r8a8", StringComparison.Ordinal);
    }

    /// <summary>
    /// Cheap heuristic: samples up to 80 pixels spread over the buffer. It returns false for bad
    /// sizes, a buffer shorter than width*height*4, or a non-color format string, so an unknown
    /// format is never called green.
    /// </summary>
    private static bool IsLikelySolidGreenRgba(byte[] rgba, int width, int height, string? pixelFormat)
    {
        if (rgba == null || width <= 0 || height <= 0 || rgba.Length < width * height * 4)
            return false;
        if (!IsColorFormat(pixelFormat))
            return false;

        int sampled = 0;
        int greenSamples = 0;
        // The stride is the buffer length divided by 80, rounded down to a pixel multiple, with a
        // minimum of 4. Example: 1920x1080 gives 8,294,400 bytes and a stride of 103,680, so 80
        // samples span the frame. A 2x2 frame gets stride 4 and only 4 samples.
        int stride = Math.Max(4, rgba.Length / 80 / 4 * 4);
        for (int i = 0; i + 3 < rgba.Length && sampled < 80; i += stride)
        {
            byte r;
            byte g;
            byte b;
            // Byte order depends only on whether the format string contains "bgra" (any case).
            // Otherwise the first byte of each pixel is read as red.
            if ((pixelFormat ?? string.Empty).Contains("bgra", StringComparison.OrdinalIgnoreCase))
            {
                b = rgba[i];
                g = rgba[i + 1];
                r = rgba[i + 2];
            }
            else
            {
                r = rgba[i];
                g = rgba[i + 1];
                b = rgba[i + 2];
            }

            // A pixel is green when G is above 120 and more than 1.55 times both R and B. Example:
            // (30,200,40) counts; (150,200,40) does not, since 200 is below 232.5.
            if (g > 120 && g > r * 1.55 && g > b * 1.55)
                greenSamples++;
            sampled++;
        }

        // Needs at least 16 samples, so tiny frames never qualify, and at least 82% green. With 80
        // samples that means 66 or more.
        return sampled >= 16 && greenSamples >= sampled * 0.82;
    }

        /// <summary>
        /// Releases the input frame's GPU packet once an output packet replaces it. Nothing is done
        /// when the output is the same object, so a chain that returns its input packet keeps it
        /// alive. Dispose failures are logged at debug level and swallowed.
        /// </summary>
        private static void DisposeReplacedSourcePacket(FrameContainer sourceFrame, GpuFramePacket? outputPacket)
        {
        GpuFramePacket? source = sourceFrame?.GpuPacket;
        if (source is null || ReferenceEquals(source, outputPacket))
            return;

        try
        {
            source.Dispose();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[VS_STACK_SOURCE_PACKET_DISPOSE_SKIP] Frame={Frame} Reason={Reason}", sourceFrame?.Index ?? -1, ex.Message);
        }
    }
    /// <summary>
    /// Builds one plan per executable layer. Layers are skipped for these reasons: deep-motion
    /// carrier while base motion owns the camera, no executable spec, or an empty time window.
    /// Returns false at the first layer whose blend mode cannot run as a surface chain, leaving the
    /// plans built so far in the list.
    /// </summary>
    private static bool TryBuildReplaceSurfacePlans(
        SlideRenderInfo slide,
        VideoStoryEffectStackPayload payload,
        out List<StackLayerRuntimePlan> plans)
    {
        plans = new List<StackLayerRuntimePlan>();
        // The payload's local duration wins when positive (above 1e-4). Otherwise the slide
        // duration is the time base for every layer window.
        double slideDur = payload.LocalDurationSeconds > 1e-4
            ? payload.LocalDurationSeconds
            : slide.DurationSeconds;

        // Base motion owns camera motion only when its intensity is non-zero and the base-motion
        // underlay is enabled for this stack. Carrier layers are skipped only in that case.
        bool baseMotionOwnsCameraMotion =
            ResolveBaseMotionIntensity(slide) > 0.0001f &&
            ShouldRunBaseMotionUnderlayForStack(slide, payload);
        int skippedCarrierLayers = 0;

        foreach (VideoStoryEffectStackLayerPayload layerPayload in payload.Layers)
        {
            string resolvedLayerEffectId = ResolveStackEffectIdForDeepMotion(
                slide,
                layerPayload.EffectId,
                payload.OwnerEffectId,
                "SurfacePlan");

            if (baseMotionOwnsCameraMotion &&
                IsDeepMotionSlide(slide) &&
                IsDeepMotionCarrierLayer(resolvedLayerEffectId))
            {
                skippedCarrierLayers++;
                LogDeepMotionCarrierLayerSkipped(
                    slide,
                    payload,
                    layerPayload.EffectId,
                    resolvedLayerEffectId,
                    "SurfacePlan",
                    plans.Count);
                continue;
            }

            // A missing spec skips the layer. The warning is suppressed when either the original
            // or the resolved id is a catalog passthrough.
            if (!TryResolveStackExecutableSpec(resolvedLayerEffectId, out StackExecutableSpec? spec) || spec is null)
            {
                if (!VideoStoryEffectCatalog.IsPassThrough(layerPayload.EffectId) &&
                    !VideoStoryEffectCatalog.IsPassThrough(resolvedLayerEffectId))
                {
                    Log.Warning("[SD_STACK_LAYER_SKIPPED_UNSUPPORTED] Owner={Owner} LayerEffect={LayerEffect} ResolvedLayerEffect={ResolvedLayerEffect} Reason=NoExecutableSpec",
                        payload.OwnerEffectId,
                        layerPayload.EffectId ?? "<null>",
                        resolvedLayerEffectId ?? "<null>");
                }

                continue;
            }

                Dictionary<string, double> layerParams = ComposeLayerEffectParams(slide.EffectParams, layerPayload, spec);
                StoryShaderBlendMode layerBlendMode = ResolveBlendMode(layerParams, spec);
                // A single layer with any mode other than Replace or IntegratedComposite makes the
                // whole stack ineligible for this path.
                if (!CanRunAsSurfaceChainComposite(layerBlendMode))
                {
                    return false;
                }
                // The integrated-composite markers are written into this layer's params, so later
                // pass building sees them.
                if (layerBlendMode == StoryShaderBlendMode.IntegratedComposite)
                {
                    layerParams["sceneDirectorIntegratedComposite"] = 1d;
                    layerParams["sceneDirectorContributionStackV2"] = 1d;
                }

                // Offsets are clamped to 0..1 before scaling. Example: a 4 s slide with offsets
                // 0.25 and 0.75 gives a 1.0 to 3.0 s window.
                double effectStart = Math.Clamp(slideDur * Math.Clamp(layerPayload.StartOffsetNormalized, 0, 1), 0, slideDur);
            double effectEnd = Math.Clamp(slideDur * Math.Clamp(layerPayload.EndOffsetNormalized, 0, 1), 0, slideDur);
            NormalizeLayerWindow(layerParams, ref effectStart, ref effectEnd);
            // Windows no longer than 0.5 ms after normalization produce no plan.
            if (effectEnd <= effectStart + 5e-4)
                continue;

            // The kernel is prepared at plan time. Its result is not checked, so the plan is added
            // either way.
            TryEnsureRuntimeCompiledKernel(spec);

            plans.Add(new StackLayerRuntimePlan
            {
                Layer = layerPayload,
                Spec = spec,
                LayerParams = layerParams,
                StartSec = effectStart,
                EndSec = effectEnd
            });
        }

        // The hero multi-pass validation runs only when at least one plan was built and a semantic
        // multi-pass plan is present.
        if (plans.Count > 0 && HasHeroFxSemanticMultiPass(plans))
        {
            ValidateHeroFxMultiPassRuntimePlans(plans, "BuildReplaceSurfacePlans", payload.OwnerEffectId);
        }

        if (plans.Count > 0)
            return true;

        // An all-skipped stack still succeeds when the only skips were carrier layers replaced by
        // base motion. This lets the base-motion underlay render alone.
        if (baseMotionOwnsCameraMotion && skippedCarrierLayers > 0)
        {
            Log.Information(
                "[DEEP_MOTION_BASEMOTION_ONLY_PLAN_OK] Slide={SlideId} Owner={Owner} SkippedCarriers={SkippedCarriers} Source=SurfacePlan Reason=BaseMotionOwnsCameraMotion",
                slide.Id ?? "<none>",
                payload.OwnerEffectId ?? "<none>",
                skippedCarrierLayers);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Throttled per slide, original effect and source in a 12 s window. The count of suppressed
    /// messages is logged at debug level before the next entry.
    /// </summary>
    private static void LogDeepMotionCarrierLayerSkipped(
        SlideRenderInfo slide,
        VideoStoryEffectStackPayload payload,
        string? originalEffectId,
        string? resolvedEffectId,
        string source,
        int executablePlansBeforeSkip)
    {
        string key = $"DEEP_MOTION_CARRIER_LAYER_SKIPPED|{slide.Id}|{originalEffectId}|{source}";
        if (LogThrottle.ShouldLog(key, TimeSpan.FromSeconds(12), out int suppressed))
        {
            if (suppressed > 0)
            {
                Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", key, suppressed, 12);
            }

            Log.Information(
                "[DEEP_MOTION_CARRIER_LAYER_SKIPPED] Slide={SlideId} Owner={Owner} Old={OldEffect} Resolved={ResolvedEffect} Source={Source} ExecutablePlansBeforeSkip={PlansBefore} Reason=BaseMotionUnderlayActive",
                slide.Id ?? "<none>",
                payload.OwnerEffectId ?? "<none>",
                originalEffectId ?? "<none>",
                resolvedEffectId ?? "<none>",
                source ?? "<none>",
                executablePlansBeforeSkip);
        }
    }

    /// <summary>
    /// Replace and IntegratedComposite are the two modes a replace-style surface chain accepts.
    /// </summary>
    private static bool CanRunAsSurfaceChainComposite(StoryShaderBlendMode blendMode)
    {
        return blendMode == StoryShaderBlendMode.Replace ||
               blendMode == StoryShaderBlendMode.IntegratedComposite;
    }

    /// <summary>
    /// Builds the pass list for time t. Probes and motion anchor fields are applied to every plan
    /// first. Each active plan then tries, in order: the beat first-class path (pro-FX graph, else
    /// a legacy single kernel), the hero core graph, the pro-FX graph, and finally a single layer
    /// kernel. passes.Count is passed as the index each new pass starts at.
    /// </summary>
    private static List<GpuKernelSurfacePass> BuildActiveSurfacePasses(
        List<StackLayerRuntimePlan> plans,
        int w,
        int h,
        double fps,
        double t,
        float seed,
        byte[]? sourceRgba = null,
        string probeSource = "RuntimeFrame")
    {
        EnsureRuntimeMaskedRoiProbeForPlans(plans, sourceRgba, w, h, t, probeSource);
        ApplyGpuMotionAnchorFieldToPlans(plans, sourceRgba, w, h, t, seed, probeSource);

        // Reserves room for three passes per plan, since graph paths can add several passes for
        // one layer.
        var passes = new List<GpuKernelSurfacePass>(Math.Max(plans.Count, plans.Count * 3));
        foreach (StackLayerRuntimePlan plan in plans)
        {
            // The window is inclusive at both ends, so a frame exactly at StartSec or EndSec runs
            // the layer.
            if (t < plan.StartSec || t > plan.EndSec)
                continue;

            // These policies are applied to each active plan on every frame, before the pass path
            // is chosen.
            ApplySceneDirectorVideoStabilityGate(plan, t, fps, probeSource);
            ApplyAmbientVideoContinuityPolicy(plan, t, probeSource);

            bool preferBeatFirstClassProFx = ShouldPreferBeatFirstClassProFxSurfacePath(plan, probeSource, w, h);
            if (preferBeatFirstClassProFx)
            {
                if (TryBuildGpuProFxGraphPasses(plan, w, h, fps, t, seed, probeSource, passes.Count, out List<GpuKernelSurfacePass> beatGraphPasses))
                {
                    passes.AddRange(beatGraphPasses);
                    continue;
                }

                // The legacy beat fallback uses its own kernel suffix and params from
                // BuildFourVariantLowResPreviewParams instead of plan.LayerParams.
                string legacySingleKernelSuffix = ResolveBeatFirstClassPreviewKernelSuffix(plan);
                LogBeatPreviewProFxFallbackToSingleKernel(plan, probeSource, legacySingleKernelSuffix);

                Dictionary<string, double> beatLegacyParams = BuildFourVariantLowResPreviewParams(
                    plan,
                    legacySingleKernelSuffix,
                    probeSource);
                BuildLayerPass(
                    w,
                    h,
                    fps,
                    t,
                    plan.StartSec,
                    plan.EndSec,
                    seed,
                    plan.Layer,
                    plan.Spec,
                    beatLegacyParams,
                    out byte[] beatLegacyCb,
                    out float _,
                    out StoryShaderContractEnvelope _);

                GpuKernelSurfacePass beatLegacyPass = CreateHeroFxMultiPassSurfacePass(
                    plan,
                    legacySingleKernelSuffix,
                    beatLegacyCb!,
                    plan.Spec.EffectId,
                    passes.Count,
                    probeSource);

                passes.Add(beatLegacyPass);
                continue;
            }

            // The hero graph takes precedence over the generic pro-FX graph for layers that both
            // could build.
            if (TryBuildHeroFxCoreSurfaceGraphPasses(plan, w, h, fps, t, seed, probeSource, passes.Count, out List<GpuKernelSurfacePass> heroPasses))
            {
                passes.AddRange(heroPasses);
                continue;
            }

            if (TryBuildGpuProFxGraphPasses(plan, w, h, fps, t, seed, probeSource, passes.Count, out List<GpuKernelSurfacePass> proFxPasses))
            {
                passes.AddRange(proFxPasses);
                continue;
            }

            BuildLayerPass(
                w,
                h,
                fps,
                t,
                plan.StartSec,
                plan.EndSec,
                seed,
                plan.Layer,
                plan.Spec,
                plan.LayerParams,
                out byte[] cb,
                out float _,
                out StoryShaderContractEnvelope _);

            GpuKernelSurfacePass stackPass = CreateHeroFxMultiPassSurfacePass(
                plan,
                plan.Spec.KernelSuffix!,
                cb!,
                plan.Spec.EffectId,
                passes.Count,
                probeSource);

            // Material bindings are attached only on this single-kernel path. Graph and beat
            // passes never receive them here.
            MaterialBindingSet materialBindings = TryBuildAmbientProMaterialBindings(plan, sourceRgba, w, h, probeSource);
            if (materialBindings != null)
            {
                stackPass = stackPass.WithMaterialBindings(materialBindings);
            }

            passes.Add(stackPass);
        }

        // Proof and parity logs run once per call, after all plans, so they see the complete pass
        // list.
        LogGpuProFxRuntimeFrameProof(plans, passes, t, probeSource);
        LogBeatPreviewProFxKernelParity(plans, passes, w, h, t, probeSource);

        return passes;
    }

    /// <summary>
    /// Still-image path. It returns false with frames null when output settings are missing, the
    /// primary source is not an image with a path, or any exception other than requested
    /// cancellation occurs. The image is loaded once at output size, every frame's passes are built
    /// up front, and all frames run in one GPU call.
    /// </summary>
    private static bool TryRunImageStaticSourceSingleSurfaceChain(
        RalmeDor.App.Effects.Gpu.D3D11.GpuPixelKernelExecutor gpu,
        string kernelSuffix,
        SlideRenderInfo slide,
        RenderJob job,
        CancellationToken ct,
        float defaultIntensity,
        double startSec,
        double endSec,
        double fadeOutSec,
        Func<float, float, float, float, float, float, StoryShaderParamSet> paramProvider,
        out IReadOnlyList<FrameContainer>? frames)
    {
        frames = null;
        if (job.OutputSettings is null)
        {
            return false;
        }

        if (slide.PrimarySource is not ImageMediaSource image || string.IsNullOrWhiteSpace(image.PhysicalPath))
        {
            return false;
        }

        // Example: 30 fps over 2.5 s gives 75 frames. The count is at least 1, so zero or negative
        // durations still yield a frame.
        int total = (int)Math.Round(job.OutputSettings.FrameRate * slide.DurationSeconds);
        if (total < 1) total = 1;
        int w = job.OutputSettings.Width;
        int h = job.OutputSettings.Height;
        // Timing falls back to 30 fps when the frame rate is not positive. Total uses the raw
        // rate, so a zero rate yields a single frame.
        double fps = job.OutputSettings.FrameRate > 0 ? job.OutputSettings.FrameRate : 30;
        // This sits outside the try, so an overflow of width*height*4 escapes to the caller
        // instead of returning false.
        int byteCount = checked(w * h * 4);

        try
        {
            Dictionary<string, double>? p = slide.EffectParams;
            float seed = ResolveSeed(p, 1337.0);
            float baseMotionIntensity = ResolveBaseMotionIntensity(slide);
            LogBaseMotionRuntime(slide, baseMotionIntensity);
            byte[] source = VsTransitionImageLoader.LoadImageAsRgbaCover(image.PhysicalPath, w, h);
            // The pass chain assumes the source buffer is exactly output-sized. A mismatch throws
            // into the fallback catch.
            if (source.Length != byteCount)
            {
                throw new InvalidOperationException("[VS_GPU_STATIC_CHAIN_BAD_SOURCE] Loaded image RGBA size does not match output size.");
            }

            // Probes, shared shader context and the depth profile are computed once from the still
            // and reused for every frame.
            EnsureSingleEffectVisualProbe(slide, source, w, h, "StaticSourceImage");
            StampSharedShaderDataContextForMotion(slide, slide.EffectId ?? kernelSuffix, source, w, h, "StaticSourceImage");
            GpuImageMotionDepthProfile motionDepthProfile = TryEstimateImageMotionDepthProfile(slide, source, w, h, "StaticSourceImage");

            var chainedPasses = new List<IReadOnlyList<GpuKernelSurfacePass>>(total);
            var fxTimes = new List<TimeSpan>(total);
            int visibleFrames = 0;
            int visiblePasses = 0;
            for (int i = 0; i < total; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Example: frame 45 at 30 fps gives 1.5 s.
                float ts = (float)(i / fps);
                double tD = ts;
                // Normalized slide progress from 0 to 1. Example: frame 37 of 75 gives 0.5, and a
                // single-frame slide uses 1.
                float localU = total <= 1 ? 1f : (float)((double)i / (total - 1));
                var passes = new List<GpuKernelSurfacePass>(2);
                // The base-motion pass is added before the effect pass, so it comes first in each
                // frame's list.
                if (baseMotionIntensity > 0.0001f)
                {
                    byte[] basePacket = BuildBaseMotionConstantBuffer(slide, job, seed, baseMotionIntensity, localU, ts, motionDepthProfile);
                    string baseKernelSuffix = ResolveBaseMotionKernelSuffix(slide);
                    passes.Add(new GpuKernelSurfacePass(baseKernelSuffix, basePacket, "VS|BaseMotion"));
                }
                // The effect window is inclusive. Outside it, a frame carries only base motion, or
                // no passes at all.
                if (tD >= startSec && tD <= endSec)
                {
                    // Example: a window from 1 to 3 s at t=2 gives 0.5. The 1 ms floor on the span
                    // avoids dividing by zero.
                    float effectLocalT = (float)((tD - startSec) / Math.Max(1e-3, endSec - startSec));
                    effectLocalT = Math.Clamp(effectLocalT, 0f, 1f);
                    float fadeOut = 1f;
                    // Example: endSec 3 with a 0.5 s fade at t=2.75 gives fadeOut 0.5, reaching 0
                    // at endSec.
                    if (fadeOutSec > 1e-3 && tD > endSec - fadeOutSec) fadeOut = Math.Clamp((float)((endSec - tD) / fadeOutSec), 0f, 1f);
                    float intensity = (float)Get(p, "intensity", defaultIntensity);
                    StoryShaderParamSet sp = paramProvider(effectLocalT, intensity, fadeOut, seed, ts, (float)fps);
                    // The param set passes through the probe writer and then the motion quality
                    // bridge before the constant buffer is built.
                    sp = VisualProbeParamWriter.EnhanceParamSet(slide.EffectId, sp, p);
                    sp = MotionShaderQualityBridge.Apply(slide.EffectId, sp, p);
                    byte[] cb = GpuStoryCbV2.Build(w, h, effectLocalT, intensity, fadeOut, seed, ts, sp);
                    GpuKernelSurfacePass stackPass = new(kernelSuffix, cb, slide.EffectId ?? kernelSuffix);
                    MaterialBindingSet materialBindings = TryBuildAmbientProMaterialBindings(slide, source, w, h, kernelSuffix, "StaticSourceImage");
                    if (materialBindings != null)
                    {
                        stackPass = stackPass.WithMaterialBindings(materialBindings);
                    }

                    passes.Add(stackPass);
                }

                // Frames with no passes are still appended, so chainedPasses and fxTimes stay one
                // entry per frame and match total.
                if (passes.Count > 0)
                {
                    visibleFrames++;
                    visiblePasses += passes.Count;
                }

                chainedPasses.Add(passes);
                fxTimes.Add(TimeSpan.FromSeconds(ts));
            }

            bool prepareStaticSourcePreferredNv12 = ShouldPrepareStaticSourcePreferredNv12(job, w, h);
            IReadOnlyList<GpuFramePacket> chained = gpu.RunStaticSourceReplaceChainFramePackets(
                source,
                w,
                h,
                chainedPasses,
                fxTimes,
                prepareStaticSourcePreferredNv12);
            // The output must have exactly one packet per frame. A mismatch throws and leads to
            // the fallback return.
            if (chained.Count != total)
            {
                throw new InvalidOperationException($"[VS_GPU_STATIC_CHAIN_COUNT_MISMATCH] Expected={total} Actual={chained.Count}");
            }

            var outFrames = new List<FrameContainer>(total);
            int cpuFrames = 0;
            int gpuOnlyFrames = 0;
            for (int i = 0; i < chained.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                GpuFramePacket packet = chained[i];
                // A CPU-backed container is used only when the packet's CPU bytes are exactly
                // output-sized. Anything else becomes a GPU-only container.
                if (packet.HasCpuFrame &&
                    packet.CpuFrame?.Data is not null &&
                    packet.CpuFrame.Data.Length == byteCount)
                {
                    cpuFrames++;
                    outFrames.Add(new FrameContainer(i, total, packet.CpuFrame, packet));
                }
                else
                {
                    gpuOnlyFrames++;
                    outFrames.Add(FrameContainer.FromGpuPacket(i, total, packet));
                }
            }

            // Throttled per kernel suffix in a 30 s window.
            string probeKey = $"VS:StaticSurfaceChain:{kernelSuffix}";
            if (LogThrottle.ShouldLog(probeKey, TimeSpan.FromSeconds(30), out int suppressed))
            {
                if (suppressed > 0)
                {
                    Log.Debug("[GPU_LOG_THROTTLE_SUMMARY] Key={Key} Suppressed={Suppressed} WindowSec={WindowSec}", probeKey, suppressed, 30);
                }

                Log.Information(
                    "[VS_GPU_STATIC_SURFACE_CHAIN_OK] Slide={SlideId} Effect={Effect} Frames={Frames} ChainedFrames={ChainedFrames} Passes={Passes} Source=StaticImageOneUpload Readback=NoCpuBoundary PacketProducer=StaticSurfaceGpuResidentPreferredEncoderSurface CpuBoundaryFrames={CpuBoundaryFrames} GpuOnlyFrames={GpuOnlyFrames}",
                    slide.Id ?? "<none>",
                    slide.EffectId ?? kernelSuffix,
                    total,
                    visibleFrames,
                    visiblePasses,
                    cpuFrames,
                    gpuOnlyFrames);
            }

            frames = outFrames;
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning(ex,
                "[VS_GPU_STATIC_SURFACE_CHAIN_FALLBACK] Slide={SlideId} Effect={Effect} Kernel={Kernel} Action=LegacyGpuPath Reason={Reason}",
                slide.Id ?? "<none>",
                slide.EffectId ?? "<none>",
                kernelSuffix,
                ex.Message);
            return false;
        }
    }
}
