/*
 * Evaluates a render job against the native GPU surface contract and returns a report, the same
 * shape as the other NativeGpu providers.
 */
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.RenderEngineV2.Ranking;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.Surfaces;

public interface INativeGpuSurfaceContractProvider
{
    NativeGpuSurfaceContractReport EvaluateSurfaceContract(
        RenderJob job);
}
