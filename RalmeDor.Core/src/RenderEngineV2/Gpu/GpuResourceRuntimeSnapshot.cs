/*
 * Defines a mutable set of per-job runtime counters: mostly int tallies, a few long byte totals
 * and double averages, plus a capture time, a job id and a free-text summary. It holds no logic.
 * Every member is an auto-property with a public setter, so whoever fills an instance keeps
 * related values consistent. GpuVideoInputCategoryCVerifier obtains one through
 * GpuResourceRuntimeCounters.Snapshot(jobId) and reads only the video decode and segment producer
 * fields to decide which log lines to write.
 */
using System;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using RalmeDor.Core.RenderEngineV2.Assembler;
using Vortice.Direct3D11;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Vortice.Direct3D;
using Vortice.DXGI;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

/// <summary>
/// Sealed and without constructors, so instances are built with an object initializer or by setting
/// properties one at a time; nothing stops a reader from changing a value after capture.
/// </summary>
public sealed class GpuResourceRuntimeSnapshot
{
    /// <summary>
    /// Defaults to the moment the object is constructed, in UTC, so an instance filled in later
    /// keeps its construction time unless this is set explicitly.
    /// </summary>
    public DateTime CapturedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Stays Guid.Empty unless assigned; nothing in this class ties the counters to this id.
    /// </summary>
    public Guid JobId { get; set; }
    /// <summary>
    /// Has no initializer, so it stays default(DateTime) unless assigned.
    /// </summary>
    public DateTime StartedUtc { get; set; }
    /// <summary>
    /// Cache and pool counters come in hit/miss pairs, and some pools add a Returned count; the
    /// setters are independent, so nothing here forces hits plus misses to match any other total.
    /// </summary>
    public int PixelShaderCacheHits { get; set; }
    public int PixelShaderCacheMisses { get; set; }
    public int SamplerCacheHits { get; set; }
    public int SamplerCacheMisses { get; set; }
    public int RenderTargetPoolHits { get; set; }
    public int RenderTargetPoolMisses { get; set; }
    public int RenderTargetsReturned { get; set; }
    public int StagingPoolHits { get; set; }
    public int StagingPoolMisses { get; set; }
    public int StagingTexturesReturned { get; set; }
    public int SingleInputPasses { get; set; }
    public int DualInputPasses { get; set; }
    public int SurfaceChainsStarted { get; set; }
    public int SurfaceChainPasses { get; set; }
    public int SurfaceChainReadbacks { get; set; }
    public int SurfaceChainPlannedPasses { get; set; }
    public int StaticImageSourceRuns { get; set; }
    public int StaticImageSourceFrames { get; set; }
    public int StaticImageSourceAvoidedUploads { get; set; }
    public int EffectQualityContractsApplied { get; set; }
    public int EffectQualityParamsClamped { get; set; }
    public int EffectQualityBlendGuardsApplied { get; set; }
    public int EffectLookLinearBlends { get; set; }
    public int EffectLookDitheredFrames { get; set; }
    public int EffectLookTemporalSmoothingFrames { get; set; }
    public int GpuOverlayCompositeFrames { get; set; }
    public int GpuOverlayRasterizedFrames { get; set; }
    public int GpuOverlayFallbackFrames { get; set; }
    public int VideoSourceOffsetSeekFrames { get; set; }
    public int Readbacks { get; set; }
    public int ConstantBuffersCreated { get; set; }
    public int ConstantBufferPoolHits { get; set; }
    public int ConstantBufferPoolMisses { get; set; }
    public int ConstantBuffersReturned { get; set; }
    public int SurfaceBatchRuns { get; set; }
    public int SurfaceBatchPasses { get; set; }
    public int SurfaceBatchFlushesSuppressed { get; set; }
    public int SurfaceBundlePoolHits { get; set; }
    public int SurfaceBundlePoolMisses { get; set; }
    public int SurfaceBundlesReturned { get; set; }
    /// <summary>
    /// Live* members are plain ints like the tallies around them; nothing here keeps them
    /// non-negative or at or below the matching creation counts.
    /// </summary>
    public int LivePooledRenderTargets { get; set; }
    public int LivePooledStagingTextures { get; set; }
    public int LivePooledRenderTargetSurfaces { get; set; }
    public int LivePooledConstantBuffers { get; set; }
    public int MaterialTextureCacheHits { get; set; }
    public int MaterialTextureCacheMisses { get; set; }
    public int MaterialTextureFallbacks { get; set; }
    public int MaterialTextureEvictions { get; set; }
    public int LiveMaterialTextures { get; set; }
    public int SupportMapTextureCacheHits { get; set; }
    public int SupportMapTextureCacheMisses { get; set; }
    public int SupportMapTextureCacheStores { get; set; }
    public int SupportMapTextureCacheEvictions { get; set; }
    public int LiveSupportMapTextures { get; set; }
    public int MotionAnchorFieldsGenerated { get; set; }
    public int MotionAnchorFieldsWithTemporal { get; set; }
    public int MotionAnchorAnchorsGenerated { get; set; }
    public int MotionAnchorParamsApplied { get; set; }
    /// <summary>
    /// Averages are doubles with no enforced range; they default to 0.0, which cannot be told apart
    /// from a real average of zero.
    /// </summary>
    public double MotionAnchorAverageConfidence { get; set; }
    public int MotionAnchorV2Fields { get; set; }
    public int MotionAnchorV2TrackedAnchors { get; set; }
    public int MotionAnchorV2PredictedAnchors { get; set; }
    public int MotionAnchorV2RoleAnchors { get; set; }
    public int MotionAnchorV2ParamsApplied { get; set; }
    public double MotionAnchorV2AverageTrackingQuality { get; set; }
    public int ProFxGraphsBuilt { get; set; }
    public int ProFxGraphStagesBuilt { get; set; }
    public int ProFxGraphSkipped { get; set; }
    public int TemporalHistoryStagesPlanned { get; set; }
    public int TemporalHistoryStagesExecuted { get; set; }
    public int TemporalHistoryStagesWithHit { get; set; }
    public int TemporalHistoryCacheHits { get; set; }
    public int TemporalHistoryCacheMisses { get; set; }
    public int TemporalHistorySurfacesCreated { get; set; }
    public int TemporalHistorySurfacesStored { get; set; }
    public int TemporalHistorySurfacesEvicted { get; set; }
    public int LiveTemporalHistorySurfaces { get; set; }

    /// <summary>
    /// The frame packet, packed NV12, preferred encoder surface and encoder pipe groups below are
    /// separate counters; none is derived from another inside this class.
    /// </summary>
    public int GpuFramePacketsCreated { get; set; }
    public int GpuFramePacketsWithResidentSurface { get; set; }
    public int GpuFramePacketsWithCpuBoundary { get; set; }
    public int GpuFramePacketsCpuOnly { get; set; }
    public int GpuFramePacketsEncoderBoundary { get; set; }
    public int GpuFramePacketsGpuCpuMismatch { get; set; }
    public int GpuFramePacketsCpuBoundaryUpdated { get; set; }

    public int GpuPackedNv12ProducedFromResidentSurface { get; set; }
    public int GpuPackedNv12ProducedFromCpuBoundaryUpload { get; set; }
    public int GpuPackedNv12ProducerSkipped { get; set; }
    public int GpuPackedNv12ProducerFailed { get; set; }
    public int GpuPackedNv12PreferredFramesAttached { get; set; }
    public int GpuPackedNv12PreferredFramesUsed { get; set; }
    public int GpuPackedNv12PreferredFramesUsedWithResidentSurface { get; set; }
    public int GpuPackedNv12PreferredFramesInvalidated { get; set; }

    public int GpuPreferredEncoderSurfaceFramesAttached { get; set; }
    public int GpuPreferredEncoderSurfaceFramesUsed { get; set; }
    public int GpuPreferredEncoderSurfaceReadbackAvoided { get; set; }
    public int GpuPreferredEncoderSurfaceFramesInvalidated { get; set; }

    public int EncoderPipeDirectNv12Frames { get; set; }
    public int EncoderPipeCpuConvertedNv12Frames { get; set; }
    public int EncoderPipeDirectRgbaFrames { get; set; }
    /// <summary>
    /// Byte totals are long because an int overflows just past 2 GiB: 1920×1080 RGBA is 8,294,400
    /// bytes per frame, so 259 frames (2,148,249,600 bytes) already exceed int.MaxValue
    /// (2,147,483,647).
    /// </summary>
    public long EncoderPipeInputBytes { get; set; }

    /// <summary>
    /// The verifier treats zero or less here as no decode having run and returns without logging
    /// anything.
    /// </summary>
    public int VideoDecodePlans { get; set; }
    /// <summary>
    /// The verifier logs these as HwPlans and CpuPlans next to the plan total; nothing here
    /// requires the two to add up to VideoDecodePlans.
    /// </summary>
    public int VideoDecodeHardwarePlans { get; set; }
    public int VideoDecodeCpuPlans { get; set; }
    public int VideoDecodeFallbackRetries { get; set; }
    public int VideoDecodeRawRgbaStdoutFrames { get; set; }
    /// <summary>
    /// The verifier warns when this is above zero while DisableVideoInputTempRawDecode is set in
    /// the job's output settings.
    /// </summary>
    public int VideoDecodeRawRgbaTempFrames { get; set; }
    public int VideoDecodeHardwareToCpuRgbaFrames { get; set; }
    public int VideoDecodeCpuRgbaFrames { get; set; }
    public int VideoDecodeRepeatedFrames { get; set; }
    /// <summary>
    /// The verifier compares this against WarnCpuRgbaVideoDecodePipeBytes and logs it in MiB by
    /// dividing by 1024 twice, so 3,221,225,472 bytes shows as 3072.0.
    /// </summary>
    public long VideoDecodeRawRgbaBytes { get; set; }
    public long VideoDecodeExpectedRawRgbaBytes { get; set; }
    public int VideoDecodeWholeClipRiskWarnings { get; set; }

    /// <summary>
    /// If the segment producer is enabled in settings, zero or less here while decode plans exist
    /// makes the verifier log a missing-producer warning.
    /// </summary>
    public int VideoInputSegmentProducerRuns { get; set; }
    /// <summary>
    /// The verifier logs this as Segments in both the budget warning and the proof line; the proof
    /// line also carries VideoInputPacketsProduced as Packets.
    /// </summary>
    public int VideoInputDecodeSegments { get; set; }
    public int VideoInputHardwareDecodeSegments { get; set; }
    public int VideoInputCpuDecodeSegments { get; set; }
    public int VideoInputPacketsProduced { get; set; }
    public int VideoInputLoopSingleProcessSegments { get; set; }
    public long VideoInputSegmentExpectedBytes { get; set; }
    public long VideoInputPacketBytes { get; set; }

    public int NativeVideoDecodeContractsEvaluated { get; set; }
    public int NativeVideoDecodeContractsRequired { get; set; }
    public int NativeVideoDecodeContractsReady { get; set; }
    public int NativeVideoDecodeSurfaceFramesPlanned { get; set; }
    public int NativeVideoDecodeFallbacksRequired { get; set; }

    public int NativeTrueSurfaceDecodeFrames { get; set; }
    public int NativeCpuUploadBridgeFrames { get; set; }
    public int NativeFfmpegStdoutBridgeFrames { get; set; }

    public int NativeSurfaceEncodeSamples { get; set; }
    public int NativeMemoryEncodeSamples { get; set; }
    public int NativeEncodeReadbackFrames { get; set; }

    public int ImageMotionDepthProfilesEstimated { get; set; }
    public int ImageMotionDepthProfilesUsable { get; set; }
    public int ImageMotionDepthParamsApplied { get; set; }
    public int ImageMotionDepthFramesPlanned { get; set; }
    public int ImageMotionDepthFramesWithProfile { get; set; }
    public double ImageMotionDepthAverageConfidence { get; set; }

    /// <summary>
    /// Scheduler counters keep wait loops, slot acquisitions and job starts by kind apart; they are
    /// independent values with no total field to check them against.
    /// </summary>
    public int SchedulerInteractiveHoldsStarted { get; set; }
    public int SchedulerInteractiveHoldsEnded { get; set; }
    public int SchedulerInteractiveHoldWaitLoops { get; set; }
    public int SchedulerDraftJobsDelayedByHold { get; set; }
    public int SchedulerJobsStartedInteractive { get; set; }
    public int SchedulerJobsStartedDraft { get; set; }
    public int SchedulerJobsStartedFinal { get; set; }
    public int SchedulerJobsStartedAnalysis { get; set; }
    public int SchedulerJobsStartedEncode { get; set; }
    public int SchedulerGpuSlotWaitLoops { get; set; }
    public int SchedulerCpuSlotWaitLoops { get; set; }
    public int SchedulerTtsSlotWaitLoops { get; set; }
    public int SchedulerGpuSlotsAcquired { get; set; }
    public int SchedulerCpuSlotsAcquired { get; set; }
    public int SchedulerTtsSlotsAcquired { get; set; }

    public int NativeEncoderBoundaryContractsEvaluated { get; set; }
    public int NativeEncoderBoundaryContractsRequired { get; set; }
    public int NativeEncoderBoundaryContractsReady { get; set; }
    public int NativeEncoderBoundaryNv12SurfacesReady { get; set; }
    public int NativeEncoderBoundaryFfmpegBridgeRequired { get; set; }
    public int NativeEncoderBoundaryFramesPlanned { get; set; }
    public long NativeEncoderBoundaryEstimatedPipeBytes { get; set; }

    public int ProductionAuditReports { get; set; }
    public int ProductionAuditWarnings { get; set; }
    public int ProductionAuditFailures { get; set; }
    /// <summary>
    /// Like the other averages, this is 0.0 both by default and for a real zero score; the report,
    /// warning and failure counts beside it are not tied to it here.
    /// </summary>
    public double ProductionAuditAverageScore { get; set; }

    /// <summary>
    /// Initialized to string.Empty, so readers see null only if a caller assigns null explicitly.
    /// </summary>
    public string Summary { get; set; } = string.Empty;
}
