/*
 * Decides whether a job's surface frame contract is usable by running cheap checks first and
 * asking the executor only when it can answer. A null job or executor, a disabled contract flag,
 * or an executor without the provider interface each yields a Missing report that carries the
 * cause as its reason.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

public static class NativeGpuSurfaceContractValidator
{
    public static NativeGpuSurfaceContractReport Evaluate(RenderJob? job, INativeGpuPipelineExecutor? executor)
    {
        if (job == null) return NativeGpuSurfaceContractReport.Missing("RenderJob is null.");
        if (executor == null) return NativeGpuSurfaceContractReport.Missing("Native GPU executor is null.");
        if (job.OutputSettings?.EnableNativeGpuSurfaceFrameContract != true)
            return NativeGpuSurfaceContractReport.Missing("EnableNativeGpuSurfaceFrameContract is false.");
        if (executor is not INativeGpuSurfaceContractProvider provider)
            return NativeGpuSurfaceContractReport.Missing($"Executor '{executor.Name}' does not implement INativeGpuSurfaceContractProvider.");

        var report = provider.EvaluateSurfaceContract(job) ?? NativeGpuSurfaceContractReport.Missing("Surface provider returned no report.");
        // Keeps a provider's report from claiming native main readiness without an available
        // contract.
        if (!report.ContractAvailable) report.CanRunNativeMain = false;
        return report;
    }
}
