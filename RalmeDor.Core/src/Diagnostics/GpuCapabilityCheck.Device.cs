using System;
using Serilog;
using Vortice.DXGI;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace RalmeDor.Core.Diagnostics
{
    public static partial class GpuCapabilityCheck
    {
        /// <summary>
        /// Listed highest first; device creation takes the first level the adapter supports, so an
        /// adapter that reaches only 11_0 still passes.
        /// </summary>
        private static readonly FeatureLevel[] RequiredFeatureLevels =
        {
            FeatureLevel.Level_11_1,
            FeatureLevel.Level_11_0
        };

        /// <summary>
        /// Creates a throwaway D3D11 device on the adapter; a hardware adapter that reaches feature
        /// level 11 sets HasHardwareSupport. Software adapters are logged but never count.
        /// </summary>
        private static void TryCreateDevice(uint index, IDXGIAdapter1 adapter, bool isSoftware)
        {
            try
            {
                // D3D11 requires DriverType.Unknown whenever a specific adapter is passed; any
                // other driver type makes creation fail.
                var hr = D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport, RequiredFeatureLevels, out ID3D11Device? device);
                if (hr.Failure || device == null)
                {
                    Log.Warning("[GPU_DEVICE_FAIL] Index={Index} HResult={HResult}", index, hr.Code);
                    return;
                }

                // The device only proves support, so it is released as soon as the level is
                // logged.
                using (device)
                {
                    Log.Information("[GPU_DEVICE_OK] Index={Index} FeatureLevel={Level} Software={Soft}", index, device.FeatureLevel, isSoftware);
                    if (!isSoftware)
                        HasHardwareSupport = true;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[GPU_DEVICE_EXCEPTION] Index={Index}", index);
            }
        }
    }
}
