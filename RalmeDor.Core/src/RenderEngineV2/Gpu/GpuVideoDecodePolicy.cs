/*
 * Models a video decode choice and the policy that makes it. Decide returns a CPU decision unless
 * GPU decode is enabled, a Direct3D device is present and the vendor is neither unknown nor the
 * basic adapter; only then does it hand off to GpuVideoDecodeHwAccelProbe. Every decision built
 * here reports CPU RGBA output, hardware or not.
 */
using System;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public sealed class GpuVideoDecodeDecision
{
    public bool UseHardwareDecode { get; set; }
    public string InputArguments { get; set; } = string.Empty;
    public string BackendName { get; set; } = string.Empty;
    public string HardwareApi { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Both factories set this to true, so hardware decisions still report that frames are handed
    /// over as CPU RGBA.
    /// </summary>
    public bool EmitsCpuRgbaFrames { get; set; } = true;
    public string OutputMode { get; set; } = "raw-rgba-pipe";

    public static GpuVideoDecodeDecision Cpu(string reason)
    {
        return new GpuVideoDecodeDecision
        {
            UseHardwareDecode = false,
            InputArguments = string.Empty,
            BackendName = "CPU decode",
            HardwareApi = "none",
            Reason = reason ?? string.Empty,
            EmitsCpuRgbaFrames = true,
            OutputMode = "cpu-rgba"
        };
    }

    /// <summary>
    /// Shorthand that fills the API with auto and a stock reason; blank values passed to the full
    /// overload get the same defaults.
    /// </summary>
    public static GpuVideoDecodeDecision Hardware(string backend, string arguments)
    {
        return Hardware(backend, arguments, "auto", "Hardware-assisted video decode requested.");
    }

    /// <summary>
    /// Blank backend, API and reason are replaced by defaults, and non-blank ones are trimmed; null
    /// arguments become empty but are otherwise left as given, untrimmed.
    /// </summary>
    public static GpuVideoDecodeDecision Hardware(string backend, string arguments, string hardwareApi, string reason)
    {
        return new GpuVideoDecodeDecision
        {
            UseHardwareDecode = true,
            InputArguments = arguments ?? string.Empty,
            BackendName = string.IsNullOrWhiteSpace(backend) ? "FFmpeg hwaccel" : backend.Trim(),
            HardwareApi = string.IsNullOrWhiteSpace(hardwareApi) ? "auto" : hardwareApi.Trim(),
            Reason = string.IsNullOrWhiteSpace(reason) ? "Hardware-assisted video decode requested." : reason.Trim(),
            EmitsCpuRgbaFrames = true,
            OutputMode = "hardware-decode-to-cpu-rgba"
        };
    }
}

public static class GpuVideoDecodePolicy
{
    public static GpuVideoDecodeDecision Decide(RenderJob job, string ffmpegPath)
    {
        if (job == null)
        {
            throw new ArgumentNullException(nameof(job));
        }

        var settings = job.OutputSettings;
        if (settings == null || !settings.EnableGpuVideoDecode)
        {
            return GpuVideoDecodeDecision.Cpu("GPU video decode is disabled in output settings.");
        }

        // Reuses a probe already stored on the job, or probes once and stores the result back so
        // later calls skip probing; the report, if present, receives the same result.
        var hardware = job.HardwareProbe ?? RenderHardwareProbe.Probe(ffmpegPath);
        job.HardwareProbe = hardware;
        job.GpuPipelineReport?.AttachHardware(hardware);
        if (!hardware.Direct3DDeviceAvailable)
        {
            return GpuVideoDecodeDecision.Cpu("Direct3D device is unavailable for hardware decode.");
        }

        // Unknown and MicrosoftBasic vendors both fall to CPU before any FFmpeg probe runs.
        if (hardware.Vendor == RenderHardwareVendor.Unknown || hardware.Vendor == RenderHardwareVendor.MicrosoftBasic)
        {
            return GpuVideoDecodeDecision.Cpu("No supported hardware GPU adapter was detected for video decode.");
        }

        return GpuVideoDecodeHwAccelProbe.Resolve(job, ffmpegPath, hardware);
    }
}
