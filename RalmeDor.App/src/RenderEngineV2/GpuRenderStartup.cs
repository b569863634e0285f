using System;
using RalmeDor.App.Effects.Gpu.D3D11;
using RalmeDor.App.Effects.Gpu.VideoStory;
using RalmeDor.App.Features.VisualEffects;
using RalmeDor.App.RenderEngineV2.NativeGpu;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.NativeGpu.VideoInput;
using Serilog;

namespace RalmeDor.App.RenderEngineV2;

/// <summary>
/// Registers the App's slide effects and GPU surface decoder with the render engine. The CPU
/// pass-through comes first, since every hybrid effect falls back to it; the GPU effects and the
/// surface decoder share the process-wide D3D11 device. When the device cannot be created, only
/// the pass-through is registered and rendering keeps its CPU and FFmpeg paths.
/// </summary>
public static class GpuRenderStartup
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(GpuRenderStartup));

    public static void Initialize()
    {
        EffectRegistry.Register(VideoStoryEffectCatalog.PassThroughEffectId, new VsPassThroughEffect());
        EffectRegistry.SetEffectKeyContract(VideoStoryEffectCatalog.PassThroughEffectId, EffectMediaContract.MediaSafeSingleSource);

        try
        {
            var gpu = new GpuPixelKernelExecutor(GpuD3D11SharedContext.Instance.Executor, new GpuKernelRegistry());
            VideoStoryEffectRegistry.RegisterAll(gpu);
            SceneDirectorEffectRegistry.RegisterAll(gpu);
            GmadEffectRegistry.RegisterAll(gpu);
            NativeGpuVideoSurfaceDecodeRouter.Register(new D3D11NativeGpuVideoSurfaceDecoder());
            Log.Information("[GPU_RENDER_STARTUP] Effects={Effects} SurfaceDecoders={Decoders}",
                EffectRegistry.GetCapabilitySnapshot().Count, NativeGpuVideoSurfaceDecodeRouter.RegisteredCount);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GPU_RENDER_STARTUP_FAIL] Direct3D 11 effects not registered. Action=CpuPassThroughAndFfmpeg");
        }

        SharedVisualEffectStartupHealthGate.LogStartupHealth();
    }
}
