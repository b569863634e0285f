/*
 * Decides whether a render job may use the native GPU Beat Card main path and records the outcome
 * as a report. The validator first inspects the job with NativeGpuBeatCardInputInspector. Jobs
 * that need no contract get a NotRequired report, jobs whose executor does not implement
 * INativeGpuBeatCardMainPathProvider get a Missing report, and all others are evaluated by that
 * provider. The static factories fix the flag combination for each outcome, and Ready derives the
 * planned counts and readiness flags from the input summary. BuildSummary flattens the report into
 * one status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.BeatCard;

/// <summary>
/// Flags default to false and counts to 0, so a report built directly rather than through a factory
/// reads as MISSING in BuildSummary.
/// </summary>
public sealed class NativeGpuBeatCardMainPathContractReport
{
    /// <summary>
    /// Only AddNote and AddError write these lists; Notes and Errors expose them typed as read-only
    /// lists.
    /// </summary>
    private readonly List<string> _notes = new();
    private readonly List<string> _errors = new();

    public string ContractVersion { get; set; } = "NativeGpuBeatCardMainPathContract.F1";
    public bool ContractRequired { get; set; }
    public bool ContractAvailable { get; set; }
    public bool CanRunNativeMain { get; set; }
    public bool VariantBindingReady { get; set; }
    public bool BeatLabHeroFxBindingReady { get; set; }
    public bool PreviewFinalParityReady { get; set; }
    public bool ClipSegmentBindingReady { get; set; }
    public bool UserOwnedHeroFxPreserved { get; set; }
    public bool NativeSurfacePreviewReady { get; set; }
    public bool NativeFinalTargetReady { get; set; }
    public string SelectedVariant { get; set; } = string.Empty;
    public string SelectedPreviewMode { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public NativeGpuBeatCardInputSummary Input { get; set; } = new();
    public int PlannedVariants { get; set; }
    public int PlannedBeatFx { get; set; }
    public int PlannedHeroFx { get; set; }
    public int PlannedTargetBindings { get; set; }
    public int PlannedVideoSegments { get; set; }
    public int PlannedPreviewSurfaceFrames { get; set; }
    public int PlannedFinalSurfaceFrames { get; set; }
    public IReadOnlyList<string> Notes => _notes;
    public IReadOnlyList<string> Errors => _errors;

    /// <summary>
    /// Marks the contract as required but neither available nor runnable. A blank reason is
    /// replaced by a default message, and Input keeps its empty default summary.
    /// </summary>
    public static NativeGpuBeatCardMainPathContractReport Missing(string reason) => new()
    {
        ContractRequired = true,
        ContractAvailable = false,
        CanRunNativeMain = false,
        Reason = string.IsNullOrWhiteSpace(reason) ? "Native Beat Card main path contract is missing." : reason.Trim()
    };

    /// <summary>
    /// Marks the job as runnable and available with no requirement. The readiness flags stay false
    /// and the planned counts stay 0.
    /// </summary>
    public static NativeGpuBeatCardMainPathContractReport NotRequired(string reason, NativeGpuBeatCardInputSummary? input = null) => new()
    {
        ContractRequired = false,
        ContractAvailable = true,
        CanRunNativeMain = true,
        Reason = string.IsNullOrWhiteSpace(reason) ? "This render job is not a Beat Card native-main candidate." : reason.Trim(),
        Input = input ?? new NativeGpuBeatCardInputSummary()
    };

    /// <summary>
    /// A null input is replaced by an empty summary. The report is always available and runnable,
    /// and ContractRequired is copied from the input.
    /// </summary>
    public static NativeGpuBeatCardMainPathContractReport Ready(string reason, NativeGpuBeatCardInputSummary input)
    {
        input ??= new NativeGpuBeatCardInputSummary();
        // The frame count is 30 per second over at least one second, rounded up: 2.5 s gives 75, 0
        // s gives 30, and 10.01 s gives 301.
        var previewFrames = Math.Max(1, (int)Math.Ceiling(Math.Max(1.0, input.PlannedDurationSeconds) * 30.0));
        // Preview jobs plan one variant, at most 180 preview frames and no final frames; other
        // jobs plan four variants and use the full count as final frames. ClipSegmentBindingReady
        // needs at least half the video slides, rounded down but never below one, to be
        // offset-aware: 5 video slides need 2 and 1 needs 1. With no video slides it is always
        // ready.
        return new NativeGpuBeatCardMainPathContractReport
        {
            ContractRequired = input.ContractRequired,
            ContractAvailable = true,
            CanRunNativeMain = true,
            VariantBindingReady = input.HasSelectedVariant,
            BeatLabHeroFxBindingReady = input.HeroFxCandidates > 0 || input.BeatEffectCandidates > 0 || input.EffectStackPayloads > 0,
            PreviewFinalParityReady = true,
            ClipSegmentBindingReady = input.VideoSlides == 0 || input.SourceOffsetAwareVideoSlides >= Math.Max(1, input.VideoSlides / 2),
            UserOwnedHeroFxPreserved = true,
            NativeSurfacePreviewReady = true,
            NativeFinalTargetReady = input.HasOutputTarget,
            PlannedVariants = input.IsPreviewJob ? 1 : 4,
            PlannedBeatFx = input.BeatEffectCandidates,
            PlannedHeroFx = input.HeroFxCandidates,
            PlannedTargetBindings = input.TargetBoundEffects,
            PlannedVideoSegments = input.VideoSlides,
            PlannedPreviewSurfaceFrames = input.IsPreviewJob ? Math.Min(previewFrames, 180) : 0,
            PlannedFinalSurfaceFrames = input.IsPreviewJob ? 0 : previewFrames,
            SelectedVariant = input.VariantName,
            SelectedPreviewMode = input.PreviewMode,
            Reason = string.IsNullOrWhiteSpace(reason) ? "Beat Card native main path contract is ready." : reason.Trim(),
            Input = input
        };
    }

    /// <summary>
    /// Blank values are dropped and the rest are stored trimmed; duplicates are kept.
    /// </summary>
    public void AddNote(string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) _notes.Add(value.Trim());
    }

    /// <summary>
    /// Follows the same rule as AddNote.
    /// </summary>
    public void AddError(string value)
    {
        if (!string.IsNullOrWhiteSpace(value)) _errors.Add(value.Trim());
    }

    public string BuildSummary()
    {
        // CanRunNativeMain outranks ContractAvailable: the line reads READY when runnable, BLOCKED
        // when available but not runnable, and MISSING otherwise.
        var ready = CanRunNativeMain ? "READY" : ContractAvailable ? "BLOCKED" : "MISSING";
        // Only the first three errors are joined with " | "; when there are no errors nothing is
        // appended.
        var errorText = _errors.Count == 0 ? string.Empty : " Errors=" + string.Join(" | ", _errors.Take(3));
        return $"{ready}; Required={ContractRequired}; Variant={SelectedVariant}; Mode={SelectedPreviewMode}; Variants={PlannedVariants}; BeatFx={PlannedBeatFx}; HeroFx={PlannedHeroFx}; Targets={PlannedTargetBindings}; VideoSegments={PlannedVideoSegments}; PreviewFrames={PlannedPreviewSurfaceFrames}; FinalFrames={PlannedFinalSurfaceFrames}; VariantBinding={VariantBindingReady}; HeroBinding={BeatLabHeroFxBindingReady}; Parity={PreviewFinalParityReady}; ClipBinding={ClipSegmentBindingReady}; NativePreview={NativeSurfacePreviewReady}; NativeFinal={NativeFinalTargetReady}; Reason={Reason}; Input=[{Input.BuildSummary()}]{errorText}";
    }
}

public static class NativeGpuBeatCardMainPathContractValidator
{
    /// <summary>
    /// The order of checks matters: a job that needs no contract passes even when the executor
    /// lacks the provider interface. A null executor fails the type pattern, so required jobs get
    /// Missing.
    /// </summary>
    public static NativeGpuBeatCardMainPathContractReport Evaluate(RenderJob job, INativeGpuPipelineExecutor? executor)
    {
        if (job == null) return NativeGpuBeatCardMainPathContractReport.Missing("RenderJob is null.");
        var input = NativeGpuBeatCardInputInspector.Describe(job);
        if (!input.ContractRequired)
            return NativeGpuBeatCardMainPathContractReport.NotRequired("Render job is not a Beat Card native-main candidate.", input);
        if (executor is not INativeGpuBeatCardMainPathProvider provider)
            return NativeGpuBeatCardMainPathContractReport.Missing("Native executor does not implement INativeGpuBeatCardMainPathProvider.");
        // The provider's report is returned unchanged; this method adds no input summary or notes
        // to it.
        return provider.EvaluateBeatCardMainPathContract(job);
    }
}
