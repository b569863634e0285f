/*
 * Records how video decode went for a job by upserting the Decode stage into the job's GPU
 * pipeline report, built from the decision, frame count, reason, producer name and CPU RGBA byte
 * total.
 */
using System;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public static class GpuVideoDecodeStageReporter
{
    public static void MarkDecodeStage(RenderJob job, GpuVideoDecodeDecision decision, int frames, string reason, string producer, long cpuRgbaBytes)
    {
        if (job == null)
        {
            throw new ArgumentNullException(nameof(job));
        }

        if (decision == null)
        {
            throw new ArgumentNullException(nameof(decision));
        }

        // Must run before the upsert below, which reads GpuPipelineReport directly.
        job.EnsureGpuPipelineReport();
        var gpuRequested = job.OutputSettings?.EnableGpuVideoDecode ?? false;
        // Marks a CPU fallback only when GPU decode was requested but the decision is not
        // hardware; with GPU decode turned off, a CPU decision is not counted as a fallback.
        var cpuFallback = !decision.UseHardwareDecode && gpuRequested;
        // Negative byte counts are clamped, so -5 is reported as Bytes=0; the frame count is
        // clamped the same way.
        var cpuRgbaText = decision.EmitsCpuRgbaFrames
            ? $" CPU RGBA handoff remains. Bytes={Math.Max(0L, cpuRgbaBytes)}."
            : string.Empty;

        job.GpuPipelineReport.UpsertStage(new GpuPipelineStageStatus
        {
            Stage = GpuPipelineStageKind.Decode,
            Required = true,
            GpuRequested = gpuRequested,
            GpuAvailable = decision.UseHardwareDecode,
            UsedGpu = decision.UseHardwareDecode,
            UsedCpuFallback = cpuFallback,
            BackendName = decision.BackendName,
            KernelOrEncoder = "FFmpeg video decode / " + (producer ?? "unknown"),
            Decision = decision.UseHardwareDecode ? "Hardware-assisted decode produced frames." + cpuRgbaText : "CPU decode produced frames." + cpuRgbaText,
            Reason = reason ?? decision.Reason,
            FrameCount = Math.Max(0, frames)
        });
    }
}
