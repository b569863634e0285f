/*
 * Decides whether Beat Lab and preview render jobs keep their video source resident on the GPU,
 * wraps decoded native surfaces in GPU frame packets, and can attach a GPU-packed NV12 frame as
 * the preferred encoder input at the frame boundary. The NV12 path runs
 * TryPrepareGpuNv12EncoderBoundary, which first asks ShouldPrepareGpuNv12EncoderBoundary to check
 * output settings, format and size. It then converts from the resident packet or the CPU RGBA
 * frame and stores the result on the packet. The ProFX half turns a resolved graph into an ordered
 * list of kernel surface passes: a stage budget caps how many are built, ShouldKeepGpuProFxStage
 * filters weak stages, and BuildGpuProFxStageParams derives each stage's parameters from a copy of
 * the layer parameters. When at least two passes are built, summary values are written back into
 * the plan's shared LayerParams dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SkiaSharp;
using RalmeDor.Core.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;
using System.Runtime.InteropServices;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.Core.RenderEngineV2.Effects;
using Serilog;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

public static partial class GpuVideoStoryEffectRunner
{
    /// <summary>
    /// Wraps an already decoded native surface in a packet tagged with a source-stage label. It
    /// throws on a null surface, and for Beat card preview jobs it also logs a throttled note that
    /// the frame stays GPU-resident.
    /// </summary>
    private static GpuFramePacket CreateBeatLabVideoSourcePacket(
        NativeGpuSurfaceFrame surface,
        RenderJob job,
        string sourceStage)
    {
        if (surface is null) throw new ArgumentNullException(nameof(surface));

        // A null, empty or whitespace label falls back to the fixed Beat Lab source name, so the
        // log entry and the packet tag always carry a stage.
        var effectiveSourceStage = string.IsNullOrWhiteSpace(sourceStage)
            ? "BeatLabGpuFrameSource"
            : sourceStage;

        // The null-conditional makes a null job compare as not-true, so only a job that exists and
        // is flagged as a Beat card preview logs here.
        if (job?.NativeGpuBeatCardPreviewJob == true)
        {
            // The throttle key ends with the source stage, so different stages use different keys.
            ObvovoLogThrottle.Information(
                Log,
                "BEAT_LAB_PREVIEW_GPU_PACKET_ONLY_V1|" + effectiveSourceStage,
                "[BEAT_LAB_PREVIEW_GPU_PACKET_ONLY_V1] Job={JobId} " +
                "Source={SourceStage} Format={Format} Size={W}x{H} " +
                "CpuBoundary=false Reason=Preview decode keeps GPU packet resident; CPU materialization is allowed only as final encoder fallback.",
                job.JobId,
                effectiveSourceStage,
                surface.Metadata.PixelFormat,
                surface.Metadata.Width,
                surface.Metadata.Height);
        }

        // The packet owns the surface; CPU materialisation stays possible later as an encoder
        // fallback.
        return GpuFramePacket.FromNativeSurface(surface, ownsGpuFrame: true, sourceStage: effectiveSourceStage);
    }

    /// <summary>
    /// True when the quality tier or either contract source equals one of the listed names exactly,
    /// ignoring case. A null job yields only null values and therefore false. Unlike
    /// IsBeatPreviewProFxParityJob, partial matches do not count here.
    /// </summary>
    private static bool IsBeatVariantRealFxLowResPreview(RenderJob job)
    {
        return IsPreviewText(job?.NativeGpuPreviewQualityTier, "LowResRealFx") ||
               IsPreviewText(job?.NativeGpuPreviewQualityTier, "RealFxLowRes") ||
               IsPreviewText(job?.NativeGpuPreviewContractSource, "BeatVariantLowResRealFxPreview") ||
               IsPreviewText(job?.NativeGpuPreviewContractSource, "BeatVariantLowResRealFxPreviewFinalParity") ||
               IsPreviewText(job?.NativeGpuPreviewContractSource, "BeatVariantLowResRealFxPreviewProFxParity") ||
               IsPreviewText(job?.NativeGpuBeatContractSource, "BeatVariantLowResRealFxPreview") ||
               IsPreviewText(job?.NativeGpuBeatContractSource, "BeatVariantLowResRealFxPreviewFinalParity") ||
               IsPreviewText(job?.NativeGpuBeatContractSource, "BeatVariantLowResRealFxPreviewProFxParity");
    }
/// <summary>
/// A looser test than the low-res check: either native preview flag alone qualifies, and otherwise
/// a case-insensitive substring match is enough. A tier of "LowResRealFx", for example, qualifies
/// through its "RealFx" part.
/// </summary>
private static bool IsBeatPreviewProFxParityJob(RenderJob job)
    {
        if (job is null)
        {
            return false;
        }

        if (job.NativeGpuBeatCardPreviewJob || job.NativeGpuPreviewJob)
        {
            return true;
        }

        return ContainsPreviewText(job.NativeGpuPreviewQualityTier, "RealFx") ||
               ContainsPreviewText(job.NativeGpuPreviewContractSource, "RealFxPreview") ||
               ContainsPreviewText(job.NativeGpuPreviewContractSource, "PreviewFinalParity") ||
               ContainsPreviewText(job.NativeGpuPreviewContractSource, "PreviewProFxParity") ||
               ContainsPreviewText(job.NativeGpuBeatContractSource, "RealFxPreview") ||
               ContainsPreviewText(job.NativeGpuBeatContractSource, "PreviewFinalParity") ||
               ContainsPreviewText(job.NativeGpuBeatContractSource, "PreviewProFxParity");
    }

    /// <summary>
    /// Both conditions must hold: the job counts as a preview parity job, and its output settings
    /// explicitly allow CPU fallback for GPU decode. Missing output settings give false.
    /// </summary>
    private static bool IsBeatPreviewProFxParityDecodeFallbackAllowed(RenderJob job)
    {
        return IsBeatPreviewProFxParityJob(job) &&
               job?.OutputSettings?.AllowGpuDecodeCpuFallback == true;
    }

    private static bool IsPreviewText(
        string? value,
        string expected)
    {
        return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null, empty or whitespace values never match, which keeps IndexOf from being called on null.
    /// </summary>
    private static bool ContainsPreviewText(
        string? value,
        string token)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.IndexOf(
                   token,
                   StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Checked in priority order: an allowed decode fallback returns false before the main-path and
    /// preview flags are read. So even a job that requires the Beat card main path does not demand
    /// a shader colour carrier once fallback is permitted. Otherwise four overlay and continuity
    /// flags in the slide's effect parameters decide.
    /// </summary>
    private static bool RequiresBeatLabShaderColorCarrier(SlideRenderInfo slide, RenderJob job)
    {
        if (IsBeatPreviewProFxParityDecodeFallbackAllowed(job))
        {
            return false;
        }
        if (job?.NativeGpuBeatCardMainPathRequired == true ||
            job?.NativeGpuBeatCardPreviewJob == true)
        {
            return true;
        }

        // A null slide, or a slide without effect parameters, yields null here and the method
        // returns false.
        var values = slide?.EffectParams;
        return values is not null &&
               (HasFlag(values, "BeatLabFxOverlayOnly") ||
                HasFlag(values, "BeatLabTrueOverlayCarrier") ||
                HasFlag(values, "BeatLabNoEffectSegmentDecode") ||
                HasFlag(values, "BeatLabCarrierContinuity"));
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure sets reason and returns false, so a
    /// surface that is both off-GPU and unreadable reports only SurfaceNotGpuResident. Only 8-bit
    /// RGBA or BGRA colour surfaces pass; any other pixel format fails with its actual format
    /// appended to the reason.
    /// </summary>
    private static bool IsSafeShaderColorCarrier(NativeGpuSurfaceFrame? surface, out string reason)
    {
        if (surface is null)
        {
            reason = "SurfaceMissing";
            return false;
        }
        if (!surface.IsGpuResident)
        {
            reason = "SurfaceNotGpuResident";
            return false;
        }
        if (surface.NativeResource is null)
        {
            reason = "NativeResourceMissing";
            return false;
        }
        if (!surface.CanShaderRead)
        {
            reason = "SurfaceNotShaderReadable";
            return false;
        }
        if (surface.Metadata.PixelFormat != NativeGpuSurfacePixelFormat.Bgra8 &&
            surface.Metadata.PixelFormat != NativeGpuSurfacePixelFormat.Rgba8)
        {
            reason = "ExpectedRgbaOrBgraColorSurface Actual=" + surface.Metadata.PixelFormat;
            return false;
        }

        reason = "Ok";
        return true;
    }

    /// <summary>
    /// Applies the same checks in the same order as RequiresBeatLabShaderColorCarrier, so both
    /// return the same answer for equal inputs: fallback permission first, then the job flags, then
    /// the slide flags.
    /// </summary>
    private static bool ShouldRequireNativeGpuVideoSource(SlideRenderInfo slide, RenderJob job)
    {
        if (IsBeatPreviewProFxParityDecodeFallbackAllowed(job))
        {
            return false;
        }
        if (job?.NativeGpuBeatCardMainPathRequired == true ||
            job?.NativeGpuBeatCardPreviewJob == true)
        {
            return true;
        }

        var values = slide?.EffectParams;
        return values is not null &&
               (HasFlag(values, "BeatLabFxOverlayOnly") ||
                HasFlag(values, "BeatLabTrueOverlayCarrier") ||
                HasFlag(values, "BeatLabNoEffectSegmentDecode") ||
                HasFlag(values, "BeatLabCarrierContinuity"));
    }

    /// <summary>
    /// A flag counts as set only when the key exists and its value is strictly above 0.5, so 1.0 is
    /// on while 0.5, 0 or a missing key are off.
    /// </summary>
    private static bool HasFlag(Dictionary<string, double> values, string key)
    {
        return values.TryGetValue(key, out var value) && value > 0.5d;
    }

    /// <summary>
    /// Builds a container for a CPU RGBA frame and adds a new packet carrying a GPU NV12 encoder
    /// frame when one could be prepared. On skip or failure the packet is null and the plain
    /// constructor is used.
    /// </summary>
    private static FrameContainer CreateFrameContainerWithOptionalGpuNv12(
        GpuPixelKernelExecutor gpu,
        RenderJob job,
        int index,
        int total,
        RawFrame rgbaFrame,
        string sourceStage)
    {
        var packet = TryPrepareGpuNv12EncoderBoundary(gpu, job, rgbaFrame, null, sourceStage);
        return packet is not null
            ? new FrameContainer(index, total, rgbaFrame, packet)
            : new FrameContainer(index, total, rgbaFrame);
    }

    /// <summary>
    /// Variant for frames that already have a packet: the NV12 frame is stored on that packet in
    /// place, so the returned reference is not needed.
    /// </summary>
    private static void TryAttachGpuNv12EncoderBoundary(
        GpuPixelKernelExecutor gpu,
        RenderJob job,
        GpuFramePacket packet,
        RawFrame rgbaFrame,
        string sourceStage)
    {
        _ = TryPrepareGpuNv12EncoderBoundary(gpu, job, rgbaFrame, packet, sourceStage);
    }

    /// <summary>
    /// Returns the packet that now carries a preferred NV12 encoder frame, or the packet it was
    /// given (possibly null) when preparation is skipped or throws. With an existing packet the
    /// converter may read the resident GPU surface. Without one it converts the CPU RGBA frame and
    /// wraps that frame in a new CPU packet.
    /// </summary>
    private static GpuFramePacket? TryPrepareGpuNv12EncoderBoundary(
        GpuPixelKernelExecutor gpu,
        RenderJob job,
        RawFrame rgbaFrame,
        GpuFramePacket? existingPacket,
        string sourceStage)
    {
        if (!ShouldPrepareGpuNv12EncoderBoundary(job, rgbaFrame, existingPacket, out var skipReason))
        {
            // Every skip is counted, and the caller's packet comes back untouched.
            GpuResourceRuntimeCounters.GpuPackedNv12ProducerSkipped();
            return existingPacket;
        }

        try
        {
            // Stays false on the RGBA conversion path, which selects the second description below.
            var usedGpuSource = false;
            var nv12 = existingPacket is not null
                ? gpu.ConvertGpuPacketToNv12Frame(existingPacket, rgbaFrame, sourceStage + ":GpuPackedNv12", out usedGpuSource)
                : gpu.ConvertRgbaFrameToNv12Frame(rgbaFrame, sourceStage + ":GpuPackedNv12");
            // A new packet is created only when none was supplied. Its stage label records that
            // the CPU RGBA frame is primary and the NV12 frame is the preferred encoder input.
            var packet = existingPacket ?? GpuFramePacket.FromCpu(rgbaFrame, sourceStage + ":CpuRgbaWithGpuNv12Preferred");
            packet.SetPreferredEncoderInputFrame(
                nv12,
                usedGpuSource
                    ? "GPU packed NV12 prepared directly from resident D3D11 surface for encoder pipe."
                    : "GPU packed NV12 prepared from the current RGBA boundary frame for encoder pipe.");
            return packet;
        }
        catch (Exception exception)
        {
            // Conversion errors are counted and logged, not rethrown, so the frame still proceeds
            // with whatever packet it had.
            GpuResourceRuntimeCounters.GpuPackedNv12ProducerFailed();
            Log.Warning(
                exception,
                "[GPU_NV12_ENCODER_BOUNDARY_FAIL] JobId={JobId} Source={SourceStage} Reason={Reason}",
                job.JobId,
                sourceStage,
                exception.Message);
            return existingPacket;
        }
    }

    /// <summary>
    /// Returns true only when output settings exist, the boundary consumer does not need CPU
    /// frames, at least one GPU encoder or pipeline option is on, and both dimensions are positive
    /// and even. For example, 1280x720 passes while 1279x720 fails on the odd width.
    /// </summary>
    private static bool ShouldPrepareStaticSourcePreferredNv12(RenderJob job, int width, int height)
    {
        var settings = job.OutputSettings;
        if (settings is null)
        {
            return false;
        }

        // A consumer that needs CPU boundary frames overrides every GPU encoder option, and the
        // reason is logged.
        if (GpuFrameBoundaryCompatibility.RequiresCpuBoundaryFrames(job, out var compatibilityReason))
        {
            Log.Information(
                "[GPU_BOUNDARY_COMPAT_REPAIR] Job={JobId} Consumer={Consumer} PrepareStaticGpuOnly=false Reason={Reason}",
                job.JobId,
                settings.FrameBoundaryConsumerKind ?? string.Empty,
                compatibilityReason);
            return false;
        }

        var gpuEncoderRequested =
            settings.EnableNativeGpuPipeline ||
            settings.EnableNativeGpuTrueSurfaceMp4Backend ||
            settings.RequireNativeGpuNv12EncoderSurface ||
            settings.RequireNativeGpuFinalOutputNv12Handoff ||
            settings.EnableNativeGpuEncoderBoundary ||
            GpuFrameFormatPolicy.ShouldPrepareGpuEncoderInput(settings);
        if (!gpuEncoderRequested)
        {
            return false;
        }

        // NV12 stores chroma at half resolution in both directions, so the bitwise test requires
        // an even width and an even height.
        return width > 0 &&
               height > 0 &&
               (width & 0x1) == 0 &&
               (height & 0x1) == 0;
    }

    /// <summary>
    /// Gate for NV12 preparation, checked in order: settings present, encoder-input policy on,
    /// packed NV12 readback on, preferred encoder input resolved to nv12, frame present, then a
    /// usable source, even dimensions and, for CPU frames, an exact byte length. reason names the
    /// first failing check. On success it is either empty or notes that the resident GPU packet
    /// will be the source.
    /// </summary>
    private static bool ShouldPrepareGpuNv12EncoderBoundary(
        RenderJob job,
        RawFrame? frame,
        GpuFramePacket? existingPacket,
        out string reason)
    {
        reason = string.Empty;

        var settings = job.OutputSettings;
        if (settings is null)
        {
            reason = "Output settings missing.";
            return false;
        }

        if (!GpuFrameFormatPolicy.ShouldPrepareGpuEncoderInput(settings))
        {
            reason = "GPU encoder input prep policy disabled or not useful for this render.";
            return false;
        }

        if (!settings.EnableGpuPackedNv12Readback)
        {
            reason = "GPU packed NV12 readback disabled.";
            return false;
        }

        if (!string.Equals(GpuFrameFormatPolicy.ResolvePreferredEncoderInput(settings), "nv12", StringComparison.OrdinalIgnoreCase))
        {
            reason = "Preferred encoder input is not NV12.";
            return false;
        }

        if (frame is null)
        {
            reason = "Frame missing.";
            return false;
        }

        // A usable CPU source needs non-empty data whose normalised format is rgba. A packet
        // counts only when it reports a GPU frame.
        var hasGpuPacket = existingPacket?.HasGpuFrame ?? false;
        var frameFormat = GpuFrameFormatPolicy.Normalize(frame.PixelFormat);
        var hasRgbaFrame = frame.Data is { Length: > 0 } &&
                           string.Equals(frameFormat, "rgba", StringComparison.OrdinalIgnoreCase);

        if (!hasRgbaFrame && !hasGpuPacket)
        {
            reason = "Neither RGBA frame nor resident GPU packet is available.";
            return false;
        }
        if (!hasRgbaFrame && hasGpuPacket)
        {
            // بعد GPU SourcePlateMaterial resolve
            // دیگر فریم CPU RGBA برای هر فریم وجود ندارد؛ فقط بسته GPU packet است.
            // در چنین حالت اجبار به فریم CPU سبب skip کامل GPU NV12 میشد و Stack
            // به کپی RGBA→NV12 CPU میافتاد. این حالت همچنان GPU-first است چون
            // NV12 از surface رزیدنت D3D11 ساخته میشود، نه از RGBA CPU.
            reason = "Resident GPU packet will be used as NV12 source without CPU RGBA boundary.";
        }
        else if (!string.Equals(frameFormat, "rgba", StringComparison.OrdinalIgnoreCase))
        {
            reason = "Frame is not RGBA.";
            return false;
        }

        // Dimensions come from the frame even when the GPU packet is the source, so the frame must
        // be present and even-sized in both cases.
        if ((frame.Width & 0x1) != 0 ||
            (frame.Height & 0x1) != 0)
        {
            reason = "NV12 requires even output dimensions.";
            return false;
        }

        // Only CPU RGBA data is size-checked, at 4 bytes per pixel: 1920x1080 needs exactly
        // 8,294,400 bytes. checked makes an overflowing product throw OverflowException instead of
        // wrapping.
        if (hasRgbaFrame)
        {
            var expectedBytes = checked(frame.Width * frame.Height * 4);
            if (frame.Data!.Length != expectedBytes)
            {
                reason = "RGBA frame size mismatch.";
                return false;
            }
        }

        return true;
    }


    /// <summary>
    /// Returns false when no ProFX graph resolves for the plan or when fewer than two passes are
    /// built. graphPasses is never null, and after the second kind of failure it may still hold the
    /// single pass that was built. Stages are visited in graph order, and each one that is over
    /// budget, filtered out or unresolvable is counted as skipped. Built passes get consecutive
    /// sequence indices starting at activeSequenceStart.
    /// </summary>
    private static bool TryBuildGpuProFxGraphPasses(
        StackLayerRuntimePlan plan,
        int width,
        int height,
        double fps,
        double timeSeconds,
        float seed,
        string source,
        int activeSequenceStart,
        out List<GpuKernelSurfacePass> graphPasses)
    {
        graphPasses = new List<GpuKernelSurfacePass>();
        if (!TryResolveGpuProFxGraph(plan, out var graph) || graph is null)
        {
            return false;
        }

        var anchorTracking = Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorTrackingQuality", 0d));
        var builtCount = 0;
        var skippedCount = 0;
        // The budget limits built passes, not visited stages, so once it is reached the remaining
        // stages are still visited and counted as skipped.
        var budget = ResolveGpuProFxStageBudget(plan, graph, fps);

        foreach (var stage in graph.Stages)
        {
            if (builtCount >= budget)
            {
                skippedCount++;
                continue;
            }

            // builtCount is passed as the index, so the first stage to reach this check is always
            // kept, whatever its energy.
            if (!ShouldKeepGpuProFxStage(plan, graph, stage, builtCount))
            {
                skippedCount++;
                continue;
            }

            if (!TryBuildGpuProFxStagePass(
                    plan,
                    graph,
                    stage,
                    width,
                    height,
                    fps,
                    timeSeconds,
                    seed,
                    activeSequenceIndex: activeSequenceStart + builtCount,
                    out var pass))
            {
                skippedCount++;
                continue;
            }

            graphPasses.Add(pass);
            builtCount++;
        }

        // A graph that reduces to one pass or none is treated as not built, and the caller gets
        // false.
        if (graphPasses.Count <= 1)
        {
            GpuResourceRuntimeCounters.ProFxGraphSkipped();
            LogGpuProFxGraphSkipped(plan, graph, "TooFewExecutableStages", skippedCount, source);
            return false;
        }

        // These summary values go into the plan's shared LayerParams after this call's stage
        // parameter dictionaries were copied, so those stages do not see them.
        plan.LayerParams["gpuProFxGraphEnabled"] = 1d;
        plan.LayerParams["gpuProFxGraphVersion"] = 1d;
        plan.LayerParams["gpuProFxGraphStageCount"] = graphPasses.Count;
        plan.LayerParams["gpuProFxGraphSkippedStageCount"] = skippedCount;
        plan.LayerParams["gpuProFxGraphBudget"] = budget;
        plan.LayerParams["gpuProFxGraphRequiresMotionAnchor"] = graph.RequiresMotionAnchor ? 1d : 0d;
        plan.LayerParams["gpuProFxGraphUniqueKernels"] = CountGpuProFxUniqueKernels(graph);
        plan.LayerParams["gpuProFxFirstClassGraph"] = IsFirstClassBeatProFxGraph(graph) ? 1d : 0d;
        // Unlike the per-stage score, the confidence, motion and detail inputs here do not pass
        // through Clamp01Video before weighting; only the weighted total does.
        plan.LayerParams["gpuProFxGraphProScore"] = Clamp01Video(
            Math.Max(Get(plan.LayerParams, "gpuMotionAnchorConfidence", graph.RequiresMotionAnchor ? 0d : 1d), anchorTracking * 0.85d) * 0.44d +
            Get(plan.LayerParams, "gpuMotionAnchorMotionEnergy", 0d) * 0.30d +
            Get(plan.LayerParams, "gpuMotionAnchorDetailEnergy", graph.RequiresMotionAnchor ? 0d : 0.25d) * 0.14d +
            anchorTracking * 0.12d);

        GpuResourceRuntimeCounters.ProFxGraphBuilt(graphPasses.Count);
        LogGpuProFxGraphBuilt(plan, graph, graphPasses.Count, skippedCount, budget, source);
        LogBeatFirstClassProFxGraphIdentity(plan, graph, graphPasses.Count, skippedCount, source);
        return true;
    }

    /// <summary>
    /// Builds one kernel pass for a stage. It resolves the stage's spec, ensures the kernel is
    /// compiled (and, for temporal-history stages, the temporal blend shader too), derives the
    /// stage parameters, lets BuildLayerPass produce constants, and wraps them with ProFX identity
    /// data. It returns false only when no spec resolves, leaving pass as default.
    /// </summary>
    private static bool TryBuildGpuProFxStagePass(
        StackLayerRuntimePlan plan,
        GpuProFxGraphDefinition graph,
        GpuProFxGraphStage stage,
        int width,
        int height,
        double fps,
        double timeSeconds,
        float seed,
        int activeSequenceIndex,
        out GpuKernelSurfacePass pass)
    {
        pass = default;
        var stageSpec = ResolveGpuProFxStageSpec(plan.Spec, stage);
        if (stageSpec is null)
        {
            return false;
        }

        TryEnsureRuntimeCompiledKernel(stageSpec);
        if (IsGpuTemporalHistoryStage(stage))
        {
            RuntimePixelShaderCompiler.EnsureCompiled(stageSpec.KernelSuffix, "VS.Gpu.TemporalBlend.hlsl");
        }

        var stageParams = BuildGpuProFxStageParams(plan, graph, stage, activeSequenceIndex, seed, fps);
        // The clamp helper receives the spec's and stage's effect ids and kernel suffixes joined
        // by spaces, with null parts turned into empty strings.
        ApplyFourVariantLowResPreviewCompositeSafetyClamp(
            plan,
            stageParams,
            (stageSpec.EffectId ?? string.Empty) + " " +
            (stageSpec.KernelSuffix ?? string.Empty) + " " +
            (stage.EffectId ?? string.Empty) + " " +
            (stage.KernelSuffix ?? string.Empty),
            "ProFxStage");

        // Each stage's seed is shifted by its own offset, so the stages of one graph get different
        // seeds from the same base seed.
        BuildLayerPass(
            width,
            height,
            fps,
            timeSeconds,
            plan.StartSec,
            plan.EndSec,
            seed + (float)stage.StageSeedOffset,
            plan.Layer,
            stageSpec,
            stageParams,
            out var constants,
            out _,
            out var contractEnvelope);

        // Role supplies both the pass role and the output kind. The contract hash depends on graph
        // name, effect id and sequence index, so the same effect at another position hashes
        // differently.
        pass = new GpuKernelSurfacePass(
            stageSpec.KernelSuffix,
            constants,
            debugLabel: $"ProFX:{graph.Name}:{stage.Role}:{stageSpec.EffectId}",
            heroFxPassIndex: activeSequenceIndex,
            heroFxPassRole: (int)stage.Role,
            heroFxOutputKind: (int)stage.Role,
            heroFxOutputContractHash: StableGpuProFxHash(graph.Name, stageSpec.EffectId, activeSequenceIndex));

        if (IsGpuTemporalHistoryStage(stage))
        {
            var strength = ResolveGpuTemporalHistoryStrength(stageParams);
            var decay = ResolveGpuTemporalHistoryDecay(stageParams);
            // History resets while time is within max(0.05 s, 1.5 frames) of the plan start: 0.05
            // s at 30 fps and 0.0625 s at 24 fps. An fps below 1 is treated as 1.
            var historyReset = timeSeconds <= plan.StartSec + Math.Max(0.05, 1.5 / Math.Max(1.0, fps));
            pass = pass.WithTemporalHistory(
                BuildGpuTemporalHistoryKey(plan, graph, stage),
                strength,
                decay,
                historyReset);
            GpuResourceRuntimeCounters.TemporalHistoryStagePlanned();
        }

        GpuResourceRuntimeCounters.ProFxGraphStageBuilt();
        return true;
    }

    /// <summary>
    /// Stage fields override the family. A stage effect id that resolves picks that spec as the
    /// family, and a non-blank stage kernel suffix or effect id wins over the family's value.
    /// Returns null when either value ends up blank.
    /// </summary>
    private static StackExecutableSpec? ResolveGpuProFxStageSpec(StackExecutableSpec baseSpec, GpuProFxGraphStage stage)
    {
        StackExecutableSpec? overrideSpec = null;
        if (!string.IsNullOrWhiteSpace(stage.EffectId))
        {
            // An id that fails to resolve leaves overrideSpec null. The plan's base spec then
            // becomes the family, while the stage's own effect id is still used as the name.
            _ = TryResolveStackExecutableSpec(stage.EffectId, out overrideSpec);
        }

        var family = overrideSpec ?? baseSpec;
        var kernelSuffix = !string.IsNullOrWhiteSpace(stage.KernelSuffix)
            ? stage.KernelSuffix
            : family.KernelSuffix;
        var effectId = !string.IsNullOrWhiteSpace(stage.EffectId)
            ? stage.EffectId
            : family.EffectId;

        if (string.IsNullOrWhiteSpace(kernelSuffix) || string.IsNullOrWhiteSpace(effectId))
        {
            return null;
        }

        // Intensity is the family default times the stage scale, kept within 0.05 to 4.5: 1.2 x
        // 0.5 gives 0.6, and 2.0 x 3 gives 4.5. The blend mode is always integrated composite, and
        // the contract version is at least 1.
        return new StackExecutableSpec
        {
            EffectId = effectId,
            KernelSuffix = kernelSuffix,
            DefaultIntensity = Math.Clamp(family.DefaultIntensity * (float)stage.IntensityScale, 0.05f, 4.5f),
            DefaultParams = family.DefaultParams,
            BlendMode = StoryShaderBlendMode.IntegratedComposite,
            ContractVersion = Math.Max(1, family.ContractVersion),
            PrefersSafetyWindow = family.PrefersSafetyWindow,
        };
    }

    /// <summary>
    /// Starts at the stage count and narrows it for short layers, weak motion anchors, or high
    /// frame rates with poor tracking; well-tracked moving layers can instead be raised to four.
    /// The result is clamped to at least 2 and at most 5 or the stage count. Example: six stages, a
    /// 0.25 s layer, 60 fps and tracking 0.3 give 3 from the duration rule, 3 again under the fps
    /// rule, and the clamp keeps 3.
    /// </summary>
    private static int ResolveGpuProFxStageBudget(
        StackLayerRuntimePlan plan,
        GpuProFxGraphDefinition graph,
        double fps)
    {
        var durationSec = Math.Max(0.0, plan.EndSec - plan.StartSec);
        var tracking = Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorTrackingQuality", 0d));
        var confidence = Math.Max(Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorConfidence", graph.RequiresMotionAnchor ? 0d : 1d)), tracking * 0.85d);
        var motionEnergy = Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorMotionEnergy", 0d));
        var budget = graph.Stages.Length;

        if (durationSec < 0.18d)
        {
            budget = Math.Min(budget, 2);
        }
        else if (durationSec < 0.32d)
        {
            budget = Math.Min(budget, 3);
        }

        // A graph that requires an anchor, with confidence below its minimum plus 0.035 and little
        // motion, is capped at 2. Only when that cap does not apply can good tracking with motion
        // raise the budget to 4, and only if the graph has at least four stages.
        if (graph.RequiresMotionAnchor && confidence < graph.MinAnchorConfidence + 0.035d && motionEnergy < 0.12d)
        {
            budget = Math.Min(budget, 2);
        }
        else if (tracking > 0.42d && motionEnergy > 0.06d && graph.Stages.Length >= 4)
        {
            budget = Math.Min(graph.Stages.Length, Math.Max(budget, 4));
        }

        if (fps >= 59d && tracking < 0.50d)
        {
            budget = Math.Min(budget, 3);
        }

        return Math.Clamp(budget, 2, Math.Min(5, graph.Stages.Length));
    }

    /// <summary>
    /// The first built stage is always kept. A later stage is dropped when the layer lasts under
    /// 0.14 s and the stage is a final grade, or when its energy is below 0.10. Example: weight
    /// scale 0.1, layer weight 1 and no anchor data on an anchor-requiring graph give 0.1 x 1 x
    /// 0.68 = 0.068, so that stage is dropped.
    /// </summary>
    private static bool ShouldKeepGpuProFxStage(
        StackLayerRuntimePlan plan,
        GpuProFxGraphDefinition graph,
        GpuProFxGraphStage stage,
        int builtIndex)
    {
        if (builtIndex == 0)
        {
            return true;
        }

        var layerWeight = Get(plan.LayerParams, "shaderLayerIntensityWeight", plan.Layer.IntensityWeight);
        var tracking = Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorTrackingQuality", 0d));
        var confidence = Math.Max(Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorConfidence", graph.RequiresMotionAnchor ? 0d : 1d)), tracking * 0.85d);
        var motionEnergy = Clamp01Video(Get(plan.LayerParams, "gpuMotionAnchorMotionEnergy", 0d));
        // Layer weight is floored at 0.1, so a zero-weight layer still lets strong stages through.
        var defaultEnergy = stage.WeightScale *
                            Math.Max(0.1d, layerWeight) *
                            (0.68d + confidence * 0.20d + motionEnergy * 0.16d + tracking * 0.16d);
        var durationSec = Math.Max(0.0, plan.EndSec - plan.StartSec);
        if (durationSec < 0.14d &&
            stage.Role == GpuProFxGraphRole.FinalGrade)
        {
            return false;
        }

        return defaultEnergy >= 0.10d;
    }

    /// <summary>
    /// Works on a case-insensitive copy of the layer parameters, so the plan's dictionary is not
    /// modified here. It writes graph identity values, then per-stage scales, offsets and
    /// additions, then temporal-history values for history stages, and finally blend mode, weight
    /// and ordering values. A later write to the same key overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, double> BuildGpuProFxStageParams(
        StackLayerRuntimePlan plan,
        GpuProFxGraphDefinition graph,
        GpuProFxGraphStage stage,
        int activeSequenceIndex,
        float seed,
        double fps)
    {
        var p = new Dictionary<string, double>(plan.LayerParams, StringComparer.OrdinalIgnoreCase);
        var motionEnergy = Clamp01Video(Get(p, "gpuMotionAnchorMotionEnergy", 0d));
        var trackingQuality = Clamp01Video(Get(p, "gpuMotionAnchorTrackingQuality", 0d));
        var confidenceQuality = Math.Max(Clamp01Video(Get(p, "gpuMotionAnchorConfidence", graph.RequiresMotionAnchor ? 0d : 1d)), trackingQuality * 0.85d);
        var detailEnergy = Clamp01Video(Get(p, "gpuMotionAnchorDetailEnergy", graph.RequiresMotionAnchor ? 0d : 0.25d));
        // Each input passes through Clamp01Video before weighting. For example, confidence 0.5,
        // motion 0.4, detail 0.25 and tracking 0.2 give 0.22 + 0.12 + 0.035 + 0.024 = 0.399.
        var proScore = Clamp01Video(
            confidenceQuality * 0.44d +
            motionEnergy * 0.30d +
            detailEnergy * 0.14d +
            trackingQuality * 0.12d);

        p["gpuProFxGraphEnabled"] = 1d;
        p["gpuProFxGraphVersion"] = 1d;
        p["gpuProFxGraphStageIndex"] = activeSequenceIndex;
        p["gpuProFxGraphStageRole"] = (double)stage.Role;
        p["gpuProFxGraphStageCount"] = graph.Stages.Length;
        p["gpuProFxGraphConfidence"] = confidenceQuality;
        p["gpuProFxGraphTrackingQuality"] = trackingQuality;
        p["gpuProFxGraphProScore"] = proScore;
        p["fps"] = fps;
        p["gpuProFxGraphSourceHash"] = StableGpuProFxHash(graph.Name, graph.SourceEffectId, graph.Stages.Length);

        // A missing intensity falls back to the spec's default, and the pro score raises it by
        // proScore times 10 percent on top of the stage scale.
        Scale(p, "intensity", plan.Spec.DefaultIntensity, stage.IntensityScale * (1d + proScore * 0.10d));
        Scale(p, "paramA", fallback: 1.0d, stage.StrengthScale * (1d + stage.MotionBoost * motionEnergy));
        Scale(p, "BeatFxStrength", fallback: 1.0d, stage.StrengthScale * (1d + stage.MotionBoost * motionEnergy));
        Scale(p, "BeatStrength", fallback: 1.0d, stage.StrengthScale * (1d + stage.MotionBoost * motionEnergy));
        Scale(p, "paramH", fallback: 0.22d, stage.RadiusScale);
        Scale(p, "radius", fallback: 0.22d, stage.RadiusScale);
        // Centre offsets go both to the named keys and to their paramF and paramG counterparts;
        // zero offsets leave all of them untouched.
        Offset(p, "centerX", stage.CenterXOffset);
        Offset(p, "centerY", stage.CenterYOffset);
        Offset(p, "paramF", stage.CenterXOffset);
        Offset(p, "paramG", stage.CenterYOffset);
        Scale(p, "paramI", fallback: 0d, stage.DirectionScale * (1d + trackingQuality * 0.16d));
        Scale(p, "paramJ", fallback: 0d, stage.DirectionScale * (1d + trackingQuality * 0.16d));
        // The fallback is the already scaled paramI or paramJ, so when the BeatFx direction keys
        // are missing they receive the stage direction scale a second time.
        Scale(p, "BeatFxDirectionX", Get(p, "paramI", 0d), stage.DirectionScale);
        Scale(p, "BeatFxDirectionY", Get(p, "paramJ", 0d), stage.DirectionScale);

        // Additive boosts accumulate onto existing values; a missing key starts from the 0 default
        // passed to Get.
        Add(p, "BeatFxFlash", stage.FlashBoost + proScore * 0.10d);
        Add(p, "Glow", stage.FlashBoost * 0.72d);
        Add(p, "BeatFxContrast", stage.ContrastBoost + detailEnergy * 0.05d);
        Add(p, "Clarity", stage.ContrastBoost * 0.65d);
        Add(p, "BeatFxBlur", stage.MotionBoost * (0.22d + motionEnergy * 0.28d + trackingQuality * 0.10d));
        Add(p, "BeatFxChromatic", stage.MotionBoost * (0.06d + motionEnergy * 0.10d + trackingQuality * 0.04d));
        Add(p, "paramM", stage.FlashBoost + proScore * 0.08d);
        Add(p, "paramN", stage.ContrastBoost + detailEnergy * 0.04d);

        // History stages overwrite paramA and paramB with the history strength and decay,
        // replacing the strength scaling done above. They also set the shape values paramC, paramD
        // and paramW within fixed ranges.
        if (IsGpuTemporalHistoryStage(stage))
        {
            var historyStrength = ResolveGpuTemporalHistoryStrength(p);
            var historyDecay = ResolveGpuTemporalHistoryDecay(p);
            p["gpuTemporalHistoryEnabled"] = 1d;
            p["gpuTemporalHistoryStrength"] = historyStrength;
            p["gpuTemporalHistoryDecay"] = historyDecay;
            p["paramA"] = historyStrength;
            p["paramB"] = historyDecay;
            p["paramC"] = Math.Clamp(0.35d + motionEnergy * 0.42d + confidenceQuality * 0.16d, 0.32d, 0.92d);
            p["paramD"] = Math.Clamp(0.45d + detailEnergy * 0.30d, 0.42d, 0.86d);
            p["paramW"] = Math.Clamp(0.18d + motionEnergy * 0.58d, 0.16d, 0.88d);
            // For history stages paramX is offset twice, here and again below. Example: seed 40,
            // stage offset 2 and no paramX give 0 + 717 + 2 + 11 = 730 here, then 730 + 64 + 2 + 6
            // = 802 below.
            p["paramX"] = Get(p, "paramX", 0d) + 717d + stage.StageSeedOffset + seed % 29d;
        }

        p["shaderBlendMode"] = (double)StoryShaderBlendMode.IntegratedComposite;
        // The weight falls back to the layer's own weight, is multiplied by the stage weight
        // scale, and is kept within 0.08 to 4.
        p["shaderLayerIntensityWeight"] = Math.Clamp(
            Get(p, "shaderLayerIntensityWeight", plan.Layer.IntensityWeight) * stage.WeightScale,
            0.08d,
            4d);
        // The ordering values use the active sequence index, which counts only built passes, so
        // skipped stages leave no gaps.
        p["familyStackExecutionOrder"] = activeSequenceIndex;
        p["familyStackLayerRole"] = (double)stage.Role;
        p["paramT"] = activeSequenceIndex;
        p["paramU"] = (double)stage.Role;
        p["paramX"] = Get(p, "paramX", 0d) + 64d + stage.StageSeedOffset + seed % 17d;

        return p;
    }

    /// <summary>
    /// scale is held to 0..6 before multiplying, and a NaN or infinite product becomes 0. For
    /// example, a value of 0.22 with scale 8 gives 0.22 x 6 = 1.32.
    /// </summary>
    private static void Scale(Dictionary<string, double> p, string key, double fallback, double scale)
    {
        p[key] = SanitizeGpuProFx(Get(p, key, fallback) * Math.Clamp(scale, 0d, 6d));
    }

    private static void Add(Dictionary<string, double> p, string key, double value)
    {
        p[key] = SanitizeGpuProFx(Get(p, key, 0d) + value);
    }

    /// <summary>
    /// Offsets of magnitude 0.0001 or less are ignored. Otherwise a missing key starts from 0.5 and
    /// the result is kept within 0..1, so +0.1 on a missing centerX gives 0.6, and +0.7 on 0.5
    /// gives 1.
    /// </summary>
    private static void Offset(Dictionary<string, double> p, string key, double value)
    {
        if (Math.Abs(value) <= 0.0001d)
        {
            return;
        }

        p[key] = Math.Clamp(SanitizeGpuProFx(Get(p, key, 0.5d) + value), 0d, 1d);
    }

    /// <summary>
    /// Replaces NaN and positive or negative infinity with 0, so the stage parameters never hold
    /// non-finite values.
    /// </summary>
    private static double SanitizeGpuProFx(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value)
            ? value
            : 0d;
    }
}
