/*
 * Logs whether a job's video decode ran as its output settings expect, reading the job's counters
 * from GpuResourceRuntimeCounters.Snapshot. It does nothing when GPU video decode is off or no
 * decode plan was counted. Otherwise it may log up to three warnings and then one information line
 * with the decode and segment totals, tagged with the caller's stage name.
 */
using System;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public static class GpuVideoInputCategoryCVerifier
{
    /// <summary>
    /// Logger that carries this class's type as its source context.
    /// </summary>
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(GpuVideoInputCategoryCVerifier));

    public static void Verify(RenderJob job, string stage)
    {
        if (job == null)
        {
            throw new ArgumentNullException(nameof(job));
        }

        var settings = job.OutputSettings;
        if (settings == null || !settings.EnableGpuVideoDecode)
        {
            return;
        }

        var snapshot = GpuResourceRuntimeCounters.Snapshot(job.JobId);
        // Zero or negative plans mean decode never ran for the job, so nothing is logged at all.
        if (snapshot.VideoDecodePlans <= 0)
        {
            return;
        }

        if (settings.EnableGpuFriendlyVideoInputSegmentProducer && snapshot.VideoInputSegmentProducerRuns <= 0)
        {
            Log.Warning(
                "[GPU_CATEGORY_C_SEGMENT_PRODUCER_MISSING] JobId={JobId} Stage={Stage} DecodePlans={Plans} Reason=Video decode ran but the bounded Category-C segment producer did not report activity.",
                job.JobId,
                stage,
                snapshot.VideoDecodePlans);
        }

        if (settings.DisableVideoInputTempRawDecode && snapshot.VideoDecodeRawRgbaTempFrames > 0)
        {
            Log.Warning(
                "[GPU_CATEGORY_C_TEMP_RAW_STILL_USED] JobId={JobId} Stage={Stage} TempFrames={TempFrames} Reason=Temp .rgba video decode is disabled for production but frames were still produced through that path.",
                job.JobId,
                stage,
                snapshot.VideoDecodeRawRgbaTempFrames);
        }

        // A threshold of zero or less turns this warning off. With a threshold of 1,073,741,824
        // and 1,610,612,736 raw bytes, the warning fires and logs 1536.0 MiB; a total equal to the
        // threshold also fires.
        if (settings.WarnCpuRgbaVideoDecodePipeBytes > 0 &&
            snapshot.VideoDecodeRawRgbaBytes >= settings.WarnCpuRgbaVideoDecodePipeBytes)
        {
            Log.Warning(
                "[GPU_CATEGORY_C_CPU_RGBA_INPUT_BUDGET_HIGH] JobId={JobId} Stage={Stage} RawRgbaMiB={MiB:F1} Segments={Segments} Reason=FFmpeg CLI still hands RGBA to .NET; this is allowed, but the clip is heavy and should stay segmented.",
                job.JobId,
                stage,
                snapshot.VideoDecodeRawRgbaBytes / 1024.0 / 1024.0,
                snapshot.VideoInputDecodeSegments);
        }

        // Reached whenever decode plans exist, whether or not any warning was logged.
        Log.Information(
            "[GPU_CATEGORY_C_PROOF] JobId={JobId} Stage={Stage} Plans={Plans} HwPlans={HwPlans} CpuPlans={CpuPlans} SegmentedRuns={Runs} Segments={Segments} Packets={Packets} TempFrames={TempFrames} RawRgbaMiB={MiB:F1}",
            job.JobId,
            stage,
            snapshot.VideoDecodePlans,
            snapshot.VideoDecodeHardwarePlans,
            snapshot.VideoDecodeCpuPlans,
            snapshot.VideoInputSegmentProducerRuns,
            snapshot.VideoInputDecodeSegments,
            snapshot.VideoInputPacketsProduced,
            snapshot.VideoDecodeRawRgbaTempFrames,
            snapshot.VideoDecodeRawRgbaBytes / 1024.0 / 1024.0);
    }
}
