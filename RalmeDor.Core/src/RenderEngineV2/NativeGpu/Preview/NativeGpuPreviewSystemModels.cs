/*
 * Preview quality tiers rising from LowProxy (1) to FullHd (4), with Unknown at 0, and a provider
 * that reports a job's preview system contract.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Preview;

public enum NativeGpuPreviewQualityTier
{
    Unknown = 0,
    LowProxy = 1,
    Draft = 2,
    Hd = 3,
    FullHd = 4
}

public interface INativeGpuPreviewSystemProvider
{
    NativeGpuPreviewSystemContractReport EvaluatePreviewSystemContract(
        RenderJob job);
}
