/*
 * Holds the mutable output configuration for a render: frame size and rate, codec and container
 * strings, output path, and many boolean switches, numeric budgets and caption options, each with
 * its default set by an initializer. No setter validates its value, so ranges and consistency
 * between related switches are left to callers. FfmpegPipeWriter keeps a reference to the instance
 * it is given, derives its expected frame size and ffmpeg arguments from Width, Height and
 * FrameRate, and writes the resolved path back into OutputPath when it starts ffmpeg.
 */
namespace RalmeDor.Core.RenderEngineV2.Assembler
{
    public class RenderOutputSettings
    {
        /// <summary>
        /// Width and Height default to 0 and must be set before use; FfmpegPipeWriter multiplies
        /// them by 4 for the RGBA frame size and formats them into the "-s WxH" argument.
        /// </summary>
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Defaults to 0; FfmpegPipeWriter passes it to "-r" formatted with invariant culture, so
        /// fractional rates such as 29.97 are allowed.
        /// </summary>
        public double FrameRate { get; set; }
        /// <summary>
        /// These string settings default to empty rather than null, so readers get a non-null value
        /// unless a caller assigns null.
        /// </summary>
        public string VideoCodec { get; set; } = string.Empty;
        public string AudioCodec { get; set; } = string.Empty;
        public string ContainerFormat { get; set; } = string.Empty;
        /// <summary>
        /// Empty means no path chosen; FfmpegPipeWriter then generates one and stores it back here.
        /// </summary>
        public string OutputPath { get; set; } = string.Empty;
        /// <summary>
        /// A free-form string defaulting to "auto"; nothing here restricts it to a set of values.
        /// </summary>
        public string HardwareAcceleration { get; set; } = "auto";
        public bool AllowCpuFallback { get; set; } = true;
        public string VideoPreset { get; set; } = "medium";
        /// <summary>
        /// An int with no range check, defaulting to 18.
        /// </summary>
        public int SoftwareCrf { get; set; } = 18;
        /// <summary>
        /// No initializer, so it starts at 0.
        /// </summary>
        public int HardwareBitrateKbps { get; set; }
        /// <summary>
        /// These two switches have no initializer and so default to false, unlike most switches
        /// below.
        /// </summary>
        public bool CaptureFramesDuringStreaming { get; set; }
        public bool InteractivePreviewRenderPriority { get; set; }
        public bool PreferGpuEffects { get; set; } = true;
        public bool EnableGpuEffectIsland { get; set; } = true;
        public bool AllowGpuEffectCpuFallback { get; set; } = true;
        public bool EnableGpuVideoDecode { get; set; } = true;
        public bool AllowGpuDecodeCpuFallback { get; set; } = true;
        public bool EnableGpuOverlay { get; set; } = true;
        public bool AllowGpuOverlayCpuFallback { get; set; } = true;
        public bool EnableZeroCopyPath { get; set; } = true;
        public bool EnableStreamingRenderCore { get; set; } = true;
        /// <summary>
        /// A plain int defaulting to 24; a zero or negative value is not rejected here.
        /// </summary>
        public int StreamingFrameBufferCapacity { get; set; } = 24;
        public bool WriteDiagnosticJsonReports { get; set; } = true;
        public bool WriteHeroFxForensicDebugReports { get; set; } = true;
        public bool WriteGpuVideoPathProofReports { get; set; } = true;
        public bool EnableActiveGpuFrameContract { get; set; } = true;
        public bool PreferGpuResidentIntermediateFrames { get; set; } = true;
        /// <summary>
        /// The switches in this stretch that default to false are explicit opt-ins, while the
        /// others default to true.
        /// </summary>
        public bool EnableGpuPackedNv12Readback { get; set; } = false;
        public bool PreferGpuNv12OutputPrep { get; set; } = true;
        public bool AllowCpuRgbaToNv12Fallback { get; set; } = true;
        public bool LogEncoderInputFrameKinds { get; set; } = true;
        public bool AllowVendorSpecificVideoDecode { get; set; } = false;
        public bool EnableDirectNv12VideoPassThroughDecode { get; set; } = false;
        public bool EnableMixedRgbaNv12VideoSourceDecode { get; set; } = false;
        public bool PreferCrossVendorD3D11VideoDecode { get; set; } = true;
        public bool LogVideoDecodeFrameKinds { get; set; } = true;
        /// <summary>
        /// Built with long operands, giving 536,870,912 bytes (512 MiB) as a long.
        /// </summary>
        public long WarnCpuRgbaVideoDecodePipeBytes { get; set; } = 512L * 1024L * 1024L;
        /// <summary>
        /// These three caption switches default to false.
        /// </summary>
        public bool BurnInSlideTextCaptions { get; set; }
        public bool BurnInSubtitleSidecarCaptions { get; set; }
        public bool KeepCaptionBurnBackup { get; set; }
        public bool EnableGpuFriendlyVideoInputSegmentProducer { get; set; } = true;
        /// <summary>
        /// A double in seconds, defaulting to 3.0, paired with a frame cap of 120 below.
        /// </summary>
        public double VideoInputDecodeSegmentSeconds { get; set; } = 3.0;
        public int VideoInputDecodeSegmentMaxFrames { get; set; } = 120;
        public bool DisableVideoInputTempRawDecode { get; set; } = true;
        /// <summary>
        /// Lowercase format strings, "rgba" and "nv12" by default; they are not checked against any
        /// list here.
        /// </summary>
        public string PreferredGpuIntermediateFormat { get; set; } = "rgba";
        public string PreferredEncoderInputPixelFormat { get; set; } = "nv12";
        /// <summary>
        /// Defaults to 6; no lower bound is enforced.
        /// </summary>
        public int GpuFramePacketPoolCapacity { get; set; } = 6;
        public bool ExportSubtitleSidecars { get; set; } = true;
        public string CaptionStyleKey { get; set; } = "clean_white";
        /// <summary>
        /// Negative by default, -120 ms; the int type allows offsets on either side of zero.
        /// </summary>
        public int CaptionTimingOffsetMilliseconds { get; set; } = -120;
        /// <summary>
        /// Caption limits default to 2 lines, 30 wrap characters and 64 characters per chunk, with
        /// no check that they agree with one another.
        /// </summary>
        public int CaptionMaxLines { get; set; } = 2;
        public int CaptionWrapCharacters { get; set; } = 30;
        public int CaptionMaxChunkCharacters { get; set; } = 64;
        public bool CaptionSafeZoneGuardEnabled { get; set; } = true;
        /// <summary>
        /// An empty string by default; its comma-separated contents are not parsed here.
        /// </summary>
        public string CaptionKeepWordsCsv { get; set; } = string.Empty;
        public bool KeepCreatorOutputFolderClean { get; set; } = true;
        public bool EnableGpuAlphaCompositeOverlay { get; set; } = true;
        /// <summary>
        /// Both default to empty strings.
        /// </summary>
        public string FrameBoundaryConsumerKind { get; set; } = string.Empty;
        public string FrameBoundaryReason { get; set; } = string.Empty;
        /// <summary>
        /// Everything from here to the end of this group has no initializer and so defaults to
        /// false.
        /// </summary>
        public bool RequireCpuFrameBoundaryForLegacyConsumer { get; set; }
        public bool ForceCurrentAssemblerCpuBoundaries { get; set; }
        public bool AllowNativeGpuSurfaceReadbackBridge { get; set; }
        public bool AllowNativeGpuFfmpegStdoutDecodeBridge { get; set; }
        public bool AllowNativeGpuEncoderReadbackBridge { get; set; }
        public bool AllowNativeGpuFfmpegRawvideoEncodeBridge { get; set; }
        public bool AllowNativeGpuFinalOutputFfmpegRawvideoBridge { get; set; }

        /// <summary>
        /// From here on almost every switch defaults to true; the few numeric settings below carry
        /// their own defaults.
        /// </summary>
        public bool EnableNativeGpuPipeline { get; set; } = true;
        public bool AllowNativeGpuPipelineFallback { get; set; } = true;
        public bool EnableNativeGpuSurfaceFrameContract { get; set; } = true;
        public bool LogNativeGpuSurfaceContract { get; set; } = true;
        public bool EnableNativeGpuVideoDecodeSurfaceInput { get; set; } = true;
        public bool RequireNativeGpuVideoDecodeForVideoSources { get; set; } = true;
        public bool LogNativeGpuVideoDecodeContract { get; set; } = true;
        public bool RequireNativeGpuTrueSurfaceDecodeNoFfmpegStdout { get; set; } = true;
        public bool EnableNativeGpuFfmpegStdoutSurfaceUploadBridge { get; set; } = true;
        public bool LogNativeGpuFrameTransportContract { get; set; } = true;
        public bool EnableNativeGpuEffectGraphV2 { get; set; } = true;
        public bool RequireNativeGpuEffectGraphNoCpuRgbaMidPath { get; set; } = true;
        public bool LogNativeGpuEffectGraphContract { get; set; } = true;
        public bool EnableNativeGpuEncoderBoundary { get; set; } = true;
        public bool EnableNativeGpuNv12EncoderBoundary { get; set; } = true;
        public bool RequireNativeGpuHardwareEncoderBoundary { get; set; } = true;
        public bool RequireNativeGpuNv12EncoderSurface { get; set; } = true;
        public bool LogNativeGpuEncoderBoundaryContract { get; set; } = true;
        public bool RequireNativeGpuTrueSurfaceEncodeNoFfmpegRawvideo { get; set; } = true;
        public bool EnableNativeGpuStoryVideoAdoption { get; set; } = true;
        public bool RequireNativeGpuStoryVideoPreviewFinalParity { get; set; } = true;
        public bool LogNativeGpuStoryVideoAdoptionContract { get; set; } = true;
        public bool EnableNativeGpuHeroFxPro { get; set; } = true;
        public bool RequireNativeGpuHeroFxTemporalTrails { get; set; } = true;
        public bool RequireNativeGpuHeroFxAnchorsAndMasks { get; set; } = true;
        public bool RequireNativeGpuHeroFxUserOwnershipProof { get; set; } = true;
        /// <summary>
        /// An int budget defaulting to 720, with no range check.
        /// </summary>
        public int NativeGpuHeroFxMaxCostUnitsPerFrame { get; set; } = 720;
        public bool LogNativeGpuHeroFxProContract { get; set; } = true;
        public bool EnableNativeGpuPreviewSystem { get; set; } = true;
        public bool RequireNativeGpuPreviewLiveSurfaceCache { get; set; } = true;
        public bool RequireNativeGpuPreviewChangedRangeRerender { get; set; } = true;
        public bool RequireNativeGpuPreviewScrubFriendlyPath { get; set; } = true;
        public bool RequireNativeGpuPreviewFinalParity { get; set; } = true;
        /// <summary>
        /// Preview numbers default to 180 ms latency, a 90-frame cache budget and a 180-frame
        /// changed-range budget; none is validated.
        /// </summary>
        public int NativeGpuPreviewTargetLatencyMilliseconds { get; set; } = 180;
        public int NativeGpuPreviewCacheFrameBudget { get; set; } = 90;
        public int NativeGpuPreviewChangedRangeFrameBudget { get; set; } = 180;
        public bool LogNativeGpuPreviewSystemContract { get; set; } = true;
        public bool EnableNativeGpuFinalAuditClosure { get; set; } = true;
        public bool RequireNativeGpuCompleteOutputOrExplicitFallback { get; set; } = true;
        public bool RequireNativeGpuAuditExport { get; set; } = true;
        public bool RequireNativeGpuNoSilentFallback { get; set; } = true;
        public bool RequireNativeGpuAtoIContractChainForFinalAudit { get; set; } = true;
        public bool LogNativeGpuFinalAuditContract { get; set; } = true;
        public bool EnableNativeGpuFinalOutputBackendCore { get; set; } = true;
        public bool RequireNativeGpuFinalOutputFrameStreamPlan { get; set; } = true;
        public bool RequireNativeGpuFinalOutputTimingTruth { get; set; } = true;
        public bool RequireNativeGpuFinalOutputSurfaceQueue { get; set; } = true;
        public bool RequireNativeGpuFinalOutputAudioSyncMetadata { get; set; } = true;
        public bool EnableNativeGpuFinalOutputEncoderMp4Bridge { get; set; } = true;
        public bool RequireNativeGpuFinalOutputNv12Handoff { get; set; } = true;
        public bool RequireNativeGpuFinalOutputHardwareEncoder { get; set; } = true;
        public bool RequireNativeGpuFinalOutputAudioMuxCompatibility { get; set; } = true;
        public bool RequireNativeGpuFinalOutputValidationPlan { get; set; } = true;
        public bool RequireNativeGpuFinalOutputCoreForFinalAudit { get; set; } = true;
        public bool LogNativeGpuFinalOutputBackendCore { get; set; } = true;
        public bool LogNativeGpuFinalOutputEncoderMp4Bridge { get; set; } = true;
        public bool EnableNativeGpuTrueSurfaceMp4Backend { get; set; } = true;
        public bool AllowNativeGpuFinalOutputCurrentAssemblerFallback { get; set; } = true;
        public bool EnableNativeGpuFinalOutputProductionClosure { get; set; } = true;
        public bool EnableNativeGpuFinalOutputCurrentAssemblerBridge { get; set; } = true;
        public bool RequireNativeGpuFinalOutputRuntimeValidation { get; set; } = true;
        public bool LogNativeGpuFinalOutputProductionClosure { get; set; } = true;
    }
}
