/*
 * Evaluates a render job against the hero FX pro contract and returns a report.
 */
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ResourceOptions = Vortice.Direct3D11.ResourceOptionFlags;

namespace RalmeDor.Core.RenderEngineV2.NativeGpu.HeroFx;

public interface INativeGpuHeroFxProProvider
{
    NativeGpuHeroFxProContractReport EvaluateHeroFxProContract(
        RenderJob job);
}
