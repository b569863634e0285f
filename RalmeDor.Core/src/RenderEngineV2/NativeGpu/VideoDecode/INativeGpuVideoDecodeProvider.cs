/*
 * Contract that checks a render job against native GPU video decode support and returns a report.
 */
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.VideoDecode;

public interface INativeGpuVideoDecodeProvider
{
    NativeGpuVideoDecodeContractReport EvaluateVideoDecodeContract(RenderJob job);
}
