/*
 * Checks whether a render job's video inputs can enter the native GPU pipeline as decoded
 * surfaces. It asks the executor's decode provider only after the cheaper checks pass, then
 * records the provider's outcome in the runtime counters.
 */
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.VideoDecode;

public static class NativeGpuVideoDecodeContractValidator
{
    public static NativeGpuVideoDecodeContractReport Evaluate(RenderJob? job, INativeGpuPipelineExecutor? executor)
    {
        if (job == null) return NativeGpuVideoDecodeContractReport.Missing("RenderJob is null.");
        if (executor == null) return NativeGpuVideoDecodeContractReport.Missing("Native GPU executor is null.");

        var inputs = NativeGpuVideoInputInspector.Describe(job);
        // Inputs are checked before the opt-in flag, so a job without video passes even when the
        // flag is off.
        if (inputs.Count == 0)
        {
            return NativeGpuVideoDecodeContractReport.NotRequired("Render job has no video input sources; Category C decode is not required for this job.");
        }

        if (job.OutputSettings?.EnableNativeGpuVideoDecodeSurfaceInput != true)
        {
            return NativeGpuVideoDecodeContractReport.Missing("EnableNativeGpuVideoDecodeSurfaceInput is false.");
        }

        if (executor is not INativeGpuVideoDecodeProvider provider)
        {
            return NativeGpuVideoDecodeContractReport.Missing($"Executor '{executor.Name}' does not implement INativeGpuVideoDecodeProvider.");
        }

        var report = provider.EvaluateVideoDecodeContract(job) ?? NativeGpuVideoDecodeContractReport.Missing("Video decode provider returned no report.");
        if (!report.ContractAvailable) report.CanRunNativeMain = false;
        // Only reports that reach a provider are counted; the early Missing and NotRequired
        // returns above leave the counters untouched.
        GpuResourceRuntimeCounters.NativeVideoDecodeContractEvaluated(report.ContractRequired, report.CanRunNativeMain, report.PlannedSurfaceFrames, report.CpuDecodeFallbackRequired);
        return report;
    }
}
