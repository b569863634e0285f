using Serilog;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Whether GPU effects can run here: a hardware Direct3D 11 device (feature level 11.0 or higher)
/// can be created. Probed once; anywhere but Windows it is false.
/// </summary>
public static class GpuCapability
{
    private static readonly Lazy<bool> Probe = new(ProbeDevice, LazyThreadSafetyMode.ExecutionAndPublication);

    public static bool IsAvailable => Probe.Value;

    private static bool ProbeDevice()
    {
        if (!OperatingSystem.IsWindows())
            return false;

        try
        {
            var hr = Vortice.Direct3D11.D3D11.D3D11CreateDevice(
                null,
                DriverType.Hardware,
                DeviceCreationFlags.BgraSupport,
                new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 },
                out ID3D11Device? device,
                out FeatureLevel level,
                out ID3D11DeviceContext? context);
            using (device)
            using (context)
            {
                bool available = hr.Success && device != null;
                Log.Information("[GPU_CAPABILITY] Available={Available} FeatureLevel={FeatureLevel}", available, available ? level.ToString() : "none");
                return available;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[GPU_CAPABILITY] Direct3D 11 device probe failed.");
            return false;
        }
    }
}
