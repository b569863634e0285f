/*
 * Records how one render job's renderer was chosen (native GPU main, fallback to the current
 * renderer, disabled, or failed with no fallback), along with per-category contract readiness,
 * summaries and reasons. Every static factory calls the private Create to fill the job identity
 * and flag fields, then sets the fields for its own path. MarkRuntimeFallback then changes an
 * existing decision in place when native execution fails. Fallback derives each category's
 * readiness from whether its summary begins with "READY", while NativeMain marks every category
 * ready whatever its summary says. Category A is set ready by Create and nothing here clears it.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu;

public sealed class NativeGpuPipelineDecision
{
    /// <summary>
    /// Set by the initializer when the object is built; Create does not override it, so it is the
    /// moment the factory ran.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public Guid JobId { get; set; }
    public string JobName { get; set; } = string.Empty;
    public string CardKind { get; set; } = string.Empty;
    public NativeGpuPipelineDecisionKind Kind { get; set; }
    public bool GlobalFlagEnabled { get; set; }
    public bool JobFlagEnabled { get; set; }
    /// <summary>
    /// Derived in Create as the OR of the two flags above, e.g. global false and job true gives
    /// true.
    /// </summary>
    public bool NativeRequested { get; set; }
    public bool NativeMainSelected { get; set; }
    public bool UsedCurrentRendererFallback { get; set; }
    /// <summary>
    /// The default only matters for objects built outside the factories, since each factory passes
    /// an explicit value and FailedNoFallback always passes false.
    /// </summary>
    public bool FallbackAllowed { get; set; } = true;
    public bool CategoryAFoundationReady { get; set; }
    public bool CategoryBSurfaceContractReady { get; set; }
    /// <summary>
    /// Neither Fallback nor NativeMain assigns this, so it stays true on every factory-built
    /// decision. Category J's Required flag is set from a parameter that also defaults to true.
    /// </summary>
    public bool CategoryBSurfaceContractRequired { get; set; } = true;
    public string CategoryBSurfaceContractSummary { get; set; } = string.Empty;
    public bool CategoryCVideoDecodeContractReady { get; set; }
    public bool CategoryCVideoDecodeContractRequired { get; set; }
    public string CategoryCVideoDecodeContractSummary { get; set; } = string.Empty;
    public bool CategoryDEffectGraphContractReady { get; set; }
    public bool CategoryDEffectGraphContractRequired { get; set; }
    public string CategoryDEffectGraphContractSummary { get; set; } = string.Empty;
    public bool CategoryEEncoderBoundaryContractReady { get; set; }
    public bool CategoryEEncoderBoundaryContractRequired { get; set; }
    public string CategoryEEncoderBoundaryContractSummary { get; set; } = string.Empty;
    public bool CategoryFBeatCardMainPathContractReady { get; set; }
    public bool CategoryFBeatCardMainPathContractRequired { get; set; }
    public string CategoryFBeatCardMainPathContractSummary { get; set; } = string.Empty;
    public bool CategoryGStoryVideoAdoptionContractReady { get; set; }
    public bool CategoryGStoryVideoAdoptionContractRequired { get; set; }
    public string CategoryGStoryVideoAdoptionContractSummary { get; set; } = string.Empty;
    public bool CategoryHHeroFxProContractReady { get; set; }
    public bool CategoryHHeroFxProContractRequired { get; set; }
    public string CategoryHHeroFxProContractSummary { get; set; } = string.Empty;
    public bool CategoryIPreviewSystemContractReady { get; set; }
    public bool CategoryIPreviewSystemContractRequired { get; set; }
    public string CategoryIPreviewSystemContractSummary { get; set; } = string.Empty;
    public bool CategoryJFinalAuditContractReady { get; set; }
    public bool CategoryJFinalAuditContractRequired { get; set; } = true;
    public string CategoryJFinalAuditContractSummary { get; set; } = string.Empty;
    /// <summary>
    /// Passed through from the caller; Fallback defaults it to false and NativeMain forces it to
    /// true.
    /// </summary>
    public bool NativeExecutorCanRenderCompleteOutput { get; set; }
    /// <summary>
    /// The ready and pending category lists are stored exactly as given and are never computed from
    /// the per-category flags.
    /// </summary>
    public string NativeExecutorReadyCategories { get; set; } = string.Empty;
    public string NativeExecutorPendingCategories { get; set; } = string.Empty;
    public bool ExecutorRegistered { get; set; }
    public string ExecutorName { get; set; } = string.Empty;
    /// <summary>
    /// Takes one of "CurrentRenderGraphMain", "CurrentRenderGraphFallback", "NativeGpuPipelineMain"
    /// or "None", depending on the factory, or is rewritten by MarkRuntimeFallback.
    /// </summary>
    public string SelectedPath { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string FallbackReason { get; set; } = string.Empty;
    /// <summary>
    /// Only MarkRuntimeFallback sets this, so it stays empty unless a failure happened after
    /// selection.
    /// </summary>
    public string RuntimeFailure { get; set; } = string.Empty;

    /// <summary>
    /// Reads both flags from the resolved runtime settings rather than taking them from the caller.
    /// A non-blank hard gate reason replaces the default message after trimming.
    /// </summary>
    public static NativeGpuPipelineDecision Disabled(RenderJob job, bool fallbackAllowed)
    {
        var settings = NativeGpuPipelineRuntimeSettings.Resolve(job);
        return Create(
            job,
            settings.GlobalFlagEnabled,
            settings.JobFlagEnabled,
            fallbackAllowed,
            NativeGpuPipelineDecisionKind.DisabledCurrentRendererMain,
            "CurrentRenderGraphMain",
            string.IsNullOrWhiteSpace(settings.HardGateReason)
                ? "EnableNativeGpuPipeline is false. Current hybrid renderer remains the main renderer."
                : settings.HardGateReason.Trim());
    }

    /// <summary>
    /// Builds a fallback decision. The same reason goes into both Reason (via Create) and
    /// FallbackReason.
    /// </summary>
    public static NativeGpuPipelineDecision Fallback(
        RenderJob job,
        bool globalEnabled,
        bool jobEnabled,
        bool fallbackAllowed,
        string reason,
        string executorName = "",
        bool executorRegistered = false,
        string surfaceContractSummary = "",
        string videoDecodeContractSummary = "",
        bool videoDecodeRequired = false,
        string effectGraphContractSummary = "",
        bool effectGraphRequired = false,
        string encoderBoundaryContractSummary = "",
        bool encoderBoundaryRequired = false,
        string beatCardMainPathContractSummary = "",
        bool beatCardMainPathRequired = false,
        string storyVideoAdoptionContractSummary = "",
        bool storyVideoAdoptionRequired = false,
        string heroFxProContractSummary = "",
        bool heroFxProRequired = false,
        string previewSystemContractSummary = "",
        bool previewSystemRequired = false,
        string finalAuditContractSummary = "",
        bool finalAuditRequired = true,
        bool executorCanRenderCompleteOutput = false,
        string readyCategories = "",
        string pendingCategories = "")
    {
        var decision = Create(
            job,
            globalEnabled,
            jobEnabled,
            fallbackAllowed,
            NativeGpuPipelineDecisionKind.FallbackToCurrentRenderer,
            "CurrentRenderGraphFallback",
            reason);
        decision.UsedCurrentRendererFallback = true;
        // Each string input is null-coalesced to empty so later readers never see null.
        decision.ExecutorName = executorName ?? string.Empty;
        decision.ExecutorRegistered = executorRegistered;
        decision.FallbackReason = reason ?? string.Empty;
        decision.CategoryBSurfaceContractSummary = surfaceContractSummary ?? string.Empty;
        // Readiness is tested on the raw parameter, not the coalesced value. For example, "ready:
        // ok" gives true because the match ignores case, null gives false, and "  READY" gives
        // false because leading spaces are not trimmed.
        decision.CategoryBSurfaceContractReady = StartsReady(surfaceContractSummary);
        decision.CategoryCVideoDecodeContractSummary = videoDecodeContractSummary ?? string.Empty;
        // Required flags are copied straight from the caller and are independent of readiness, so
        // a category can be required yet not ready.
        decision.CategoryCVideoDecodeContractRequired = videoDecodeRequired;
        decision.CategoryCVideoDecodeContractReady = StartsReady(videoDecodeContractSummary);
        decision.CategoryDEffectGraphContractSummary = effectGraphContractSummary ?? string.Empty;
        decision.CategoryDEffectGraphContractRequired = effectGraphRequired;
        decision.CategoryDEffectGraphContractReady = StartsReady(effectGraphContractSummary);
        decision.CategoryEEncoderBoundaryContractSummary = encoderBoundaryContractSummary ?? string.Empty;
        decision.CategoryEEncoderBoundaryContractRequired = encoderBoundaryRequired;
        decision.CategoryEEncoderBoundaryContractReady = StartsReady(encoderBoundaryContractSummary);
        decision.CategoryFBeatCardMainPathContractSummary = beatCardMainPathContractSummary ?? string.Empty;
        decision.CategoryFBeatCardMainPathContractRequired = beatCardMainPathRequired;
        decision.CategoryFBeatCardMainPathContractReady = StartsReady(beatCardMainPathContractSummary);
        decision.CategoryGStoryVideoAdoptionContractSummary = storyVideoAdoptionContractSummary ?? string.Empty;
        decision.CategoryGStoryVideoAdoptionContractRequired = storyVideoAdoptionRequired;
        decision.CategoryGStoryVideoAdoptionContractReady = StartsReady(storyVideoAdoptionContractSummary);
        decision.CategoryHHeroFxProContractSummary = heroFxProContractSummary ?? string.Empty;
        decision.CategoryHHeroFxProContractRequired = heroFxProRequired;
        decision.CategoryHHeroFxProContractReady = StartsReady(heroFxProContractSummary);
        decision.CategoryIPreviewSystemContractSummary = previewSystemContractSummary ?? string.Empty;
        decision.CategoryIPreviewSystemContractRequired = previewSystemRequired;
        decision.CategoryIPreviewSystemContractReady = StartsReady(previewSystemContractSummary);
        decision.CategoryJFinalAuditContractSummary = finalAuditContractSummary ?? string.Empty;
        decision.CategoryJFinalAuditContractRequired = finalAuditRequired;
        decision.CategoryJFinalAuditContractReady = StartsReady(finalAuditContractSummary);
        // This flag comes from the caller and is not derived from the category flags set above.
        decision.NativeExecutorCanRenderCompleteOutput = executorCanRenderCompleteOutput;
        decision.NativeExecutorReadyCategories = readyCategories ?? string.Empty;
        decision.NativeExecutorPendingCategories = pendingCategories ?? string.Empty;
        return decision;
    }

    /// <summary>
    /// Builds the native-main decision. Every category B–J is forced ready and the summaries are
    /// kept only as text, so a summary without a "READY" prefix does not lower readiness here.
    /// </summary>
    public static NativeGpuPipelineDecision NativeMain(
        RenderJob job,
        bool globalEnabled,
        bool jobEnabled,
        bool fallbackAllowed,
        string executorName,
        string surfaceContractSummary = "",
        string videoDecodeContractSummary = "",
        bool videoDecodeRequired = false,
        string effectGraphContractSummary = "",
        bool effectGraphRequired = false,
        string encoderBoundaryContractSummary = "",
        bool encoderBoundaryRequired = false,
        string beatCardMainPathContractSummary = "",
        bool beatCardMainPathRequired = false,
        string storyVideoAdoptionContractSummary = "",
        bool storyVideoAdoptionRequired = false,
        string heroFxProContractSummary = "",
        bool heroFxProRequired = false,
        string previewSystemContractSummary = "",
        bool previewSystemRequired = false,
        string finalAuditContractSummary = "",
        bool finalAuditRequired = true,
        string readyCategories = "",
        string pendingCategories = "")
    {
        var decision = Create(
            job,
            globalEnabled,
            jobEnabled,
            fallbackAllowed,
            NativeGpuPipelineDecisionKind.NativeMainSelected,
            "NativeGpuPipelineMain",
            "Native GPU Pipeline executor accepted this render job.");
        decision.NativeMainSelected = true;
        // Forced true because this path assumes an executor accepted the job; no registry lookup
        // is done here.
        decision.ExecutorRegistered = true;
        decision.ExecutorName = executorName ?? string.Empty;
        decision.CategoryBSurfaceContractReady = true;
        decision.CategoryBSurfaceContractSummary = surfaceContractSummary ?? string.Empty;
        decision.CategoryCVideoDecodeContractReady = true;
        decision.CategoryCVideoDecodeContractRequired = videoDecodeRequired;
        decision.CategoryCVideoDecodeContractSummary = videoDecodeContractSummary ?? string.Empty;
        decision.CategoryDEffectGraphContractReady = true;
        decision.CategoryDEffectGraphContractRequired = effectGraphRequired;
        decision.CategoryDEffectGraphContractSummary = effectGraphContractSummary ?? string.Empty;
        decision.CategoryEEncoderBoundaryContractReady = true;
        decision.CategoryEEncoderBoundaryContractRequired = encoderBoundaryRequired;
        decision.CategoryEEncoderBoundaryContractSummary = encoderBoundaryContractSummary ?? string.Empty;
        decision.CategoryFBeatCardMainPathContractReady = true;
        decision.CategoryFBeatCardMainPathContractRequired = beatCardMainPathRequired;
        decision.CategoryFBeatCardMainPathContractSummary = beatCardMainPathContractSummary ?? string.Empty;
        decision.CategoryGStoryVideoAdoptionContractReady = true;
        decision.CategoryGStoryVideoAdoptionContractRequired = storyVideoAdoptionRequired;
        decision.CategoryGStoryVideoAdoptionContractSummary = storyVideoAdoptionContractSummary ?? string.Empty;
        decision.CategoryHHeroFxProContractReady = true;
        decision.CategoryHHeroFxProContractRequired = heroFxProRequired;
        decision.CategoryHHeroFxProContractSummary = heroFxProContractSummary ?? string.Empty;
        decision.CategoryIPreviewSystemContractReady = true;
        decision.CategoryIPreviewSystemContractRequired = previewSystemRequired;
        decision.CategoryIPreviewSystemContractSummary = previewSystemContractSummary ?? string.Empty;
        decision.CategoryJFinalAuditContractReady = true;
        decision.CategoryJFinalAuditContractRequired = finalAuditRequired;
        decision.CategoryJFinalAuditContractSummary = finalAuditContractSummary ?? string.Empty;
        // Forced true here, and MarkRuntimeFallback leaves it unchanged if the run later fails.
        decision.NativeExecutorCanRenderCompleteOutput = true;
        decision.NativeExecutorReadyCategories = readyCategories ?? string.Empty;
        decision.NativeExecutorPendingCategories = pendingCategories ?? string.Empty;
        return decision;
    }

    /// <summary>
    /// Fixes FallbackAllowed to false and SelectedPath to "None". It sets no executor or category
    /// fields, so readiness for B–J stays false and the summaries stay empty.
    /// </summary>
    public static NativeGpuPipelineDecision FailedNoFallback(
        RenderJob job,
        bool globalEnabled,
        bool jobEnabled,
        string reason)
    {
        return Create(
            job,
            globalEnabled,
            jobEnabled,
            false,
            NativeGpuPipelineDecisionKind.FailedNoFallbackAllowed,
            "None",
            reason);
    }

    /// <summary>
    /// Converts a decision, typically a native-main one, into a fallback after execution fails.
    /// Readiness for B–J is cleared, but the summaries, Required flags, executor fields,
    /// NativeExecutorCanRenderCompleteOutput and the original Reason are kept. FallbackAllowed is
    /// not checked here.
    /// </summary>
    public void MarkRuntimeFallback(string reason)
    {
        Kind = NativeGpuPipelineDecisionKind.FallbackToCurrentRenderer;
        NativeMainSelected = false;
        UsedCurrentRendererFallback = true;
        SelectedPath = "CurrentRenderGraphFallback";
        // Stores the reason untrimmed, while FallbackReason below is trimmed. For example, "
        // timeout " is kept as is here but becomes "timeout" in FallbackReason. A blank reason
        // leaves this field empty and puts the default message in FallbackReason.
        RuntimeFailure = reason ?? string.Empty;
        CategoryBSurfaceContractReady = false;
        CategoryCVideoDecodeContractReady = false;
        CategoryDEffectGraphContractReady = false;
        CategoryEEncoderBoundaryContractReady = false;
        CategoryFBeatCardMainPathContractReady = false;
        CategoryGStoryVideoAdoptionContractReady = false;
        CategoryHHeroFxProContractReady = false;
        CategoryIPreviewSystemContractReady = false;
        CategoryJFinalAuditContractReady = false;
        FallbackReason = string.IsNullOrWhiteSpace(reason)
            ? "Native GPU Pipeline failed during execution and fallback was allowed."
            : reason.Trim();
    }

    /// <summary>
    /// Shared construction step for every factory. A null job yields Guid.Empty and empty name and
    /// card kind instead of throwing.
    /// </summary>
    private static NativeGpuPipelineDecision Create(
        RenderJob job,
        bool globalEnabled,
        bool jobEnabled,
        bool fallbackAllowed,
        NativeGpuPipelineDecisionKind kind,
        string selectedPath,
        string reason)
    {
        return new NativeGpuPipelineDecision
        {
            JobId = job?.JobId ?? Guid.Empty,
            JobName = job?.Name ?? string.Empty,
            CardKind = job?.CardKind.ToString() ?? string.Empty,
            Kind = kind,
            GlobalFlagEnabled = globalEnabled,
            JobFlagEnabled = jobEnabled,
            NativeRequested = globalEnabled || jobEnabled,
            FallbackAllowed = fallbackAllowed,
            CategoryAFoundationReady = true,
            SelectedPath = selectedPath ?? string.Empty,
            Reason = reason ?? string.Empty
        };
    }

    /// <summary>
    /// A summary counts as ready only when it is non-blank and starts with "READY", ignoring case.
    /// </summary>
    private static bool StartsReady(string? value)
        => !string.IsNullOrWhiteSpace(value)
           && value.StartsWith("READY", StringComparison.OrdinalIgnoreCase);
}
