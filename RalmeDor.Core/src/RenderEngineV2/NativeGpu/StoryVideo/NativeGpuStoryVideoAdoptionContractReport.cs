/*
 * Carries the outcome of deciding whether a Story/VideoStory render job may run on the native GPU
 * main path. Three factory methods build the common shapes. Missing covers an absent contract,
 * NotRequired covers jobs outside the scope, and Ready derives readiness flags and planned counts
 * from an input summary. Callers can then append notes and errors, and BuildSummary flattens
 * everything, including the input's own summary, into one log line.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu.StoryVideo;

/// <summary>
/// Snapshot of whether a Story/VideoStory RenderJob is ready to be treated as
/// a whole-pipeline native-GPU candidate rather than only a narrow fixture.
/// </summary>
public sealed class NativeGpuStoryVideoAdoptionContractReport
{
    public string ContractVersion { get; set; } =
        "NativeGpuStoryVideoAdoptionContract.G1";

    /// <summary>
    /// Missing sets this true and NotRequired sets it false, while Ready copies it from the input
    /// summary.
    /// </summary>
    public bool ContractRequired { get; set; }

    public bool ContractAvailable { get; set; }

    /// <summary>
    /// This drives the status word in BuildSummary: when it is true the status is READY, whatever
    /// ContractAvailable says.
    /// </summary>
    public bool CanRunNativeMain { get; set; }

    public bool HookTimingOwnerPreserved { get; set; }

    public bool SceneDirectorEffectOwnerPreserved { get; set; }

    public bool RenderExecutorBoundaryPreserved { get; set; }

    public bool TimelineTruthReady { get; set; }

    public bool SlideSourceOffsetsReady { get; set; }

    public bool PreviewFinalParityReady { get; set; }

    public bool AudioTimelineReady { get; set; }

    public bool CleanBaseMotionPreserved { get; set; }

    public bool NativeSurfaceStoryFramesReady { get; set; }

    public int PlannedStorySlides { get; set; }

    public int PlannedImageSlides { get; set; }

    public int PlannedVideoSlides { get; set; }

    public int PlannedSceneDirectorEffects { get; set; }

    public int PlannedEffectStacks { get; set; }

    public int PlannedNativeStorySurfaceFrames { get; set; }

    public double PlannedDurationSeconds { get; set; }

    public string SourceMode { get; set; } = string.Empty;

    public string ContractSource { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    public NativeGpuStoryVideoAdoptionInputSummary Input { get; set; } =
        new NativeGpuStoryVideoAdoptionInputSummary();

    /// <summary>
    /// This is a read-only view of the backing list, which is filled only through AddNote. Notes
    /// are not printed by BuildSummary.
    /// </summary>
    public IReadOnlyList<string> Notes
    {
        get { return _notes; }
    }

    public IReadOnlyList<string> Errors
    {
        get { return _errors; }
    }

    /// <summary>
    /// The report cannot run natively and its contract is unavailable, so BuildSummary prints
    /// MISSING. A blank reason is replaced with a default message; any other reason is trimmed.
    /// </summary>
    public static NativeGpuStoryVideoAdoptionContractReport Missing(string reason)
    {
        return new NativeGpuStoryVideoAdoptionContractReport
        {
            ContractRequired = true,
            ContractAvailable = false,
            CanRunNativeMain = false,
            Reason = string.IsNullOrWhiteSpace(reason)
                ? "Native Story/VideoStory adoption contract is missing."
                : reason.Trim()
        };
    }

    /// <summary>
    /// The contract counts as available and native main may run, so BuildSummary prints READY. A
    /// null input becomes an empty summary so that BuildSummary can still read Input.
    /// </summary>
    public static NativeGpuStoryVideoAdoptionContractReport NotRequired(
        string reason,
        NativeGpuStoryVideoAdoptionInputSummary? input = null)
    {
        return new NativeGpuStoryVideoAdoptionContractReport
        {
            ContractRequired = false,
            ContractAvailable = true,
            CanRunNativeMain = true,
            Reason = string.IsNullOrWhiteSpace(reason)
                ? "This render job is not a Story/VideoStory native-adoption candidate."
                : reason.Trim(),
            Input = input ?? new NativeGpuStoryVideoAdoptionInputSummary()
        };
    }

    public static NativeGpuStoryVideoAdoptionContractReport Ready(
        string reason,
        NativeGpuStoryVideoAdoptionInputSummary input)
    {
        // A null input is replaced with an empty summary so every derived flag below can read it.
        // The result then reflects zero slides and zero duration.
        if (input == null)
            input = new NativeGpuStoryVideoAdoptionInputSummary();

        // The frame count uses a fixed 30 fps, and the duration is floored at one second, so the
        // minimum is 30 frames. For example, 4.5 s gives ceil(4.5 × 30) = 135 frames, while 0.2 s
        // or 0 s both give 30.
        var fps = 30.0;
        var frames = Math.Max(1, (int)Math.Ceiling(Math.Max(1.0, input.PlannedDurationSeconds) * fps));

        // The hook, SceneDirector, executor-boundary, audio and clean-base flags are set true
        // outright, and the rest depend on the input. Timeline truth needs more than 0.01 s and at
        // least one slide. Offsets are ready when there are no video slides or when the
        // offset-aware count reaches the video count; 3 video slides with 2 aware gives false.
        // Parity needs an output target plus that duration, and story frames need at least one
        // image or video slide.
        return new NativeGpuStoryVideoAdoptionContractReport
        {
            ContractRequired = input.ContractRequired,
            ContractAvailable = true,
            CanRunNativeMain = true,
            HookTimingOwnerPreserved = true,
            SceneDirectorEffectOwnerPreserved = true,
            RenderExecutorBoundaryPreserved = true,
            TimelineTruthReady = input.PlannedDurationSeconds > 0.01 && input.Slides > 0,
            SlideSourceOffsetsReady = input.VideoSlides == 0 || input.SourceOffsetAwareVideoSlides >= input.VideoSlides,
            PreviewFinalParityReady = input.HasOutputTarget && input.PlannedDurationSeconds > 0.01,
            AudioTimelineReady = true,
            CleanBaseMotionPreserved = true,
            NativeSurfaceStoryFramesReady = input.ImageSlides > 0 || input.VideoSlides > 0,
            PlannedStorySlides = input.Slides,
            PlannedImageSlides = input.ImageSlides,
            PlannedVideoSlides = input.VideoSlides,
            PlannedSceneDirectorEffects = input.SceneDirectorEffectCandidates,
            PlannedEffectStacks = input.EffectStackPayloads,
            PlannedNativeStorySurfaceFrames = frames,
            PlannedDurationSeconds = input.PlannedDurationSeconds,
            SourceMode = input.SourceMode,
            ContractSource = input.ContractSource,
            Reason = string.IsNullOrWhiteSpace(reason)
                ? "Story/VideoStory native adoption contract is ready."
                : reason.Trim(),
            Input = input
        };
    }

    /// <summary>
    /// Blank values are ignored and the rest are trimmed, so the list holds no empty entries.
    /// </summary>
    public void AddNote(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            _notes.Add(value.Trim());
    }

    /// <summary>
    /// This filters the same way as AddNote. Unlike notes, errors are printed by BuildSummary.
    /// </summary>
    public void AddError(string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            _errors.Add(value.Trim());
    }

    public string BuildSummary()
    {
        // BLOCKED needs CanRunNativeMain false with ContractAvailable true, a combination none of
        // the three factories returns. A default-constructed report reads MISSING.
        var status = CanRunNativeMain ? "READY" : (ContractAvailable ? "BLOCKED" : "MISSING");
        // Only the first three errors are printed, joined by " | ". With no errors the suffix is
        // empty.
        var errorSuffix = _errors.Count == 0 ? string.Empty : " Errors=" + string.Join(" | ", _errors.Take(3));

        // Duration prints with at most three decimals, so 12.34567 becomes 12.346.
        return
            $"{status}; Required={ContractRequired}; Source={ContractSource}; Mode={SourceMode}; " +
            $"Slides={PlannedStorySlides}; Image={PlannedImageSlides}; Video={PlannedVideoSlides}; " +
            $"SDFx={PlannedSceneDirectorEffects}; Stacks={PlannedEffectStacks}; Frames={PlannedNativeStorySurfaceFrames}; " +
            $"Duration={PlannedDurationSeconds:0.###}; HookOwner={HookTimingOwnerPreserved}; " +
            $"SDOwner={SceneDirectorEffectOwnerPreserved}; RenderBoundary={RenderExecutorBoundaryPreserved}; " +
            $"Timeline={TimelineTruthReady}; Offsets={SlideSourceOffsetsReady}; Parity={PreviewFinalParityReady}; " +
            $"Audio={AudioTimelineReady}; CleanBase={CleanBaseMotionPreserved}; SurfaceFrames={NativeSurfaceStoryFramesReady}; " +
            $"Reason={Reason}; Input=[{Input.BuildSummary()}]{errorSuffix}";
    }

    private readonly List<string> _notes = new List<string>();
    private readonly List<string> _errors = new List<string>();
}
