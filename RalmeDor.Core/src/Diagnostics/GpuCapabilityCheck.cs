/*
 * Enumerates every DXGI adapter through a DXGI 1.1 factory, logs each adapter's name, dedicated
 * video memory and software flag, and passes it to TryCreateDevice; after the last adapter it logs
 * HasHardwareSupport as the summary. Run resets HasHardwareSupport to false first, so a repeat
 * call does not carry over an earlier result. Any exception stops the scan and is logged instead
 * of thrown.
 */
using System;
using Serilog;
using Vortice.DXGI;
using Vortice.Direct3D;
using Vortice.Direct3D11;

namespace RalmeDor.Core.Diagnostics
{
    public static partial class GpuCapabilityCheck
    {
        public static bool HasHardwareSupport { get; private set; } = false;

        public static void Run()
        {
            HasHardwareSupport = false;

            try
            {
                Log.Information("=== GPU Capability Check (D3D11/DXGI) ===");

                using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();

                uint index = 0;

                // Indices are tried in order from 0, and the loop ends at the first index where
                // EnumAdapters1 fails or returns no adapter.
                while (true)
                {
                    var hr = factory.EnumAdapters1(index, out var adapter);

                    if (hr.Failure || adapter == null)
                        break;

                    // The adapter is disposed after each pass, even when TryCreateDevice throws.
                    using (adapter)
                    {
                        var desc = adapter.Description1;

                        var isSoftware = desc.Flags.HasFlag(AdapterFlags.Software);
                        var vram = ToMegabytes(desc.DedicatedVideoMemory);

                        Log.Information("[GPU_ADAPTER] Index={Index} Name={Name} VRAM={VRAM}MB Software={Soft}",
                            index, (desc.Description ?? string.Empty).Trim(), vram, isSoftware);

                        TryCreateDevice(index, adapter, isSoftware);
                    }

                    index++;
                }

                Log.Information("[GPU_SUMMARY] HardwareSupport={Support}", HasHardwareSupport);
                Log.Information("=== GPU Check Complete ===");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[GPU_CHECK_EXCEPTION] GPU capability check failed.");
            }
        }

        /// <summary>
        /// Divides by 1024 twice with truncation, e.g. 4,294,967,296 bytes gives 4096 MB and
        /// 1,048,575 bytes gives 0.
        /// </summary>
        private static long ToMegabytes(nuint bytes)
        {
            // nuint (unsigned pointer-sized int) -> safe conversion

            ulong value = bytes;

            // Above long.MaxValue the cast would go negative, so the result is capped at
            // long.MaxValue / 1048576 instead.
            if (value > long.MaxValue)
                return long.MaxValue / (1024 * 1024);

            return (long)(value / 1024UL / 1024UL);
        }
    }
}
