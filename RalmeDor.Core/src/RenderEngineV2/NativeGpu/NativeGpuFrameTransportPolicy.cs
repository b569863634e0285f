using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Serilog;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu;

/// <summary>
/// Builds the frame transport report of a job and logs it once per job and source.
/// </summary>
public static class NativeGpuFrameTransportPolicy
{
    public static NativeGpuFrameTransportReport CaptureAndLog(RenderJob? job, GpuResourceRuntimeSnapshot? runtime, string source)
    {
        var report = NativeGpuFrameTransportReport.From(job, runtime);
        string key = "NativeGpuFrameTransport:" + (source ?? string.Empty);
        if (job == null || job.TryRaiseWarningOnce(key))
        {
            Log.Information(
                "[NATIVE_GPU_FRAME_TRANSPORT] Job={JobId} Source={Source} Role={Role} {Summary}",
                job?.JobId ?? System.Guid.Empty,
                source ?? string.Empty,
                report.SelectedRole,
                report.BuildSummary());
        }
        return report;
    }
}
