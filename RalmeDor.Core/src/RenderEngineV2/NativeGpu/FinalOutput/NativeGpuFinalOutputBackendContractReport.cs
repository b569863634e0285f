/*
 * Tracks how far the native GPU final-output route has got for one job, as one mutable report
 * passed through stages. Missing or ReadyCore creates the starting state. AttachEncoderBridge then
 * copies flags from an encoder bridge plan, one of the two promotion methods picks the final path,
 * and the Mark methods record what happened at runtime. Several methods also write SelectedPath,
 * Reason and readiness into the attached Session and EncoderBridgePlan, changing those shared
 * objects in place. Block can undo readiness at any point, and BuildSummary flattens the whole
 * state into one line of text.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

/// <summary>
/// Core and encoder-bridge report model for the future MP4/final-clip-complete NativeGpuRenderJobMain backend.
/// This report deliberately separates frame/timing planning from full output: the encoder bridge can prove that a NativeGpu encoder bridge
/// has been planned and validated, but the current executor still must continue with CurrentRenderGraphFallback until production
/// closure is promoted.
/// </summary>
public sealed class NativeGpuFinalOutputBackendContractReport
{
    /// <summary>
    /// The version string is reported as is and never compared in this code.
    /// </summary>
    public string ContractVersion { get; set; } = "NativeGpuFinalOutputBackend.W3";
    /// <summary>
    /// Only ReadyCore sets this to true, and no method of this class changes it after construction.
    /// </summary>
    public bool ContractAvailable { get; set; }
    /// <summary>
    /// Defaults to true, and nothing in this class changes it.
    /// </summary>
    public bool ContractRequired { get; set; } = true;

    /// <summary>
    /// ReadyCore sets these five core flags to true without inspecting the plan; the validator's
    /// core check reads the last four of them.
    /// </summary>
    public bool FinalOutputCoreReady { get; set; }
    public bool FrameStreamPlanReady { get; set; }
    public bool TimingTruthReady { get; set; }
    public bool SurfaceQueueReady { get; set; }
    public bool AudioSyncMetadataReady { get; set; }

    /// <summary>
    /// Set from the plan's CompleteBridgeReady and cleared by Block; it gates the
    /// CurrentAssemblerBridge promotion and drives CanContinueToProductionClosure in
    /// AttachEncoderBridge.
    /// </summary>
    public bool EncoderBridgeReady { get; set; }
    public bool HardwareEncoderReady { get; set; }
    public bool NativeNv12HandoffReady { get; set; }
    /// <summary>
    /// True only when the bridge plan both requires and allows the FFmpeg rawvideo bridge.
    /// </summary>
    public bool FfmpegRawvideoBridgeReady { get; set; }
    public bool AudioMuxCompatibilityReady { get; set; }
    public bool OutputValidationPlanReady { get; set; }
    public bool ProductionClosureReady { get; set; }
    public bool CurrentAssemblerBridgeReady { get; set; }
    /// <summary>
    /// Set by MarkCurrentAssemblerBridgeStarted; cleared by the native surface promotion and by a
    /// successful native surface output mark.
    /// </summary>
    public bool CurrentAssemblerBridgeUsed { get; set; }
    public bool RuntimeOutputValidationReady { get; set; }
    /// <summary>
    /// Holds the outcome of the latest Mark call of either kind, while RuntimeOutputValidationReady
    /// becomes true whatever that outcome was.
    /// </summary>
    public bool RuntimeOutputValidated { get; set; }
    public bool CompleteNativeOutputReady { get; set; }
    public bool CurrentRendererFallbackAllowed { get; set; }
    /// <summary>
    /// The validator stops after the core stage when this is false.
    /// </summary>
    public bool CanContinueToEncoderBridge { get; set; }
    public bool CanContinueToProductionClosure { get; set; }

    /// <summary>
    /// PlannedFrames comes from the plan's PlannedFrameCount, while PlannedSurfaceFrames counts the
    /// plan's Frames entries, so the two can differ.
    /// </summary>
    public int PlannedFrames { get; set; }
    public int PlannedSurfaceFrames { get; set; }
    public int PlannedNv12Frames { get; set; }
    public int PlannedReadbackBridgeFrames { get; set; }
    /// <summary>
    /// Always zero or more, because both Mark methods clamp negative byte counts.
    /// </summary>
    public long RuntimeOutputBytes { get; set; }
    public double DurationSeconds { get; set; }
    public double FrameRate { get; set; }
    public string OutputPath { get; set; } = string.Empty;
    /// <summary>
    /// One of the literal route names assigned below, or empty until a factory or method sets it.
    /// </summary>
    public string SelectedPath { get; set; } = string.Empty;
    public string PendingWave { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Excluded from System.Text.Json serialization, like Session below, whereas EncoderBridgePlan
    /// is serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public NativeGpuFinalOutputPlan? Plan { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public NativeGpuFinalOutputSession? Session { get; set; }

    public NativeGpuFinalOutputEncoderBridgePlan? EncoderBridgePlan { get; set; }

    /// <summary>
    /// Only AddNote and AddError grow these lists, so every entry is trimmed and non-blank.
    /// </summary>
    private readonly List<string> _notes = new();
    public IReadOnlyList<string> Notes => _notes;

    private readonly List<string> _errors = new();
    public IReadOnlyList<string> Errors => _errors;

    /// <summary>
    /// Produces a report with every readiness and continue flag false that selects the fallback
    /// route; a blank reason becomes the default text.
    /// </summary>
    public static NativeGpuFinalOutputBackendContractReport Missing(string reason)
    {
        return new NativeGpuFinalOutputBackendContractReport
        {
            ContractAvailable = false,
            FinalOutputCoreReady = false,
            CanContinueToEncoderBridge = false,
            CanContinueToProductionClosure = false,
            SelectedPath = "CurrentRenderGraphFallback",
            PendingWave = "NativeFinalOutputBackend-Core",
            Reason = string.IsNullOrWhiteSpace(reason)
                ? "Native final output backend core is missing."
                : reason.Trim()
        };
    }

    /// <summary>
    /// A null plan gives zero counts, zero duration and rate, and an empty output path, but the
    /// core flags are still set to true. Example: three plan frames, two of kind GpuNv12Surface and
    /// one needing readback, give PlannedSurfaceFrames 3, PlannedNv12Frames 2 and
    /// PlannedReadbackBridgeFrames 1.
    /// </summary>
    public static NativeGpuFinalOutputBackendContractReport ReadyCore(NativeGpuFinalOutputPlan? plan, NativeGpuFinalOutputSession? session, string reason)
    {
        return new NativeGpuFinalOutputBackendContractReport
        {
            ContractAvailable = true,
            FinalOutputCoreReady = true,
            FrameStreamPlanReady = true,
            TimingTruthReady = true,
            SurfaceQueueReady = true,
            AudioSyncMetadataReady = true,
            EncoderBridgeReady = false,
            ProductionClosureReady = false,
            CompleteNativeOutputReady = false,
            CurrentRendererFallbackAllowed = plan?.CurrentRendererFallbackAllowed ?? false,
            CanContinueToEncoderBridge = true,
            CanContinueToProductionClosure = false,
            PlannedFrames = plan?.PlannedFrameCount ?? 0,
            PlannedSurfaceFrames = plan?.Frames.Count ?? 0,
            PlannedNv12Frames = plan?.Frames.Count(x => x.FrameKind == NativeGpuFinalOutputFrameKind.GpuNv12Surface) ?? 0,
            PlannedReadbackBridgeFrames = plan?.Frames.Count(x => x.RequiresReadbackBridge) ?? 0,
            DurationSeconds = plan?.DurationSeconds ?? 0,
            FrameRate = plan?.FrameRate ?? 0,
            OutputPath = plan?.OutputPath ?? string.Empty,
            SelectedPath = "NativeFinalOutputCore",
            PendingWave = "NativeFinalOutputBackend-Wave2-EncoderMp4Bridge",
            Reason = string.IsNullOrWhiteSpace(reason)
                ? "Native final output core is ready; MP4 encoder bridge is pending."
                : reason.Trim(),
            Plan = plan,
            Session = session
        };
    }

    /// <summary>
    /// Overwrites the bridge flags from the plan; with a null plan every bridge flag ends up false.
    /// </summary>
    public void AttachEncoderBridge(NativeGpuFinalOutputEncoderBridgePlan? plan, string reason)
    {
        EncoderBridgePlan = plan;
        EncoderBridgeReady = plan?.CompleteBridgeReady ?? false;
        HardwareEncoderReady = plan?.HardwareEncoderAvailable ?? false;
        NativeNv12HandoffReady = plan?.NativeNv12HandoffReady ?? false;
        // The == true comparison makes a null plan count as not required, so the flag is false.
        FfmpegRawvideoBridgeReady = (plan?.FfmpegRawvideoBridgeRequired == true) && (plan?.FfmpegRawvideoBridgeAllowed ?? false);
        AudioMuxCompatibilityReady = plan?.AudioMuxCompatible ?? false;
        OutputValidationPlanReady = plan?.OutputValidationPlanned ?? false;
        CompleteNativeOutputReady = plan?.CompleteNativeOutputReady ?? false;
        // Closure can follow only when the whole bridge is ready.
        CanContinueToProductionClosure = EncoderBridgeReady;
        // With a null plan the counts from ReadyCore are kept instead of being zeroed.
        PlannedNv12Frames = plan?.PlannedNv12Frames ?? PlannedNv12Frames;
        PlannedReadbackBridgeFrames = plan?.PlannedReadbackBridgeFrames ?? PlannedReadbackBridgeFrames;
        SelectedPath = EncoderBridgeReady
            ? "NativeFinalOutputEncoderMp4Bridge"
            : "CurrentRenderGraphFallback";
        PendingWave = EncoderBridgeReady
            ? "NativeFinalOutputBackend-Wave3-ProductionClosure"
            : "NativeFinalOutputBackend-Wave2-EncoderMp4Bridge";
        // A blank reason falls back to the plan's Reason, and to an empty string when there is no
        // plan, so Reason can end up empty here.
        Reason = string.IsNullOrWhiteSpace(reason)
            ? (plan?.Reason ?? string.Empty)
            : reason.Trim();

        // Session is non-null only when ReadyCore or a caller supplied one; it is updated in place
        // to mirror this report.
        if (Session != null)
        {
            Session.EncoderBridgeReady = EncoderBridgeReady;
            Session.CompleteOutputReady = CompleteNativeOutputReady;
            Session.SelectedPath = SelectedPath;
            Session.Reason = Reason;
        }
    }

    /// <summary>
    /// Promotes a job to complete Native GPU output through the native surface MP4 backend.
    /// CurrentAssemblerBridgeReady and CurrentAssemblerBridgeUsed are cleared, so the CurrentAssemblerBridge stays a fallback only.
    /// </summary>
    public void PromoteProductionClosureWithNativeSurfaceMp4Backend(string backendName, string reason)
    {
        // Unlike the CurrentAssemblerBridge promotion, this does not check EncoderBridgeReady.
        // RuntimeOutputValidated stays unchanged until MarkNativeSurfaceMp4BackendOutput runs.
        ProductionClosureReady = true;
        CurrentAssemblerBridgeReady = false;
        CurrentAssemblerBridgeUsed = false;
        RuntimeOutputValidationReady = true;
        CompleteNativeOutputReady = true;
        CanContinueToProductionClosure = true;
        SelectedPath = "NativeGpuPipelineMain.NativeSurfaceMp4Backend";
        PendingWave = string.Empty;
        Reason = string.IsNullOrWhiteSpace(reason)
            ? "Native surface MP4 backend is ready and replaces the CurrentAssemblerBridge for this Native GPU job."
            : reason.Trim();

        // The shared plan is rewritten in place so that it no longer reports any rawvideo or
        // readback bridge: both required flags become false and the readback count becomes 0.
        if (EncoderBridgePlan != null)
        {
            EncoderBridgePlan.CompleteNativeOutputReady = true;
            EncoderBridgePlan.NativeSurfaceMp4BackendReady = true;
            // A null backend name is stored as an empty string.
            EncoderBridgePlan.NativeSurfaceMp4BackendName = backendName ?? string.Empty;
            EncoderBridgePlan.FfmpegRawvideoBridgeRequired = false;
            EncoderBridgePlan.BridgeRequired = false;
            EncoderBridgePlan.PlannedReadbackBridgeFrames = 0;
            EncoderBridgePlan.Reason = Reason;
        }

        if (Session != null)
        {
            Session.CompleteOutputReady = true;
            Session.SelectedPath = SelectedPath;
            Session.Reason = Reason;
        }

        AddNote("Native surface MP4 backend selected; CurrentAssemblerBridge is now fallback only for this Native GPU job.");
    }

    /// <summary>
    /// A negative byte count is clamped, so -5 is stored as 0. On failure only
    /// CompleteNativeOutputReady is cleared; ProductionClosureReady, SelectedPath and PendingWave
    /// keep their values.
    /// </summary>
    public void MarkNativeSurfaceMp4BackendOutput(bool success, long outputBytes, string reason)
    {
        RuntimeOutputValidated = success;
        RuntimeOutputValidationReady = true;
        RuntimeOutputBytes = Math.Max(0L, outputBytes);
        if (success)
        {
            CompleteNativeOutputReady = true;
            ProductionClosureReady = true;
            CurrentAssemblerBridgeUsed = false;
            PendingWave = string.Empty;
            AddNote(string.IsNullOrWhiteSpace(reason)
                ? "Native surface MP4 backend produced a valid output artifact."
                : reason.Trim());
        }
        else
        {
            CompleteNativeOutputReady = false;
            AddError(string.IsNullOrWhiteSpace(reason)
                ? "Native surface MP4 backend failed runtime validation."
                : reason.Trim());
        }
    }

    /// <summary>
    /// Refuses promotion, and blocks the report, unless the encoder bridge is already ready.
    /// </summary>
    public void PromoteProductionClosureWithCurrentAssemblerBridge(string reason)
    {
        // Block clears the continue and readiness flags, switches to the fallback route and
        // records the message as an error; promotion is then skipped.
        if (!EncoderBridgeReady)
        {
            Block("Native final output production closure requires a ready Wave 2 encoder/MP4 bridge before promotion.");
            return;
        }

        ProductionClosureReady = true;
        // The bridge is marked ready, but CurrentAssemblerBridgeUsed stays false until
        // MarkCurrentAssemblerBridgeStarted runs.
        CurrentAssemblerBridgeReady = true;
        RuntimeOutputValidationReady = true;
        CompleteNativeOutputReady = true;
        CanContinueToProductionClosure = true;
        SelectedPath = "NativeGpuPipelineMain.CurrentAssemblerBridge";
        PendingWave = string.Empty;
        Reason = string.IsNullOrWhiteSpace(reason)
            ? "Native FinalOutputBackend Wave 3 is armed. Native owns the final-output route and uses the current proven RenderGraph/Assembler as an explicit bridge for this production step."
            : reason.Trim();

        // Only completeness and reason are changed on the plan; its bridge-required flags and
        // readback count stay as planned.
        if (EncoderBridgePlan != null)
        {
            EncoderBridgePlan.CompleteNativeOutputReady = true;
            EncoderBridgePlan.Reason = Reason;
        }

        if (Session != null)
        {
            Session.CompleteOutputReady = true;
            Session.SelectedPath = SelectedPath;
            Session.Reason = Reason;
        }

        AddNote("CurrentAssemblerBridge is active as an explicit fallback bridge because the true native surface MP4 backend is not ready for this job.");
    }

    /// <summary>
    /// Does not check that the assembler bridge was promoted first; it only sets the flag and adds
    /// a note.
    /// </summary>
    public void MarkCurrentAssemblerBridgeStarted()
    {
        CurrentAssemblerBridgeUsed = true;
        AddNote("Native FinalOutputBackend CurrentAssemblerBridge started.");
    }

    /// <summary>
    /// Works like MarkNativeSurfaceMp4BackendOutput, except that a success leaves
    /// CurrentAssemblerBridgeUsed unchanged.
    /// </summary>
    public void MarkRuntimeOutputValidation(bool success, long outputBytes, string reason)
    {
        RuntimeOutputValidated = success;
        RuntimeOutputValidationReady = true;
        RuntimeOutputBytes = Math.Max(0L, outputBytes);
        if (success)
        {
            CompleteNativeOutputReady = true;
            ProductionClosureReady = true;
            PendingWave = string.Empty;
            AddNote(string.IsNullOrWhiteSpace(reason)
                ? "Native final output runtime validation passed."
                : reason.Trim());
        }
        else
        {
            CompleteNativeOutputReady = false;
            AddError(string.IsNullOrWhiteSpace(reason)
                ? "Native final output runtime validation failed."
                : reason.Trim());
        }
    }

    /// <summary>
    /// Blank or null values are dropped, and the rest are stored trimmed.
    /// </summary>
    public void AddNote(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            _notes.Add(value.Trim());
        }
    }

    public void AddError(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            _errors.Add(value.Trim());
        }
    }

    /// <summary>
    /// Leaves the core flags and PendingWave alone. Each call overwrites Reason but appends an
    /// error, so after several blocks Reason holds only the last message while Errors holds all of
    /// them.
    /// </summary>
    public void Block(string reason)
    {
        CanContinueToEncoderBridge = false;
        CanContinueToProductionClosure = false;
        ProductionClosureReady = false;
        CompleteNativeOutputReady = false;
        // Clearing this makes later summaries, and the CurrentAssemblerBridge promotion guard,
        // treat the bridge as not ready.
        if (EncoderBridgeReady)
        {
            EncoderBridgeReady = false;
        }
        Reason = string.IsNullOrWhiteSpace(reason)
            ? "Native final output backend is blocked."
            : reason.Trim();
        SelectedPath = "CurrentRenderGraphFallback";
        AddError(Reason);
    }

    public string BuildSummary()
    {
        // The first matching test wins. For example, an attached bridge plan that is not ready on
        // a ready core gives BLOCKED, because the EncoderBridgePlan test comes before
        // FinalOutputCoreReady; a Missing report gives MISSING.
        string status = CompleteNativeOutputReady
            ? "READY"
            : EncoderBridgeReady
                ? "READY"
                : EncoderBridgePlan != null
                    ? "BLOCKED"
                : FinalOutputCoreReady
                    ? "READY"
                    : ContractAvailable
                        ? "BLOCKED"
                        : "MISSING";

        // Only the first three errors are shown, joined by " | ".
        string errorText = _errors.Count == 0
            ? string.Empty
            : " Errors=" + string.Join(" | ", _errors.Take(3));
        // Embeds the plan's own one-line summary in braces.
        string bridgeText = EncoderBridgePlan == null
            ? string.Empty
            : " Bridge={" + EncoderBridgePlan.BuildSummary() + "}";

        // Duration and Fps are printed with three decimals, so 29.97003 appears as 29.970.
        return $"{status}; Core={FinalOutputCoreReady}; FramePlan={FrameStreamPlanReady}; Timing={TimingTruthReady}; SurfaceQueue={SurfaceQueueReady}; AudioSync={AudioSyncMetadataReady}; EncoderBridge={EncoderBridgeReady}; HardwareEncoder={HardwareEncoderReady}; Nv12Handoff={NativeNv12HandoffReady}; RawBridge={FfmpegRawvideoBridgeReady}; AudioMux={AudioMuxCompatibilityReady}; OutputValidate={OutputValidationPlanReady}; ProductionClosure={ProductionClosureReady}; CurrentAssemblerBridge={CurrentAssemblerBridgeReady}/{CurrentAssemblerBridgeUsed}; RuntimeValidated={RuntimeOutputValidated}; CompleteOutput={CompleteNativeOutputReady}; Continue={CanContinueToEncoderBridge}; ContinueClosure={CanContinueToProductionClosure}; Frames={PlannedFrames}; Nv12={PlannedNv12Frames}; ReadbackBridge={PlannedReadbackBridgeFrames}; Bytes={RuntimeOutputBytes}; Duration={DurationSeconds:F3}; Fps={FrameRate:F3}; Path={SelectedPath}; Pending={PendingWave}; Reason={Reason}{bridgeText}{errorText}";
    }
}
