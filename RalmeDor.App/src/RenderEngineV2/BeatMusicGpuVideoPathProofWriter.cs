/*
 * Turns one render job's settings, scheduling fields, frame stream statistics, GPU pipeline stage
 * report and per-job runtime counters into an indented JSON file, then logs and returns that
 * file's path. The report is written only when the job's OutputSettings has
 * WriteGpuVideoPathProofReports set to true, which BeatMusicGpuPerformancePolicy sets for every
 * Beat and SD job it configures. GpuFrameFormatPolicy supplies the byte estimates and the
 * preferred encoder input format, which are placed next to the counters so planned and observed
 * encoder input can be compared. Every value is read at the moment of the call, so calling before
 * a render has produced frames gives empty stages and zero counts. Nothing is kept between calls;
 * each call adds one new timestamped file in the card's folder.
 */
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RalmeDor.App.RenderEngineV2;

/// <summary>
/// Writes a JSON diagnostic report for a preview render job showing the GPU video path, encoder
/// input format and fallbacks it used.
/// </summary>
internal static class BeatMusicGpuVideoPathProofWriter
{
    /// <summary>
    /// Returns the written file path. Returns null when reports are off or any step fails; failures
    /// are logged at Debug level and never thrown.
    /// </summary>
    public static string? WritePreview(Guid cardId, RenderJob job, string variantName, string outputPath)
    {
        // The whole body sits in one try block, so an exception from the counter snapshot, the
        // size estimates, JSON serialization, directory creation or the file write all end in the
        // Debug log and a null return instead of reaching the caller.
        try
        {
            // The comparison with true also turns a null job or null settings into an early null
            // return.
            if (job?.OutputSettings?.WriteGpuVideoPathProofReports != true)
                return null;

            // The null check above guarantees settings is non-null from here on, so the rest of
            // the method reads its fields without further checks.
            var settings = job.OutputSettings;
            // A frame rate of zero or less is reported as 30; otherwise it is rounded, so 29.97
            // becomes 30.
            int fps = (int)Math.Round(settings.FrameRate > 0 ? settings.FrameRate : 30.0);
            // A missing pipeline report, or a report without stages, becomes an empty array, so
            // the stage count, the Max call and the Select in the report need no null checks; Max
            // would throw on an empty sequence, which is why its use below is guarded by Count >
            // 0.
            var stages = job.GpuPipelineReport?.Stages ?? Array.Empty<GpuPipelineStageStatus>();
            // Counters are looked up by this job's id, and the single value returned here feeds
            // all the counter sections below as well as ProofStatus and CpuRepackWarning.
            var counters = GpuResourceRuntimeCounters.Snapshot(job.JobId);
            // Frames read from the stream take precedence. Otherwise the largest stage frame count
            // is used, and 0 when there are no stages, so the size estimates below become 0.
            int observedFrames = job.FrameStreamStats?.FramesRead > 0
                ? job.FrameStreamStats.FramesRead
                : stages.Count > 0 ? stages.Max(x => x.FrameCount) : 0;
            // The RGBA estimate is the baseline for EstimatedFfmpegReadbackMiBRemoved, which
            // subtracts preferredEstimate from it and clamps the result at zero, so a preferred
            // format estimated larger than RGBA never produces a negative saving.
            long rgbaEstimate = GpuFrameFormatPolicy.EstimateBytes(settings.Width, settings.Height, observedFrames, "rgba");
            // The preferred encoder input format comes from GpuFrameFormatPolicy and can differ
            // from the string in settings. The rgba, preferred and nv12 estimates all use the same
            // frame count so they can be compared.
            string preferred = GpuFrameFormatPolicy.ResolvePreferredEncoderInput(settings);
            // This estimate is reported as EncoderInputEstimatedMiB and is the amount subtracted
            // from the RGBA baseline, so when the preferred format is itself rgba the reported
            // saving is 0.
            long preferredEstimate = GpuFrameFormatPolicy.EstimateBytes(settings.Width, settings.Height, observedFrames, preferred);
            // The NV12 estimate is always reported, even when the preferred format is rgba, so the
            // possible saving is visible whatever the job chose.
            long nv12Estimate = GpuFrameFormatPolicy.EstimateBytes(settings.Width, settings.Height, observedFrames, "nv12");
            // prepare drives three report fields: EffectiveEncoderInputPixelFormat uses the
            // preferred format only when it is true and falls back to "rgba" otherwise; the
            // reported PreferGpuNv12OutputPrep takes this value, not the raw setting; and
            // ProofStatus is true outright when prepare is false, but when prepare is true it
            // needs at least one direct NV12 frame counted at the encoder pipe.
            bool prepare = GpuFrameFormatPolicy.ShouldPrepareGpuEncoderInput(settings);

            // An anonymous object, so the JSON property names follow these member names; renaming
            // a member changes the report's keys.
            var proof = new
            {
                CardId = cardId,
                JobId = job.JobId,
                VariantName = variantName,
                OutputPath = outputPath,
                CreatedUtc = DateTime.UtcNow,
                Settings = new
                {
                    settings.Width,
                    settings.Height,
                    Fps = fps,
                    settings.HardwareAcceleration,
                    settings.VideoPreset,
                    settings.HardwareBitrateKbps,
                    settings.EnableStreamingRenderCore,
                    settings.StreamingFrameBufferCapacity,
                    settings.EnableGpuVideoDecode,
                    settings.EnableGpuEffectIsland,
                    settings.EnableZeroCopyPath,
                    settings.InteractivePreviewRenderPriority,
                    settings.EnableActiveGpuFrameContract,
                    settings.PreferGpuResidentIntermediateFrames,
                    settings.PreferGpuNv12OutputPrep,
                    settings.EnableGpuPackedNv12Readback,
                    settings.AllowCpuRgbaToNv12Fallback,
                    settings.PreferredGpuIntermediateFormat,
                    settings.PreferredEncoderInputPixelFormat,
                    settings.GpuFramePacketPoolCapacity,
                    settings.EnableGpuFriendlyVideoInputSegmentProducer,
                    settings.VideoInputDecodeSegmentSeconds,
                    settings.VideoInputDecodeSegmentMaxFrames,
                    settings.DisableVideoInputTempRawDecode,
                },
                SchedulerContract = new
                {
                    Class = job.SchedulerClass,
                    Priority = job.Priority,
                    job.PauseWhenInteractivePlaybackActive,
                    job.InteractivePlaybackHoldReleaseDelayMilliseconds,
                    job.CreatedUtc,
                    job.StartedUtc,
                    Notes = "Wave 3 routes draft previews behind interactive playback so ready tiles stay clickable/playable."
                },
                FrameStreamStats = job.FrameStreamStats is null ? null : new
                {
                    job.FrameStreamStats.Capacity,
                    job.FrameStreamStats.ExpectedFrameCount,
                    job.FrameStreamStats.FramesWritten,
                    job.FrameStreamStats.FramesRead,
                    job.FrameStreamStats.BytesWritten,
                    job.FrameStreamStats.BytesRead,
                    job.FrameStreamStats.GpuPacketsWritten,
                    job.FrameStreamStats.GpuPacketsRead,
                    job.FrameStreamStats.GpuResidentPacketsWritten,
                    job.FrameStreamStats.GpuResidentPacketsRead,
                    job.FrameStreamStats.ElapsedSeconds,
                    job.FrameStreamStats.InteractivePreviewPriority,
                },
                GpuFramePacketContract = new
                {
                    Created = counters.GpuFramePacketsCreated,
                    ResidentSurface = counters.GpuFramePacketsWithResidentSurface,
                    CpuBoundary = counters.GpuFramePacketsWithCpuBoundary,
                    CpuOnly = counters.GpuFramePacketsCpuOnly,
                    EncoderBoundary = counters.GpuFramePacketsEncoderBoundary,
                    Mismatch = counters.GpuFramePacketsGpuCpuMismatch,
                    CpuBoundaryUpdated = counters.GpuFramePacketsCpuBoundaryUpdated,
                    StreamWriteObserved = job.FrameStreamStats?.GpuPacketsWritten ?? 0,
                    StreamResidentObserved = job.FrameStreamStats?.GpuResidentPacketsWritten ?? 0,
                    Notes = "Category A+B Master 1 carries GPU frame packets through FrameContainer/stream/final assembler. CPU boundary still exists for FFmpeg pipe and CPU polish/overlay mismatches are reported."
                },
                VideoWholeClipDecodeContract = new
                {
                    Plans = counters.VideoDecodePlans,
                    HardwarePlans = counters.VideoDecodeHardwarePlans,
                    CpuPlans = counters.VideoDecodeCpuPlans,
                    FallbackRetries = counters.VideoDecodeFallbackRetries,
                    SegmentProducerRuns = counters.VideoInputSegmentProducerRuns,
                    Segments = counters.VideoInputDecodeSegments,
                    HardwareSegments = counters.VideoInputHardwareDecodeSegments,
                    CpuSegments = counters.VideoInputCpuDecodeSegments,
                    PacketsProduced = counters.VideoInputPacketsProduced,
                    SingleProcessLoopSegments = counters.VideoInputLoopSingleProcessSegments,
                    SegmentExpectedMiB = ToMiB(counters.VideoInputSegmentExpectedBytes),
                    PacketMiB = ToMiB(counters.VideoInputPacketBytes),
                    RawRgbaStdoutFrames = counters.VideoDecodeRawRgbaStdoutFrames,
                    RawRgbaTempFrames = counters.VideoDecodeRawRgbaTempFrames,
                    HardwareToCpuRgbaFrames = counters.VideoDecodeHardwareToCpuRgbaFrames,
                    CpuRgbaFrames = counters.VideoDecodeCpuRgbaFrames,
                    RepeatedFrames = counters.VideoDecodeRepeatedFrames,
                    DangerousWholeClipWarnings = counters.VideoDecodeWholeClipRiskWarnings,
                    FullVideoAccumulationAvoiding = counters.VideoDecodeRawRgbaTempFrames == 0,
                    FfmpegCliContractStatesCrossVendor = true,
                    Notes = "Category C final keeps FFmpeg CLI cross-vendor: video input is now bounded/segmented stdout and packet-aware. True D3D11 texture handoff from FFmpeg is intentionally not claimed."
                },
                PackedNv12Contract = new
                {
                    ProducedFromResidentSurface = counters.GpuPackedNv12ProducedFromResidentSurface,
                    ProducedFromCpuBoundaryUpload = counters.GpuPackedNv12ProducedFromCpuBoundaryUpload,
                    PreferredFramesAttached = counters.GpuPackedNv12PreferredFramesAttached,
                    PreferredFramesUsed = counters.GpuPackedNv12PreferredFramesUsed,
                    PreferredFramesUsedWithResidentSurface = counters.GpuPackedNv12PreferredFramesUsedWithResidentSurface,
                    PreferredFramesInvalidated = counters.GpuPackedNv12PreferredFramesInvalidated,
                    ProducerSkipped = counters.GpuPackedNv12ProducerSkipped,
                    ProducerFailed = counters.GpuPackedNv12ProducerFailed,
                    EncoderDirectNv12Frames = counters.EncoderPipeDirectNv12Frames,
                    CpuConvertedNv12Frames = counters.EncoderPipeCpuConvertedNv12Frames,
                    DirectRgbaFrames = counters.EncoderPipeDirectRgbaFrames,
                    EncoderInputMiB = ToMiB(counters.EncoderPipeInputBytes),
                    ProofStatus = !prepare || counters.EncoderPipeDirectNv12Frames > 0,
                    CpuRepackWarning = counters.EncoderPipeCpuConvertedNv12Frames > 0,
                    NotPresentIndicatesBypassedStaleFrame = counters.GpuPackedNv12PreferredFramesInvalidated,
                    Notes = "Category A+B Master 3 rejects stale preferred NV12 after CPU boundary changes and proves whether direct NV12 actually reached FFmpeg. CPU/libx264 fallback still receives the original RGBA boundary frame."
                },
                HiddenGpuCopyMetrics = new
                {
                    counters.SurfaceBatchRuns,
                    counters.SurfaceBatchPasses,
                    counters.SurfaceBatchFlushesSuppressed,
                    counters.SurfaceBundlePoolHits,
                    counters.SurfaceBundlePoolMisses,
                    counters.SurfaceBundlesReturned,
                    counters.ConstantBufferPoolHits,
                    counters.ConstantBufferPoolMisses,
                    counters.ConstantBuffersReturned,
                    counters.LivePooledRenderTargetSurfaces,
                    counters.LivePooledConstantBuffers,
                    Notes = "Wave 4 pools surface bundles and constant buffers, and suppresses per-pass flush inside GPU surface batches."
                },
                MotionAnchorContract = new
                {
                    counters.MotionAnchorFieldsGenerated,
                    counters.MotionAnchorFieldsWithTemporal,
                    counters.MotionAnchorAnchorsGenerated,
                    counters.MotionAnchorParamsApplied,
                    AverageConfidence = counters.MotionAnchorAverageConfidence,
                    Notes = "Wave 5 estimates a temporal motion/anchor field from runtime frames and feeds anchor center, radius and direction into SD/BeatFX GPU shader parameters."
                },
                ProFxGraphContract = new
                {
                    counters.ProFxGraphsBuilt,
                    counters.ProFxGraphStagesBuilt,
                    counters.ProFxGraphSkipped,
                    Notes = "Wave 6 expands supported SD/Beat effects into real Pro-FX GPU graph chains: primary pass, motion trail/glow, directional distortion, impact and final grade stages inside the Surface Batch Runner."
                },
                EncoderBoundaryAccounting = new
                {
                    RgbaBoundaryEstimatedMiB = ToMiB(rgbaEstimate),
                    Nv12EstimatedMiB = ToMiB(nv12Estimate),
                    EncoderInputEstimatedMiB = ToMiB(preferredEstimate),
                    EstimatedFfmpegReadbackMiBRemoved = ToMiB(Math.Max(0L, rgbaEstimate - preferredEstimate)),
                    EncoderInputPixelFormat = preferred,
                    settings.EnableActiveGpuFrameContract,
                    PreferGpuNv12OutputPrep = prepare,
                    EffectiveEncoderInputPixelFormat = prepare ? preferred : "rgba",
                    FfmpegPipeAcceptsPreferredNv12 = true,
                    settings.EnableGpuPackedNv12Readback,
                    settings.AllowCpuRgbaToNv12Fallback,
                    CurrentReadbackFromReport = job.GpuPipelineReport?.HasReadback ?? false,
                    GpuNv12PrepUsed = false,
                    Notes = "Direct D3D11 encoder zero-copy is intentionally not claimed. This is a reduced-readback bridge: preferred NV12 frames are accepted by the FFmpeg pipe when produced."
                },
                GpuPipelineReport = new
                {
                    Summary = job.GpuPipelineReport?.Summary,
                    FullGpuPath = job.GpuPipelineReport?.FullGpuPath,
                    ActiveGpuFrameContractRequested = job.GpuPipelineReport?.ActiveGpuFrameContractRequested,
                    GpuNv12OutputPrepRequested = job.GpuPipelineReport?.GpuNv12OutputPrepRequested,
                    PreferredEncoderInputPixelFormat = job.GpuPipelineReport?.PreferredEncoderInputPixelFormat,
                    HasGpuWork = job.GpuPipelineReport?.HasGpuWork,
                    HasCpuFallback = job.GpuPipelineReport?.HasCpuFallback,
                    HasReadback = job.GpuPipelineReport?.HasReadback,
                    Stages = stages.Select(x => new
                    {
                        Stage = x.Stage.ToString(),
                        x.Required,
                        x.GpuRequested,
                        x.GpuAvailable,
                        x.UsedGpu,
                        x.UsedCpuFallback,
                        x.BackendName,
                        x.KernelOrEncoder,
                        x.Decision,
                        x.Reason,
                        x.FrameCount,
                    }).ToList(),
                }
            };

            // Reports are grouped in one folder per card, named from the Guid in N format (32 hex
            // digits, no dashes).
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "BeatMusicGpuVideoPath", cardId.ToString("N"));
            // CreateDirectory also creates any missing Logs and BeatMusicGpuVideoPath parent
            // folders and does nothing when the folder already exists; if the base directory
            // cannot be written, the exception goes to the catch below.
            Directory.CreateDirectory(dir);
            // Only letters, digits, '-' and '_' are kept in the variant part of the file name; a
            // null or fully stripped name becomes "variant".
            string safeVariant = string.Concat((variantName ?? "variant").Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_'));
            // string.Concat never returns null here, but it returns an empty string when every
            // character was removed, for example "###" gives "" and then "variant", while "Neon
            // Drop #2" becomes "NeonDrop2"; char.IsLetterOrDigit keeps non-ASCII letters and
            // digits too.
            if (string.IsNullOrWhiteSpace(safeVariant)) safeVariant = "variant";
            // A UTC timestamp down to milliseconds keeps repeated previews of the same variant
            // from overwriting each other.
            string file = Path.Combine(dir, $"gpu_video_path_{safeVariant}_{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}.json");
            // The anonymous object is serialized with indentation only and no custom converters,
            // so properties appear in declaration order, enum values such as SchedulerClass and
            // Priority are written as numbers, and DateTime values use the ISO 8601 form; a file
            // with the same name would be replaced.
            File.WriteAllText(file, JsonSerializer.Serialize(proof, new JsonSerializerOptions { WriteIndented = true }));
            // The log line is written only after WriteAllText returns, so a logged path always
            // names a file that was written; it records the caller's variantName unchanged rather
            // than the stripped file-name form.
            Log.Information("[BEAT_GPU_VIDEO_PATH_PROOF] Card={CardId} Job={JobId} Variant={Variant} Path={Path}", cardId, job.JobId, variantName, file);
            // The returned path is the full path built from the application base directory, so
            // callers can open it directly.
            return file;
        }
        catch (Exception ex)
        {
            // Passing the exception as the first argument lets Serilog keep its type and stack
            // trace; at Debug level it is dropped whenever the configured minimum level is higher,
            // so a failed report may leave no trace at all.
            Log.Debug(ex, "[BEAT_GPU_VIDEO_PATH_PROOF_FAIL] Card={CardId} Variant={Variant}", cardId, variantName);
            // The failure result is the same null as the result when reports are switched off, so
            // a caller cannot tell the two apart from the return value alone.
            return null;
        }
    }

    /// <summary>
    /// Zero and negative byte counts are both reported as 0 MiB; for example, 8,294,400 bytes gives
    /// about 7.91.
    /// </summary>
    private static double ToMiB(long bytes)
        => bytes > 0 ? bytes / 1024.0 / 1024.0 : 0.0;
}
