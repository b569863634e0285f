using Serilog;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace RalmeDor.App.Effects.Gpu.D3D11;

public sealed partial class GpuD3D11ShaderExecutor
{
    private static readonly FeatureLevel[] DeviceFeatureLevels =
    {
        FeatureLevel.Level_11_1,
        FeatureLevel.Level_11_0
    };

    /// <summary>
    /// Creates a hardware Direct3D 11 device (BGRA and video support, as the encoder handoff and
    /// the WPF surfaces need) and the pass helpers that share it. Throws when no device can be
    /// created.
    /// </summary>
    public GpuD3D11ShaderExecutor()
    {
        var hr = Vortice.Direct3D11.D3D11.D3D11CreateDevice(
            null,
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            DeviceFeatureLevels,
            out ID3D11Device? device,
            out FeatureLevel featureLevel,
            out ID3D11DeviceContext? context);
        if (hr.Failure || device == null || context == null)
        {
            device?.Dispose();
            context?.Dispose();
            throw new InvalidOperationException($"[GPU_D3D11_DEVICE_FAIL] D3D11CreateDevice failed: 0x{hr.Code:X8}.");
        }

        Device = device;
        Context = context;
        _fullscreenPass = new GpuFullscreenPass(Device, Context);
        _materialTextureRegistry = new GpuMaterialTextureRegistry(Device);
        _heroFxMaterialAtlasProvider = new GpuHeroFxMaterialAtlasSrvProvider(Device);
        Log.Information("[GPU_D3D11_DEVICE_READY] FeatureLevel={FeatureLevel}", featureLevel);
    }
}
