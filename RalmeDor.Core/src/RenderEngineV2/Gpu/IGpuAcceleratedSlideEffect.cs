/*
 * A slide effect that also reports its GPU backend, kernel, executor availability and CPU
 * fallback; implementers still supply ISlideEffect.RenderAsync.
 */
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public interface IGpuAcceleratedSlideEffect : ISlideEffect
{
    string GpuBackendName { get; }
    string GpuKernelName { get; }
    bool IsGpuExecutorAvailable { get; }
    string CpuFallbackBehavior { get; }
}
