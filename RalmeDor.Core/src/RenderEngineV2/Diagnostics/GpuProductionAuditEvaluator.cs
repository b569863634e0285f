/*
 * Builds a GPU production audit report for one render from the render job's recorded native-GPU
 * contract reports, its output settings, a hardware probe, a pipeline report and a runtime counter
 * snapshot. Evaluate is the only entry point. It turns null inputs into defaults and works out a
 * few facts about the job: slides, video, images, GPU effects and whether NV12 is expected. It
 * then runs the Native checks (A–J, final output, frame transport), then the runtime-counter
 * checks (A+B through H), then the cross-vendor check J. Every check appends Pass, Warning, Fail
 * or Info items to one shared list, which is folded into the report. The Native checks share
 * IsNativeGpuRequested, and most of them step through the same ladder: disabled setting, not
 * requested, missing contract, ready contract, explicit fallback, and otherwise not ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.Core.RenderEngineV2.Diagnostics;

/// <summary>
/// Diagnostics evaluator for the A-J GPU production audit. It does not allocate
/// D3D/FFmpeg resources or run Render Cards. It is safe to call after
/// planning and before/after an actual render as long as the runtime snapshot is provided.
/// </summary>
public static class GpuProductionAuditEvaluator
{
    /// <summary>
    /// Returns the folded report and has side effects beyond building it: the report's warning,
    /// failure and score totals are pushed to GpuResourceRuntimeCounters, and the frame-transport
    /// check may capture and log a transport contract. Every parameter may be null. Items appear in
    /// the order the checks below are called, so Native categories come first, then runtime
    /// categories, then the optional runtime-proof warning.
    /// </summary>
    public static GpuProductionAuditReport Evaluate(
        RenderJob? job,
        RenderTimelineContract? timeline,
        RenderHardwareProbeResult? hardware,
        GpuPipelineReport? pipeline,
        GpuResourceRuntimeSnapshot? runtime,
        IReadOnlyList<string>? effectIds = null)
    {
        // The single list shared by every Add* helper; none of them remove or reorder entries, so
        // the report sees items in append order.
        var items = new List<GpuProductionAuditItem>();
        // With no job, or a job whose OutputSettings is null, a freshly constructed
        // RenderOutputSettings is used. The NV12 and temp-decode flags below then read that
        // object's default values instead of throwing.
        var settings = job?.OutputSettings ?? new RalmeDor.Core.RenderEngineV2.Assembler.RenderOutputSettings();
        // Makes sure the runtime checks, the frame-transport report and the runtime-proof test
        // below always receive a non-null snapshot object.
        runtime ??= new GpuResourceRuntimeSnapshot();
        // With no effect ids, Category D's Any call yields false, so no Pro-FX graph is expected
        // and a missing graph produces Info rather than Warning.
        effectIds ??= Array.Empty<string>();

        // The null-lifted comparison is false when the job or its slide list is null, so hasSlides
        // is true only for a non-empty list.
        bool hasSlides = job?.Slides?.Count > 0;
        // A slide counts as video when either its primary or its secondary source is a
        // VideoMediaSource. Null slides are skipped through the null-conditional, and comparing
        // with true turns the null result of a missing job or list into false.
        bool hasVideo = job?.Slides?.Any(x => x?.PrimarySource is RalmeDor.Core.RenderEngineV2.Media.VideoMediaSource || x?.SecondarySource is RalmeDor.Core.RenderEngineV2.Media.VideoMediaSource) == true;
        // Only the primary source is inspected here. A slide whose image appears only as the
        // secondary source does not set hasImage, so Category G would report Info for it.
        bool hasImage = job?.Slides?.Any(x => x?.PrimarySource is RalmeDor.Core.RenderEngineV2.Media.ImageMediaSource) == true;
        // GPU effects are assumed when either the job's GPU effect island reports GPU execution or
        // the pipeline report has GPU work. This flag drives the packet, Pro-FX and motion-anchor
        // expectations below.
        bool hasGpuEffects = job?.GpuEffectIsland?.HasGpuExecution == true || pipeline?.HasGpuWork == true;
        // Both conditions are required. Prep flag true with format "NV12" gives true because the
        // match ignores case. Prep flag false with "nv12", or prep flag true with any other
        // format, gives false, and the NV12 block in Category A+B then adds no item at all.
        bool expectsNv12 = settings.PreferGpuNv12OutputPrep && string.Equals(settings.PreferredEncoderInputPixelFormat, "nv12", StringComparison.OrdinalIgnoreCase);

        // Each Native check reads only the job, plus the runtime snapshot for frame transport, and
        // appends to items. The call order therefore decides where their items appear in the
        // report and does not change what each one reports.
        AddNativeCategoryA(items, job);
        AddNativeCategoryB(items, job);
        // Native-C gets hasVideo so a job without video sources reports Info before any
        // decode-contract settings are examined.
        AddNativeCategoryC(items, job, hasVideo);
        AddNativeCategoryD(items, job);
        AddNativeCategoryE(items, job);
        AddNativeCategoryF(items, job);
        AddNativeCategoryG(items, job);
        AddNativeCategoryH(items, job);
        AddNativeCategoryI(items, job);
        AddNativeCategoryJ(items, job);
        AddNativeFinalOutputCore(items, job);
        AddNativeFrameTransport(items, job, runtime);

        // The runtime-counter checks start here. They judge what actually ran from the snapshot,
        // using the job facts derived above as expectations.
        AddCategoryAB(items, runtime, expectsNv12, hasGpuEffects);
        AddCategoryC(items, runtime, hasVideo, settings);
        AddCategoryD(items, runtime, hasGpuEffects, effectIds);
        // Motion-anchor tracking is expected whenever the job has video or GPU effects. Either one
        // makes zero V2 fields a Warning instead of Info.
        AddCategoryE(items, runtime, hasVideo || hasGpuEffects);
        AddCategoryF(items, runtime);
        AddCategoryG(items, runtime, hasImage);
        AddCategoryH(items, runtime);
        // The cross-vendor check is the only one whose result feeds the report directly, besides
        // the items it adds.
        bool crossVendorSafe = AddCategoryJ(items, job, hardware, pipeline);
        // Runtime proof counts as known when any one of three counters is positive. For example, a
        // snapshot with SurfaceChainPasses=3 and both other counters zero still gives
        // runtimeKnown=true.
        bool runtimeKnown = runtime.GpuFramePacketsCreated > 0
            || runtime.SurfaceChainPasses > 0
            || runtime.VideoInputPacketsProduced > 0;
        // The weak-proof warning is filed under category "I" and is added only when the job has
        // slides. An empty or missing job produces no warning even with an all-zero snapshot.
        if (!runtimeKnown && hasSlides)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "I",
                "Runtime proof is weak or missing.",
                "The diagnostic snapshot did not capture GPU frame packets, surface passes or video input packets.",
                "Run one Story/Beat render and verify GPU resource counters are non-zero before calling the integrated GPU stack production-confirmed."));
        }

        // The report is built from the collected items together with the cross-vendor result and
        // the runtime-proof flag.
        var report = GpuProductionAuditReport.FromItems(items, crossVendorSafe, runtimeKnown);
        // Publishes the report's warning count, failure count and score, so every Evaluate call
        // updates these runtime counters as well as returning the report.
        GpuResourceRuntimeCounters.ProductionAuditReport(report.Warnings, report.Failures, report.Score);
        return report;
    }

    /// <summary>
    /// Maps the scheduler's recorded NativeGpuPipelineDecision to exactly one "Native-A" item. When
    /// no decision is recorded, the outcome depends only on whether native GPU was requested.
    /// </summary>
    private static void AddNativeCategoryA(List<GpuProductionAuditItem> items, RenderJob? job)
    {
        var decision = job?.NativeGpuPipelineDecision;
        // When decision is null, IsNativeGpuRequested falls through to resolving the runtime
        // settings, so this value comes from settings rather than from a recorded decision.
        bool requested = IsNativeGpuRequested(job);

        // A missing decision is a Warning only if native GPU was requested, meaning the router
        // step was skipped. Otherwise it is the normal disabled state and is reported as Info.
        if (decision == null)
        {
            if (requested)
            {
                items.Add(GpuProductionAuditItem.Warning(
                    "Native-A",
                    "Native GPU flag was requested but no scheduler decision was recorded.",
                    "NativeGpuPipelineDecision is missing from the render job.",
                    "Route the job through NativeGpuPipelineFoundationRouter before RenderGraphBuilder."));
            }
            else
            {
                items.Add(GpuProductionAuditItem.Info(
                    "Native-A",
                    "Native GPU Pipeline is disabled; current renderer remains main."));
            }
            return;
        }

        // The kinds are tested one by one. Any kind not matched by the three branches below lands
        // in the final else and is reported as Info with the decision's Reason.
        if (decision.Kind == NativeGpu.NativeGpuPipelineDecisionKind.NativeMainSelected)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-A",
                "Native GPU Pipeline selected the main render path.",
                $"Executor={decision.ExecutorName}, Path={decision.SelectedPath}."));
        }
        else if (decision.Kind == NativeGpu.NativeGpuPipelineDecisionKind.FallbackToCurrentRenderer)
        {
            // An explicit fallback to the current renderer counts as Pass, because the decision
            // records it openly with a FallbackReason.
            items.Add(GpuProductionAuditItem.Pass(
                "Native-A",
                "Native GPU foundation routed to explicit fallback.",
                $"Reason={decision.FallbackReason}. Current renderer is fallback, not hidden main path."));
        }
        else if (decision.Kind == NativeGpu.NativeGpuPipelineDecisionKind.FailedNoFallbackAllowed)
        {
            // This is the only Fail in category A. It is reached when the decision says native was
            // requested but fallback was not allowed, and the decision's Reason is used as the
            // detail.
            items.Add(GpuProductionAuditItem.Fail(
                "Native-A",
                "Native GPU Pipeline was requested but fallback was disabled.",
                decision.Reason,
                "Keep AllowNativeGpuPipelineFallback=true until categories B-J provide a complete native executor."));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-A",
                "Native GPU Pipeline is disabled; current renderer remains main.",
                decision.Reason));
        }
    }

    /// <summary>
    /// Reports the surface-frame contract as "Native-B". The disabled check comes before the
    /// requested check, so turning the contract setting off produces a Fail even when native GPU is
    /// not requested at all.
    /// </summary>
    private static void AddNativeCategoryB(List<GpuProductionAuditItem> items, RenderJob? job)
    {
        var settings = job?.OutputSettings;
        var contract = job?.NativeGpuSurfaceContract;
        var decision = job?.NativeGpuPipelineDecision;
        bool requested = IsNativeGpuRequested(job);
        // A missing settings object is treated as enabled, so only an explicit false reaches the
        // Fail branch.
        bool contractEnabled = settings?.EnableNativeGpuSurfaceFrameContract ?? true;

        if (!contractEnabled)
        {
            items.Add(GpuProductionAuditItem.Fail(
                "Native-B",
                "Native GPU Surface Frame Contract is disabled.",
                "EnableNativeGpuSurfaceFrameContract=false.",
                "Category B must stay enabled for Native GPU execution; RawFrame/RGBA may only be a fallback bridge."));
            return;
        }

        if (!requested)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-B",
                "Native GPU Surface Frame Contract is armed but Native GPU is disabled."));
            return;
        }

        // Requested, but no contract was recorded on the job: Warning. Unlike Native-D, E and I,
        // there is no fallback-aware Info branch here.
        if (contract == null)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-B",
                "Native GPU was requested but no Surface Contract report was recorded.",
                "NativeGpuSurfaceContract is missing from RenderJob diagnostics.",
                "A Native executor must implement INativeGpuSurfaceContractProvider before it can become main."));
            return;
        }

        // A ready contract wins first. When it is not ready, a recorded current-renderer fallback
        // still turns the result into Pass, and only a not-ready contract without fallback ends as
        // a Warning.
        if (contract.CanRunNativeMain)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-B",
                "Native GPU Surface Contract is ready for the main path.",
                contract.BuildSummary()));
            return;
        }

        if (decision?.UsedCurrentRendererFallback == true)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-B",
                "Native GPU Surface Contract blocked unsafe native execution and used explicit fallback.",
                contract.BuildSummary()));
            return;
        }

        items.Add(GpuProductionAuditItem.Warning(
            "Native-B",
            "Native GPU Surface Contract is available but not ready.",
            contract.BuildSummary(),
            "Do not allow Native main until executor output is GPU-surface truth and RawFrame is only a readback bridge."));
    }

    /// <summary>
    /// Builds the frame-transport report from the job and the runtime snapshot, optionally logs it,
    /// and then adds one "Native-Transport" item: Info, Pass or Warning.
    /// </summary>
    private static void AddNativeFrameTransport(List<GpuProductionAuditItem> items, RenderJob? job, GpuResourceRuntimeSnapshot runtime)
    {
        // The report is computed before the logging call and is not affected by it. Every branch
        // below reads only this report object.
        var report = RalmeDor.Core.RenderEngineV2.NativeGpu.NativeGpuFrameTransportReport.From(job, runtime);
        // Logging runs for a null job and whenever the log flag is not explicitly false. A null
        // OutputSettings makes the comparison null != false, which is true, so logging happens
        // then too.
        if (job == null || job.OutputSettings?.LogNativeGpuFrameTransportContract != false)
        {
            RalmeDor.Core.RenderEngineV2.NativeGpu.NativeGpuFrameTransportPolicy.CaptureAndLog(job, runtime, "ProductionAudit");
        }

        // When native GPU is globally disabled the transport result is Info, whatever the other
        // report fields say.
        if (!report.GlobalNativeEnabled)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-Transport",
                "Native GPU is disabled; Hybrid/FFmpeg frame transport is allowed.",
                report.BuildSummary()));
            return;
        }

        // Pass needs both native main selected and FullGpuPath proven. With native main selected
        // but without FullGpuPath the result falls to the Warning below, whose remedy text lists
        // the counters that must be closed.
        if (report.NativeMainSelected && report.FullGpuPath)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-Transport",
                "Native GPU frame transport is proven FullGpuPath/zero-copy for this snapshot.",
                report.BuildSummary()));
            return;
        }

        if (report.NativeMainSelected)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-Transport",
                "Native GPU main is active, but FullGpuPath/zero-copy proof is not closed.",
                report.BuildSummary(),
                "FullGpuPath may only pass with true surface decode coverage, surface encode samples for the full planned frame count, MemorySamples=0, Readbacks=0, RawPipeFrames=0, CurrentAssemblerBridge=false and GpuCpuMismatch=0."));
            return;
        }

        // Native is enabled but native main was not selected, so the current renderer or fallback
        // owns transport and the result is Info.
        items.Add(GpuProductionAuditItem.Info(
            "Native-Transport",
            "Current renderer/fallback owns frame transport for this render.",
            report.BuildSummary()));
    }

    /// <summary>
    /// Two independent blocks share the "A+B" label. The first always adds one packet item. The
    /// second adds an NV12 item only when NV12 output is expected.
    /// </summary>
    private static void AddCategoryAB(List<GpuProductionAuditItem> items, GpuResourceRuntimeSnapshot r, bool expectsNv12, bool hasGpuEffects)
    {
        // Any created packet passes regardless of hasGpuEffects. Zero packets is a Warning only
        // when GPU effects were expected, and Info otherwise.
        if (r.GpuFramePacketsCreated > 0)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "A+B",
                "GPU FramePacket path is active.",
                $"Packets={r.GpuFramePacketsCreated}, resident={r.GpuFramePacketsWithResidentSurface}, cpuOnly={r.GpuFramePacketsCpuOnly}."));
        }
        else if (hasGpuEffects)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "A+B",
                "GPU FramePacket path was expected but stayed at zero.",
                "GPU effects were active but no GpuFramePacket was created.",
                "Check active surface-chain packet producers and FinalAssembler packet handoff."));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Info("A+B", "No GPU FramePacket requirement detected for this render."));
        }

        // Direct NV12 frames take priority. For example, Direct=10 and CPUConverted=5 gives Pass
        // with both numbers. Direct=0 and CPUConverted=5 gives Warning. Both zero gives Info.
        if (expectsNv12 && r.EncoderPipeDirectNv12Frames > 0)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "A+B",
                "Direct NV12 encoder pipe is active.",
                $"DirectNV12={r.EncoderPipeDirectNv12Frames}, CPUConvertedNV12={r.EncoderPipeCpuConvertedNv12Frames}."));
        }
        else if (expectsNv12 && r.EncoderPipeCpuConvertedNv12Frames > 0)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "A+B",
                "CPU RGBA to NV12 fallback is still used.",
                $"CPUConvertedNV12={r.EncoderPipeCpuConvertedNv12Frames}, DirectNV12={r.EncoderPipeDirectNv12Frames}.",
                "Prefer producer-attached PreferredEncoderInputFrame for this path."));
        }
        else if (expectsNv12)
        {
            items.Add(GpuProductionAuditItem.Info("A+B", "No NV12 pipe frames observed in this snapshot."));
        }
    }

    /// <summary>
    /// Video-input checks for "C". With no video source the method returns after a single Info, so
    /// the temp-raw-decode check below is skipped too.
    /// </summary>
    private static void AddCategoryC(List<GpuProductionAuditItem> items, GpuResourceRuntimeSnapshot r, bool hasVideo, RalmeDor.Core.RenderEngineV2.Assembler.RenderOutputSettings settings)
    {
        if (!hasVideo)
        {
            items.Add(GpuProductionAuditItem.Info("C", "No video input source detected."));
            return;
        }

        // Both counters must be positive. For example, Runs=2 with Packets=0 is still reported as
        // a Warning.
        if (r.VideoInputSegmentProducerRuns > 0 && r.VideoInputPacketsProduced > 0)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "C",
                "Segmented video input producer is active.",
                $"Runs={r.VideoInputSegmentProducerRuns}, segments={r.VideoInputDecodeSegments}, packets={r.VideoInputPacketsProduced}."));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Warning(
                "C",
                "Segmented video input producer did not run for a video source.",
                $"Runs={r.VideoInputSegmentProducerRuns}, packets={r.VideoInputPacketsProduced}.",
                "Check EnableGpuFriendlyVideoInputSegmentProducer and VideoStory/Beat video source routing."));
        }

        // This Fail is evaluated independently of the producer result above. A render can
        // therefore carry both a Pass and a Fail under "C" when the producer ran but temp RGBA
        // frames were also counted while that path is disabled.
        if (settings.DisableVideoInputTempRawDecode && r.VideoDecodeRawRgbaTempFrames > 0)
        {
            items.Add(GpuProductionAuditItem.Fail(
                "C",
                "Forbidden temp .rgba video decode path was used.",
                $"TempFrames={r.VideoDecodeRawRgbaTempFrames}.",
                "Route the caller through GpuVideoInputSegmentProducer instead of temporary raw RGBA files."));
        }
    }

    /// <summary>
    /// Reports Pro-FX graph use under "D", comparing graphs actually built with whether the effect
    /// ids call for a graph.
    /// </summary>
    private static void AddCategoryD(List<GpuProductionAuditItem> items, GpuResourceRuntimeSnapshot r, bool hasGpuEffects, IReadOnlyList<string> effectIds)
    {
        // An id counts as graph-capable when it is not blank and is neither "none" nor "gpu",
        // ignoring case. For example, ["none", "GPU", " "] gives false, and adding any other
        // non-blank id makes it true.
        bool expectsGraph = effectIds.Any(x => !string.IsNullOrWhiteSpace(x)
            && !x.Equals("none", StringComparison.OrdinalIgnoreCase)
            && !x.Equals("gpu", StringComparison.OrdinalIgnoreCase));

        // Built graphs always pass, even if no graph was expected. A Warning needs both GPU
        // effects and a graph-capable id; every other zero-graph case is Info.
        if (r.ProFxGraphsBuilt > 0)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "D",
                "Pro-FX graph runtime is active.",
                $"Graphs={r.ProFxGraphsBuilt}, stages={r.ProFxGraphStagesBuilt}, skipped={r.ProFxGraphSkipped}."));
        }
        else if (hasGpuEffects && expectsGraph)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "D",
                "Graph-capable GPU effects produced no Pro-FX graph.",
                "No ProFX graphs were built.",
                "Check effect id mapping and ProFxGraph stage support."));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Info("D", "No Pro-FX graph requirement detected for this render."));
        }
    }

    /// <summary>
    /// The expectation flag arrives from Evaluate as hasVideo || hasGpuEffects. Any positive V2
    /// field count passes, and the average tracking quality is printed to three decimals.
    /// </summary>
    private static void AddCategoryE(List<GpuProductionAuditItem> items, GpuResourceRuntimeSnapshot r, bool expectsMotionAnchors)
    {
        if (r.MotionAnchorV2Fields > 0)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "E",
                "Motion/Anchor Tracking V2 is active.",
                $"Fields={r.MotionAnchorV2Fields}, tracked={r.MotionAnchorV2TrackedAnchors}, roles={r.MotionAnchorV2RoleAnchors}, quality={r.MotionAnchorV2AverageTrackingQuality:F3}."));
        }
        else if (expectsMotionAnchors)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "E",
                "Motion/Anchor Tracking V2 stayed inactive.",
                "No V2 tracking fields were generated.",
                "Check MotionAnchor V2 estimation uptake before Pro-FX/Temporal stages."));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Info("E", "No motion tracking requirement detected for this render."));
        }
    }

    /// <summary>
    /// Compares planned and executed temporal history stages for "F". A planned count of zero or
    /// less means nothing is required and gives Info.
    /// </summary>
    private static void AddCategoryF(List<GpuProductionAuditItem> items, GpuResourceRuntimeSnapshot r)
    {
        if (r.TemporalHistoryStagesPlanned <= 0)
        {
            items.Add(GpuProductionAuditItem.Info("F", "No temporal history stage was planned."));
            return;
        }

        // Executed counts at or above planned pass, including over-execution. For example,
        // Planned=4 and Executed=3 is a Warning, while Planned=4 and Executed=5 is a Pass.
        if (r.TemporalHistoryStagesExecuted >= r.TemporalHistoryStagesPlanned)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "F",
                "Temporal history stages executed.",
                $"Planned={r.TemporalHistoryStagesPlanned}, executed={r.TemporalHistoryStagesExecuted}, hits={r.TemporalHistoryStagesWithHit}."));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Warning(
                "F",
                "Temporal history stages were planned but not fully executed.",
                $"Planned={r.TemporalHistoryStagesPlanned}, executed={r.TemporalHistoryStagesExecuted}.",
                "Check TemporalBlend shader availability and graph-stage scheduling."));
        }
    }

    /// <summary>
    /// Only a static image as primary source, via hasImage, makes the 2.5D profile count matter.
    /// Without one the result is Info and the method returns.
    /// </summary>
    private static void AddCategoryG(List<GpuProductionAuditItem> items, GpuResourceRuntimeSnapshot r, bool hasImage)
    {
        if (!hasImage)
        {
            items.Add(GpuProductionAuditItem.Info("G", "No static image source detected."));
            return;
        }

        // Any estimated profile passes, even when the usable count is zero. The detail shows
        // usable count and average confidence so a weak result is still visible.
        if (r.ImageMotionDepthProfilesEstimated > 0)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "G",
                "2.5D image motion profile path is active.",
                $"Profiles={r.ImageMotionDepthProfilesEstimated}, usable={r.ImageMotionDepthProfilesUsable}, confidence={r.ImageMotionDepthAverageConfidence:F3}."));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Warning(
                "G",
                "Static image render did not create a 2.5D image motion profile.",
                "ImageMotionDepthProfilesEstimated=0.",
                "Check DeepMotion/BaseMotion mode and CategoryGImageMotion uptake."));
        }
    }

    /// <summary>
    /// Scheduler behaviour for "H": a hold item that is Pass or Info, plus an optional wait-loop
    /// Warning added independently.
    /// </summary>
    private static void AddCategoryH(List<GpuProductionAuditItem> items, GpuResourceRuntimeSnapshot r)
    {
        // Either a started hold or a delayed draft loop is enough for Pass. The detail prints
        // holds as started/ended, so an unbalanced pair such as 2/1 still passes.
        if (r.SchedulerDraftJobsDelayedByHold > 0 || r.SchedulerInteractiveHoldsStarted > 0)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "H",
                "Interactive scheduler hold protection is visible.",
                $"Holds={r.SchedulerInteractiveHoldsStarted}/{r.SchedulerInteractiveHoldsEnded}, delayedDraftLoops={r.SchedulerDraftJobsDelayedByHold}."));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Info("H", "No interactive playback hold was active during this render."));
        }

        // The Warning fires only above 20, so exactly 20 wait loops adds nothing. A snapshot can
        // therefore yield both a Pass and a Warning under "H".
        if (r.SchedulerGpuSlotWaitLoops > 20)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "H",
                "GPU worker wait loops are high.",
                $"GpuWaitLoops={r.SchedulerGpuSlotWaitLoops}.",
                "If preview feels blocked, split draft renders or reduce concurrent GPU-heavy preview jobs."));
        }
    }

    /// <summary>
    /// Delegates to GpuCrossVendorSafetyInspector and uses its reason text as the detail for both
    /// outcomes. The returned bool becomes the report's cross-vendor flag in Evaluate.
    /// </summary>
    private static bool AddCategoryJ(List<GpuProductionAuditItem> items, RenderJob? job, RenderHardwareProbeResult? hardware, GpuPipelineReport? pipeline)
    {
        bool safe = GpuCrossVendorSafetyInspector.IsCrossVendorSafe(job, hardware, pipeline, out string reason);
        if (safe)
        {
            items.Add(GpuProductionAuditItem.Pass("J", "Cross-vendor GPU policy is safe.", reason));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Fail(
                "J",
                "Cross-vendor GPU policy is not safe.",
                reason,
                "Keep production GPU paths D3D11/HLSL-first and disable CUDA-only assumptions."));
        }
        return safe;
    }


    /// <summary>
    /// Video-decode contract check for "Native-C". It tests hasVideo before the setting, so a job
    /// without video gets Info even when the decode setting is off. Native-B does the opposite and
    /// tests its setting first.
    /// </summary>
    private static void AddNativeCategoryC(List<GpuProductionAuditItem> items, RenderJob? job, bool hasVideo)
    {
        var settings = job?.OutputSettings;
        var contract = job?.NativeGpuVideoDecodeContract;
        var decision = job?.NativeGpuPipelineDecision;
        bool requested = IsNativeGpuRequested(job);
        // As in the other Native checks, a missing settings object is treated as enabled.
        bool contractEnabled = settings?.EnableNativeGpuVideoDecodeSurfaceInput ?? true;

        if (!hasVideo)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-C",
                "Native GPU Video Decode Contract is not required for this job.",
                "No video input sources were detected."));
            return;
        }

        if (!contractEnabled)
        {
            items.Add(GpuProductionAuditItem.Fail(
                "Native-C",
                "Native GPU Video Decode Surface input is disabled.",
                "EnableNativeGpuVideoDecodeSurfaceInput=false.",
                "Category C must stay enabled for video-source Native GPU execution."));
            return;
        }

        if (!requested)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-C",
                "Native GPU Video Decode Contract is armed but Native GPU is disabled."));
            return;
        }

        // Requested with video but no decode contract recorded: Warning. There is no
        // fallback-aware Info branch here, unlike Native-D, E and I.
        if (contract == null)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-C",
                "Native GPU was requested but no Video Decode Contract report was recorded.",
                "NativeGpuVideoDecodeContract is missing from RenderJob diagnostics.",
                "A Native executor must implement INativeGpuVideoDecodeProvider for video-source jobs."));
            return;
        }

        // The same order as Native-B: a ready contract passes, a recorded current-renderer
        // fallback also passes, and anything else is a Warning.
        if (contract.CanRunNativeMain)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-C",
                "Native GPU Video Decode Contract is ready.",
                contract.BuildSummary()));
            return;
        }

        if (decision?.UsedCurrentRendererFallback == true)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-C",
                "Native GPU Video Decode Contract blocked unsafe native execution and used explicit fallback.",
                contract.BuildSummary()));
            return;
        }

        items.Add(GpuProductionAuditItem.Warning(
            "Native-C",
            "Native GPU Video Decode Contract is available but not ready.",
            contract.BuildSummary(),
            "Do not allow Native main for video-source jobs until hardware decode and GPU surface upload are ready."));
    }

    /// <summary>
    /// Effect-graph contract check for "Native-D". The order is setting, requested, missing
    /// contract, ready, fallback, not ready. A missing contract is softened to Info when an earlier
    /// category already chose fallback.
    /// </summary>
    private static void AddNativeCategoryD(List<GpuProductionAuditItem> items, RenderJob? job)
    {
        var settings = job?.OutputSettings;
        var contract = job?.NativeGpuEffectGraphContract;
        var decision = job?.NativeGpuPipelineDecision;
        bool requested = IsNativeGpuRequested(job);
        bool contractEnabled = settings?.EnableNativeGpuEffectGraphV2 ?? true;

        if (!contractEnabled)
        {
            items.Add(GpuProductionAuditItem.Fail(
                "Native-D",
                "Native GPU Effect Graph V2 is disabled.",
                "EnableNativeGpuEffectGraphV2=false.",
                "Category D must stay enabled before any Native main effect execution is allowed."));
            return;
        }

        if (!requested)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-D",
                "Native GPU Effect Graph V2 is armed but Native GPU is disabled."));
            return;
        }

        // A missing contract after a recorded fallback is treated as not evaluated and reported as
        // Info with the decision's FallbackReason. Without fallback it is a Warning.
        if (contract == null)
        {
            if (decision?.UsedCurrentRendererFallback == true)
            {
                items.Add(GpuProductionAuditItem.Info(
                    "Native-D",
                    "Native GPU Effect Graph V2 was not evaluated because an earlier Native category selected fallback.",
                    decision.FallbackReason));
                return;
            }

            items.Add(GpuProductionAuditItem.Warning(
                "Native-D",
                "Native GPU was requested but no Effect Graph contract report was recorded.",
                "NativeGpuEffectGraphContract is missing from RenderJob diagnostics.",
                "A Native executor must implement INativeGpuEffectGraphProvider before graph-capable effects may become native main."));
            return;
        }

        if (contract.CanRunNativeMain)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-D",
                "Native GPU Effect Graph V2 contract is ready.",
                contract.BuildSummary()));
            return;
        }

        // A contract that exists but is not ready still counts as Pass when the decision shows the
        // current renderer was used as fallback.
        if (decision?.UsedCurrentRendererFallback == true)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-D",
                "Native GPU Effect Graph V2 blocked unsafe native execution and used explicit fallback.",
                contract.BuildSummary()));
            return;
        }

        items.Add(GpuProductionAuditItem.Warning(
            "Native-D",
            "Native GPU Effect Graph V2 contract is available but not ready.",
            contract.BuildSummary(),
            "Do not allow Native main for effect-bearing jobs until the graph reports multi-pass surface-chain execution with no CPU/RGBA mid-path."));
    }

    /// <summary>
    /// Encoder-boundary contract check for "Native-E". It follows the same ladder as Native-D,
    /// including the Info result for a missing contract when fallback was already selected.
    /// </summary>
    private static void AddNativeCategoryE(List<GpuProductionAuditItem> items, RenderJob? job)
    {
        var settings = job?.OutputSettings;
        var contract = job?.NativeGpuEncoderBoundaryContract;
        var decision = job?.NativeGpuPipelineDecision;
        bool requested = IsNativeGpuRequested(job);
        bool contractEnabled = settings?.EnableNativeGpuEncoderBoundary ?? true;

        if (!contractEnabled)
        {
            items.Add(GpuProductionAuditItem.Fail(
                "Native-E",
                "Native GPU NV12 Encoder Boundary is disabled.",
                "EnableNativeGpuEncoderBoundary=false.",
                "Category E must stay enabled before any Native main final encoder path is allowed."));
            return;
        }

        if (!requested)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-E",
                "Native GPU NV12 Encoder Boundary is armed but Native GPU is disabled."));
            return;
        }

        // Only a recorded fallback turns a missing encoder-boundary report into Info; otherwise it
        // is a Warning.
        if (contract == null)
        {
            if (decision?.UsedCurrentRendererFallback == true)
            {
                items.Add(GpuProductionAuditItem.Info(
                    "Native-E",
                    "Native GPU NV12 Encoder Boundary was not evaluated because an earlier Native category selected fallback.",
                    decision.FallbackReason));
                return;
            }

            items.Add(GpuProductionAuditItem.Warning(
                "Native-E",
                "Native GPU was requested but no encoder boundary contract report was recorded.",
                "NativeGpuEncoderBoundaryContract is missing from RenderJob diagnostics.",
                "A Native executor must implement INativeGpuEncoderBoundaryProvider before final encoder handoff may become native main."));
            return;
        }

        // Ready, then fallback, then not ready. The final Warning is reached only when the
        // contract exists, is not ready, and no current-renderer fallback was recorded.
        if (contract.CanRunNativeMain)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-E",
                "Native GPU NV12 Encoder Boundary contract is ready.",
                contract.BuildSummary()));
            return;
        }

        if (decision?.UsedCurrentRendererFallback == true)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-E",
                "Native GPU NV12 Encoder Boundary blocked unsafe native execution and used explicit fallback.",
                contract.BuildSummary()));
            return;
        }

        items.Add(GpuProductionAuditItem.Warning(
            "Native-E",
            "Native GPU NV12 Encoder Boundary contract is available but not ready.",
            contract.BuildSummary(),
            "Do not allow Native main until hardware encode and encoder-compatible GPU NV12 surfaces are available."));
    }

    /// <summary>
    /// Beat Card contract check for "Native-F". It has no settings switch, so the first gate is
    /// whether native GPU was requested.
    /// </summary>
    private static void AddNativeCategoryF(List<GpuProductionAuditItem> items, RenderJob? job)
    {
        var contract = job?.NativeGpuBeatCardMainPathContract;
        var decision = job?.NativeGpuPipelineDecision;
        bool requested = IsNativeGpuRequested(job);
        // Required comes from either source. For example, the job flag false with a contract whose
        // ContractRequired is true gives required=true. A null contract with the job flag false
        // gives false.
        bool required = job?.NativeGpuBeatCardMainPathRequired == true || contract?.ContractRequired == true;

        if (!requested)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-F",
                "Native Beat Card main path is armed but Native GPU is disabled."));
            return;
        }

        // Neither required nor recorded means this job does not use the Beat Card path, reported
        // as Info.
        if (!required && contract == null)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-F",
                "This render did not require the Beat Card native main path contract."));
            return;
        }

        // Reached only when the job flag demands the contract but none was recorded, because the
        // previous branch caught the case of no requirement and no contract.
        if (contract == null)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-F",
                "Beat Card Native GPU was requested but no Category-F report was recorded.",
                "NativeGpuBeatCardMainPathContract is missing from RenderJob diagnostics.",
                "Route Beat Card jobs through NativeGpuPipelineFoundationRouter and an executor implementing INativeGpuBeatCardMainPathProvider."));
            return;
        }

        // A recorded contract that does not itself require the path is Info, even if the job flag
        // demanded it, because only the contract's own flag is tested here.
        if (!contract.ContractRequired)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-F",
                "Category-F Beat Card native main path was not required for this job.",
                contract.BuildSummary()));
            return;
        }

        // Ready passes. Not ready passes only with a recorded current-renderer fallback, and
        // otherwise the result is a Warning.
        if (contract.CanRunNativeMain)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-F",
                "Beat Card native main path contract is ready.",
                contract.BuildSummary()));
            return;
        }

        if (decision?.UsedCurrentRendererFallback == true)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-F",
                "Beat Card native main path blocked unsafe native execution and used explicit fallback.",
                contract.BuildSummary()));
            return;
        }

        items.Add(GpuProductionAuditItem.Warning(
            "Native-F",
            "Beat Card native main path is available but not ready.",
            contract.BuildSummary(),
            "Do not allow Native main for Beat Card until variants, HeroFX binding, clip segment offsets and preview/final parity are proven."));
    }

    /// <summary>
    /// Walks three staged final-output gates, Core, Encoder/MP4 Bridge and Production Closure, and
    /// then runtime validation. Each stage that passes adds a Pass and moves on. The first disabled
    /// or blocked stage adds its Fail or Warning and returns. For example, a ready core with the
    /// bridge disabled gives Pass for core, Fail for the bridge, and nothing further.
    /// </summary>
    private static void AddNativeFinalOutputCore(List<GpuProductionAuditItem> items, RenderJob? job)
    {
        var settings = job?.OutputSettings;
        var contract = job?.NativeGpuFinalOutputBackendContract;
        bool requested = IsNativeGpuRequested(job);
        // All four stage switches are treated as enabled when settings are missing. The bridge,
        // closure and assembler switches are read only once the earlier stages pass.
        bool coreEnabled = settings?.EnableNativeGpuFinalOutputBackendCore ?? true;
        bool bridgeEnabled = settings?.EnableNativeGpuFinalOutputEncoderMp4Bridge ?? true;
        bool productionEnabled = settings?.EnableNativeGpuFinalOutputProductionClosure ?? true;
        bool currentAssemblerEnabled = settings?.EnableNativeGpuFinalOutputCurrentAssemblerBridge ?? true;

        // The core switch is checked before the requested test, so disabling the core is a Fail
        // even when native GPU is not requested.
        if (!coreEnabled)
        {
            items.Add(GpuProductionAuditItem.Fail(
                "Native-FinalOutput-Core",
                "Native FinalOutputBackend Core is disabled.",
                "EnableNativeGpuFinalOutputBackendCore=false.",
                "Wave 1 must stay enabled; otherwise the native renderer has no final output truth to hand to the encoder bridge."));
            return;
        }

        if (!requested)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-FinalOutput-Core",
                "Native FinalOutputBackend Core is armed but Native GPU is disabled."));
            return;
        }

        if (contract == null)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-FinalOutput-Core",
                "Native GPU was requested but no FinalOutputBackend report was recorded.",
                "NativeGpuFinalOutputBackendContract is missing from RenderJob diagnostics.",
                "The Native executor must implement INativeGpuFinalOutputBackendProvider and the router must evaluate it before Category J."));
            return;
        }

        // The core must be ready and must also allow continuing to the encoder bridge. Either flag
        // being false blocks every later stage with a Warning.
        if (!contract.FinalOutputCoreReady || !contract.CanContinueToEncoderBridge)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-FinalOutput-Core",
                "Native FinalOutputBackend Core is present but blocked.",
                contract.BuildSummary(),
                "Fix the final output frame plan/timing/surface queue before using the encoder bridge."));
            return;
        }

        items.Add(GpuProductionAuditItem.Pass(
            "Native-FinalOutput-Core",
            "Native FinalOutputBackend Wave 1 Core is ready.",
            contract.BuildSummary()));

        if (!bridgeEnabled)
        {
            items.Add(GpuProductionAuditItem.Fail(
                "Native-FinalOutput-EncoderBridge",
                "Native FinalOutputBackend Encoder/MP4 Bridge is disabled.",
                "EnableNativeGpuFinalOutputEncoderMp4Bridge=false.",
                "Wave 2 must stay enabled; otherwise Native output can never hand frames to MP4."));
            return;
        }

        // The bridge passes only when it is ready and can continue to production closure.
        // Otherwise the Warning returns before the closure switches are examined.
        if (contract.EncoderBridgeReady && contract.CanContinueToProductionClosure)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-FinalOutput-EncoderBridge",
                "Native FinalOutputBackend Wave 2 Encoder/MP4 Bridge is ready.",
                contract.BuildSummary()));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-FinalOutput-EncoderBridge",
                "Native FinalOutputBackend Encoder/MP4 Bridge is not ready yet.",
                contract.BuildSummary(),
                "Fix hardware encoder, NV12 handoff, rawvideo bridge, audio mux or output validation proof before Wave 3 promotion."));
            return;
        }


        // Either closure switch being off is a Fail, and the detail prints both values. For
        // example, production on and assembler off gives "...ProductionClosure=True;
        // ...CurrentAssemblerBridge=False".
        if (!productionEnabled || !currentAssemblerEnabled)
        {
            items.Add(GpuProductionAuditItem.Fail(
                "Native-FinalOutput-ProductionClosure",
                "Native FinalOutputBackend Wave 3 Production Closure is disabled.",
                $"EnableNativeGpuFinalOutputProductionClosure={productionEnabled}; EnableNativeGpuFinalOutputCurrentAssemblerBridge={currentAssemblerEnabled}.",
                "Wave 3 must stay enabled so Native can become the main orchestrator and produce testable MP4 output."));
            return;
        }

        // Both closure flags are required. A partial closure stops at this Warning, so runtime
        // validation is reported only after a closure Pass.
        if (contract.ProductionClosureReady && contract.CompleteNativeOutputReady)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-FinalOutput-ProductionClosure",
                "Native FinalOutputBackend Wave 3 Production Closure is ready.",
                contract.BuildSummary()));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-FinalOutput-ProductionClosure",
                "Native FinalOutputBackend Wave 3 Production Closure is not ready yet.",
                contract.BuildSummary(),
                "The Native router will not select main until production closure is ready."));
            return;
        }

        // The last stage passes only when the current assembler bridge was used and its output was
        // validated. Otherwise it is Info rather than Warning, since validation is filled in later
        // by the assembler bridge.
        if (contract.CurrentAssemblerBridgeUsed && contract.RuntimeOutputValidated)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-FinalOutput-RuntimeValidation",
                "Native CurrentAssemblerBridge produced and validated the final MP4 artifact.",
                contract.BuildSummary()));
        }
        else
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-FinalOutput-RuntimeValidation",
                "Native production closure is armed; runtime output validation will be filled after the final assembler bridge runs.",
                contract.BuildSummary()));
        }
    }

    /// <summary>
    /// Story/VideoStory adoption check for "Native-G". It uses the same ladder as Native-F:
    /// requested, required-or-recorded, missing contract, contract not required, ready, fallback,
    /// not ready.
    /// </summary>
    private static void AddNativeCategoryG(List<GpuProductionAuditItem> items, RenderJob? job)
    {
        var contract = job?.NativeGpuStoryVideoAdoptionContract;
        var decision = job?.NativeGpuPipelineDecision;
        bool requested = IsNativeGpuRequested(job);
        // Required is true when either the job flag or the recorded contract's own flag is set. A
        // null contract contributes false.
        bool required = job?.NativeGpuStoryVideoAdoptionRequired == true || contract?.ContractRequired == true;

        if (!requested)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-G",
                "Native Story/VideoStory adoption is armed but Native GPU is disabled."));
            return;
        }

        if (!required && contract == null)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-G",
                "This render did not require the Story/VideoStory native adoption contract."));
            return;
        }

        if (contract == null)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-G",
                "Story/VideoStory Native GPU was requested but no Category-G report was recorded.",
                "NativeGpuStoryVideoAdoptionContract is missing from RenderJob diagnostics.",
                "Route Story/VideoStory jobs through NativeGpuPipelineFoundationRouter and an executor implementing INativeGpuStoryVideoAdoptionProvider."));
            return;
        }

        // A recorded contract that does not mark itself required gives Info with its summary, even
        // when the job flag was set.
        if (!contract.ContractRequired)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-G",
                "Category-G Story/VideoStory native adoption was not required for this job.",
                contract.BuildSummary()));
            return;
        }

        // Ready passes. Not ready passes only with a recorded current-renderer fallback, and
        // otherwise the result is a Warning.
        if (contract.CanRunNativeMain)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-G",
                "Story/VideoStory native adoption contract is ready.",
                contract.BuildSummary()));
            return;
        }

        if (decision?.UsedCurrentRendererFallback == true)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-G",
                "Story/VideoStory native adoption blocked unsafe native execution and used explicit fallback.",
                contract.BuildSummary()));
            return;
        }

        items.Add(GpuProductionAuditItem.Warning(
            "Native-G",
            "Story/VideoStory native adoption is available but not ready.",
            contract.BuildSummary(),
            "Do not allow Native main for Story/VideoStory until Hook timing, SD effect ownership, source offsets, audio and preview/final parity are proven."));
    }

    /// <summary>
    /// HeroFX Pro contract check for "Native-H", with the same ladder as Native-F and Native-G and
    /// no settings switch.
    /// </summary>
    private static void AddNativeCategoryH(List<GpuProductionAuditItem> items, RenderJob? job)
    {
        var contract = job?.NativeGpuHeroFxProContract;
        var decision = job?.NativeGpuPipelineDecision;
        bool requested = IsNativeGpuRequested(job);
        // As in F and G, required combines the job flag and the contract's own ContractRequired
        // flag.
        bool required = job?.NativeGpuHeroFxProRequired == true || contract?.ContractRequired == true;

        if (!requested)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-H",
                "Native HeroFX Pro is armed but Native GPU is disabled."));
            return;
        }

        if (!required && contract == null)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-H",
                "This render did not require the HeroFX Pro native contract."));
            return;
        }

        // Reached only when the job flag requires the contract and none was recorded, which is a
        // Warning.
        if (contract == null)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-H",
                "HeroFX Pro Native GPU was requested but no Category-H report was recorded.",
                "NativeGpuHeroFxProContract is missing from RenderJob diagnostics.",
                "Route HeroFX-capable jobs through NativeGpuPipelineFoundationRouter and an executor implementing INativeGpuHeroFxProProvider."));
            return;
        }

        if (!contract.ContractRequired)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-H",
                "Category-H HeroFX Pro contract was not required for this job.",
                contract.BuildSummary()));
            return;
        }

        // Ready, then fallback, then not ready, each adding exactly one item and returning.
        if (contract.CanRunNativeMain)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-H",
                "HeroFX Pro native contract is ready.",
                contract.BuildSummary()));
            return;
        }

        if (decision?.UsedCurrentRendererFallback == true)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-H",
                "HeroFX Pro native contract blocked unsafe native execution and used explicit fallback.",
                contract.BuildSummary()));
            return;
        }

        items.Add(GpuProductionAuditItem.Warning(
            "Native-H",
            "HeroFX Pro native contract is available but not ready.",
            contract.BuildSummary(),
            "Do not allow Native main for HeroFX Pro until temporal trails, particles/ribbons, anchors, masks, recipe binding, quality presets and GPU cost budgets are proven."));
    }

    /// <summary>
    /// Preview-system check for "Native-I". It combines a settings switch tested first, the
    /// requested gate, the required-or-recorded gate, and the fallback-aware handling of a missing
    /// contract used by Native-D and E.
    /// </summary>
    private static void AddNativeCategoryI(List<GpuProductionAuditItem> items, RenderJob? job)
    {
        var settings = job?.OutputSettings;
        var contract = job?.NativeGpuPreviewSystemContract;
        var decision = job?.NativeGpuPipelineDecision;
        bool requested = IsNativeGpuRequested(job);
        // Required comes from the job's preview flag or the contract's own flag. With neither set
        // and no contract, the render is treated as a non-preview job.
        bool required = job?.NativeGpuPreviewSystemRequired == true || contract?.ContractRequired == true;
        bool contractEnabled = settings?.EnableNativeGpuPreviewSystem ?? true;

        if (!contractEnabled)
        {
            items.Add(GpuProductionAuditItem.Fail(
                "Native-I",
                "Native GPU Preview System is disabled.",
                "EnableNativeGpuPreviewSystem=false.",
                "Category I must stay enabled before preview jobs can use the Native GPU main path."));
            return;
        }

        if (!requested)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-I",
                "Native GPU Preview System is armed but Native GPU is disabled."));
            return;
        }

        if (!required && contract == null)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-I",
                "Native GPU Preview System is not required for this non-preview render job."));
            return;
        }

        // Missing contract on a required preview job: Info with FallbackReason when fallback was
        // already chosen, and Warning otherwise.
        if (contract == null)
        {
            if (decision?.UsedCurrentRendererFallback == true)
            {
                items.Add(GpuProductionAuditItem.Info(
                    "Native-I",
                    "Native GPU Preview System was not evaluated because an earlier Native category selected fallback.",
                    decision.FallbackReason));
                return;
            }

            items.Add(GpuProductionAuditItem.Warning(
                "Native-I",
                "Native GPU was requested for a preview job but no Preview System contract report was recorded.",
                "NativeGpuPreviewSystemContract is missing from RenderJob diagnostics.",
                "A Native executor must implement INativeGpuPreviewSystemProvider for preview/scrub jobs."));
            return;
        }

        // Ready passes. Not ready passes only with a recorded current-renderer fallback, and
        // otherwise the result is a Warning.
        if (contract.CanRunNativeMain)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-I",
                "Native GPU Preview System contract is ready.",
                contract.BuildSummary()));
            return;
        }

        if (decision?.UsedCurrentRendererFallback == true)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-I",
                "Native GPU Preview System blocked unsafe native preview execution and used explicit fallback.",
                contract.BuildSummary()));
            return;
        }

        items.Add(GpuProductionAuditItem.Warning(
            "Native-I",
            "Native GPU Preview System contract is available but not ready.",
            contract.BuildSummary(),
            "Do not allow Native preview main until live cache, changed-range rerender, scrub-friendly surface path and preview/final parity are proven."));
    }

    /// <summary>
    /// Final audit closure check for "Native-J". Its outcomes differ from the other Native
    /// categories: a missing contract after fallback is Pass, not Info, and a ready-for-fallback
    /// closure is only a Warning.
    /// </summary>
    private static void AddNativeCategoryJ(List<GpuProductionAuditItem> items, RenderJob? job)
    {
        var settings = job?.OutputSettings;
        var contract = job?.NativeGpuFinalAuditContract;
        var decision = job?.NativeGpuPipelineDecision;
        bool requested = IsNativeGpuRequested(job);
        bool contractEnabled = settings?.EnableNativeGpuFinalAuditClosure ?? true;

        if (!contractEnabled)
        {
            items.Add(GpuProductionAuditItem.Fail(
                "Native-J",
                "Native GPU final fallback/audit closure is disabled.",
                "EnableNativeGpuFinalAuditClosure=false.",
                "Category J must stay enabled so native main/fallback selection is never silent."));
            return;
        }

        if (!requested)
        {
            items.Add(GpuProductionAuditItem.Info(
                "Native-J",
                "Native GPU final fallback/audit closure is armed but Native GPU is disabled."));
            return;
        }

        // With no contract, a recorded current-renderer fallback is accepted as Pass carrying
        // FallbackReason. Without that fallback it is a Warning.
        if (contract == null)
        {
            if (decision?.UsedCurrentRendererFallback == true)
            {
                items.Add(GpuProductionAuditItem.Pass(
                    "Native-J",
                    "Native GPU used explicit fallback before final audit evaluation.",
                    decision.FallbackReason));
                return;
            }

            items.Add(GpuProductionAuditItem.Warning(
                "Native-J",
                "Native GPU was requested but no final fallback/audit contract report was recorded.",
                "NativeGpuFinalAuditContract is missing from RenderJob diagnostics.",
                "A Native executor must implement INativeGpuFinalAuditProvider and the router must evaluate Category J after A-I."));
            return;
        }

        // Pass requires closure ready and native main runnable together.
        if (contract.FinalClosureReady && contract.CanRunNativeMain)
        {
            items.Add(GpuProductionAuditItem.Pass(
                "Native-J",
                "Native GPU final audit closure selected native main.",
                contract.BuildSummary()));
            return;
        }

        // Closure ready but only fallback ready gives a Warning. This branch is checked before the
        // decision's fallback flag, so it wins when both hold.
        if (contract.FinalClosureReady && contract.ExplicitFallbackReady)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-J",
                "Native GPU final audit closure is safe, but native final output is still missing.",
                contract.BuildSummary(),
                "This is production-safe fallback, not the finished Native GPU main path. Implement NativeFinalOutputBackend before marking the GPU takeover goal complete."));
            return;
        }

        // Closure not ready with a recorded fallback is a Warning. Closure not ready without
        // fallback falls through to the Fail below, which is the only Fail in this category
        // besides the disabled setting.
        if (decision?.UsedCurrentRendererFallback == true)
        {
            items.Add(GpuProductionAuditItem.Warning(
                "Native-J",
                "Native GPU final audit closure was blocked and used fallback.",
                contract.BuildSummary(),
                "Fix the Category-J errors before calling the native/fallback closure production-safe."));
            return;
        }

        items.Add(GpuProductionAuditItem.Fail(
            "Native-J",
            "Native GPU final fallback/audit closure is not ready.",
            contract.BuildSummary(),
            "Keep AllowNativeGpuPipelineFallback=true and fix audit export, A-I contract chain or no-silent-fallback proof."));
    }

    /// <summary>
    /// Decides whether native GPU was requested, for every Native check. A null job gives false. A
    /// recorded decision's NativeRequested takes priority over runtime settings, which are resolved
    /// only when no decision exists. The same job can therefore read as requested or not depending
    /// on whether the router has already recorded a decision.
    /// </summary>
    private static bool IsNativeGpuRequested(RenderJob? job)
    {
        if (job == null) return false;
        if (job.NativeGpuPipelineDecision != null)
        {
            return job.NativeGpuPipelineDecision.NativeRequested;
        }
        return RalmeDor.Core.RenderEngineV2.NativeGpu.NativeGpuPipelineRuntimeSettings.Resolve(job).Enabled;
    }
}
