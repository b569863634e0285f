/*
 * Audits a job against a capability, such as the one INativeGpuPipelineExecutor.Evaluate returns.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.FinalAudit;

public interface INativeGpuFinalAuditProvider
{
    NativeGpuFinalAuditContractReport EvaluateFinalAuditContract(
        RenderJob job,
        NativeGpuExecutorCapability capability);
}
