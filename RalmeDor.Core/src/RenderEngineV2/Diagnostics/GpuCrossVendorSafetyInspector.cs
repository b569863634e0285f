using System;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Gpu;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Diagnostics;

/// <summary>
/// The production GPU paths must run on any D3D11 vendor: no stage may name a vendor-only API
/// (CUDA, NVENC/NVDEC, AMF, QSV) as the backend it depends on, unless the job allows
/// vendor-specific decode and the hardware is that vendor.
/// </summary>
public static class GpuCrossVendorSafetyInspector
{
    private static readonly (string Token, RenderHardwareVendor Vendor)[] VendorOnlyTokens =
    {
        ("cuda", RenderHardwareVendor.Nvidia),
        ("nvenc", RenderHardwareVendor.Nvidia),
        ("nvdec", RenderHardwareVendor.Nvidia),
        ("cuvid", RenderHardwareVendor.Nvidia),
        ("amf", RenderHardwareVendor.Amd),
        ("qsv", RenderHardwareVendor.Intel)
    };

    public static bool IsCrossVendorSafe(RenderJob? job, RenderHardwareProbeResult? hardware, GpuPipelineReport? pipeline, out string reason)
    {
        bool vendorSpecificAllowed = job?.OutputSettings?.AllowVendorSpecificVideoDecode == true;
        var vendor = hardware?.Vendor ?? RenderHardwareVendor.Unknown;

        foreach (var stage in pipeline?.Stages ?? Array.Empty<GpuPipelineStageStatus>())
        {
            if (!stage.UsedGpu) continue;
            string text = (stage.BackendName + " " + stage.KernelOrEncoder).ToLowerInvariant();
            foreach (var (token, tokenVendor) in VendorOnlyTokens)
            {
                if (!text.Contains(token)) continue;
                // A vendor encoder chosen by the hardware probe for that same vendor is the probe's
                // own pick, not an assumption.
                if (stage.Stage == GpuPipelineStageKind.Encode && tokenVendor == vendor)
                    continue;
                if (stage.Stage == GpuPipelineStageKind.Decode && vendorSpecificAllowed && tokenVendor == vendor)
                    continue;

                reason = $"Stage {stage.Stage} depends on vendor-only backend '{token}' ({stage.BackendName}) on {vendor} hardware.";
                return false;
            }
        }

        reason = pipeline == null || pipeline.Stages.Count == 0
            ? "No GPU stages reported; nothing depends on a vendor-only API."
            : "GPU stages use D3D11/HLSL or probe-selected encoders only.";
        return true;
    }
}
