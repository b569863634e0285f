/*
 * Holds one job's encoder bridge settings and proof flags for the GPU frame, encoder and MP4
 * handoff. The contract report's AttachEncoderBridge reads its flags into report fields, and the
 * report's promotion methods write completeness, reason and bridge flags back into the same
 * instance. BuildSummary turns it into one line of text that the report embeds in its own summary.
 */
namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalOutput;

/// <summary>
/// Plan for the final GPU frame -> hardware encoder -> MP4 handoff.
/// This remains separate from NativeGpuFinalOutputPlan so the proven final-output frame plan does not become a long
/// monolithic object. `CompleteBridgeReady` means all encoder-side proof is present, but `CompleteNativeOutputReady`
/// stays false until production closure is promoted.
/// </summary>
public sealed class NativeGpuFinalOutputEncoderBridgePlan
{
    public string ContractVersion { get; set; } = "NativeGpuFinalOutputEncoderBridge.W3";
    public Guid JobId { get; set; }
    public bool HardwareEncoderAvailable { get; set; }
    public bool NativeNv12HandoffReady { get; set; }
    public bool FfmpegRawvideoBridgeAllowed { get; set; }
    public bool NativeSurfaceMp4BackendRequired { get; set; }
    public bool NativeSurfaceMp4BackendReady { get; set; }
    public bool AudioMuxCompatible { get; set; }
    public bool OutputValidationPlanned { get; set; }
    public bool Mp4ContainerTargetReady { get; set; }
    public bool CompleteBridgeReady { get; set; }
    public bool CompleteNativeOutputReady { get; set; }
    public int PlannedFrames { get; set; }
    public int PlannedNv12Frames { get; set; }
    public int PlannedReadbackBridgeFrames { get; set; }
    public double FrameRate { get; set; }
    public double DurationSeconds { get; set; }
    public string FfmpegPath { get; set; } = string.Empty;
    public string EncoderName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to nv12, matching the default BridgeKind.
    /// </summary>
    public string PipePixelFormat { get; set; } = "nv12";
    public string BridgeKind { get; set; } = "D3D11Nv12SurfaceToFfmpegRawvideoBridge";
    /// <summary>
    /// Both flags default to true; only the native surface MP4 promotion in the report sets them to
    /// false.
    /// </summary>
    public bool BridgeRequired { get; set; } = true;
    public bool FfmpegRawvideoBridgeRequired { get; set; } = true;
    public string NativeSurfaceMp4BackendName { get; set; } = string.Empty;
    public string OutputPath { get; set; } = string.Empty;
    public string AudioPath { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Never null by default, because a fresh instance is created.
    /// </summary>
    public NativeGpuFinalOutputMp4ValidationPlan ValidationPlan { get; set; } = new();

    public string BuildSummary()
    {
        // Paired values are printed as required/allowed for the rawvideo bridge and as
        // required/ready/name for the native surface backend, with duration and rate shown to
        // three decimals.
        return $"BridgeReady={CompleteBridgeReady}; CompleteOutput={CompleteNativeOutputReady}; Encoder={EncoderName}; Hw={HardwareEncoderAvailable}; Pipe={PipePixelFormat}; Nv12={NativeNv12HandoffReady}; RawvideoBridge={FfmpegRawvideoBridgeRequired}/{FfmpegRawvideoBridgeAllowed}; NativeSurfaceMp4={NativeSurfaceMp4BackendRequired}/{NativeSurfaceMp4BackendReady}/{NativeSurfaceMp4BackendName}; AudioMux={AudioMuxCompatible}; Validate={OutputValidationPlanned}; Frames={PlannedFrames}; Nv12Frames={PlannedNv12Frames}; Readback={PlannedReadbackBridgeFrames}; Duration={DurationSeconds:F3}; Fps={FrameRate:F3}; Output={OutputPath}; Reason={Reason}";
    }
}
