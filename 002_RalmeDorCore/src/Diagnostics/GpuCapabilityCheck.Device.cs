using System;
using Serilog;
using Vortice.DXGI;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace RalmeDor.Core.Diagnostics
{
    public static partial class GpuCapabilityCheck
    {
        private static readonly FeatureLevel[] DeviceFeatureLevels =
        {
            FeatureLevel.Level_11_1,
            FeatureLevel.Level_11_0,
            FeatureLevel.Level_10_1,
            FeatureLevel.Level_10_0
        };

        /// <summary>
        /// Creates a throwaway D3D11 device on the adapter; a hardware adapter that yields a device
        /// sets HasHardwareSupport. Software adapters are logged but never count.
        /// </summary>
        private static void TryCreateDevice(uint index, IDXGIAdapter1 adapter, bool isSoftware)
        {
            try
            {
                var hr = D3D11.D3D11CreateDevice(
                    adapter,
                    DriverType.Unknown,
                    DeviceCreationFlags.BgraSupport,
                    DeviceFeatureLevels,
                    out ID3D11Device? device,
                    out FeatureLevel featureLevel,
                    out ID3D11DeviceContext? context);

                using (device)
                using (context)
                {
                    bool ok = hr.Success && device != null;
                    Log.Information("[GPU_DEVICE] Index={Index} Created={Created} FeatureLevel={FeatureLevel} Software={Soft}",
                        index, ok, featureLevel, isSoftware);

                    if (ok && !isSoftware)
                        HasHardwareSupport = true;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[GPU_DEVICE_FAIL] Index={Index}", index);
            }
        }
    }
}
