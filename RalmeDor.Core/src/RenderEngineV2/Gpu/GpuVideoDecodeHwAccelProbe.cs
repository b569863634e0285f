/*
 * Picks an FFmpeg -hwaccel method by running the executable with -hwaccels once per path and
 * caching the combined output text. Resolve checks its inputs, reads that text through
 * ReadHwAccels, lets ChooseHwAccel rank the listed methods against output settings and GPU vendor,
 * and wraps the pick in a hardware decision. Failed, timed-out or empty probes all become empty
 * text, which maps to auto.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Assembler;
using RalmeDor.Core.RenderEngineV2.Diagnostics;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public static class GpuVideoDecodeHwAccelProbe
{
    /// <summary>
    /// Process-wide cache keyed by executable path, ignoring case; empty results from failed probes
    /// are cached too and are not retried while the process lives.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> HwAccelCache = new(StringComparer.OrdinalIgnoreCase);

    public static GpuVideoDecodeDecision Resolve(RenderJob job, string ffmpegPath, RenderHardwareProbeResult hardware)
    {
        if (job == null)
        {
            throw new ArgumentNullException(nameof(job));
        }

        if (hardware == null)
        {
            throw new ArgumentNullException(nameof(hardware));
        }

        var settings = job.OutputSettings ?? new RenderOutputSettings();
        var hwaccels = ReadHwAccels(ffmpegPath);
        var selected = ChooseHwAccel(hwaccels, settings, hardware.Vendor);
        if (string.IsNullOrWhiteSpace(selected))
        {
            return GpuVideoDecodeDecision.Cpu("FFmpeg did not expose a cross-vendor hardware decode API for this machine.");
        }

        // The arguments end with a space, as in "-hwaccel d3d11va ", so text appended directly
        // after them stays a separate token.
        return GpuVideoDecodeDecision.Hardware(
            backend: "FFmpeg " + selected,
            arguments: "-hwaccel " + selected + " ",
            hardwareApi: selected,
            reason: "Hardware-assisted decode selected. Current Category-C path still hands CPU RGBA frames to the effect pipe after FFmpeg filtering.");
    }

    /// <summary>
    /// Fixed ranking: d3d11va if cross-vendor D3D11 is preferred; then cuda on Nvidia or qsv on
    /// Intel if vendor-specific decode is allowed; then d3d11va, then dxva2, else auto. With cuda
    /// and d3d11va listed on Nvidia and vendor-specific decode allowed, the result is cuda, or
    /// d3d11va if PreferCrossVendorD3D11VideoDecode is set.
    /// </summary>
    private static string ChooseHwAccel(string hwaccels, RenderOutputSettings settings, RenderHardwareVendor vendor)
    {
        if (string.IsNullOrWhiteSpace(hwaccels))
        {
            return "auto";
        }

        bool hasD3D11 = ContainsToken(hwaccels, "d3d11va");
        bool hasDxva2 = ContainsToken(hwaccels, "dxva2");
        bool hasCuda = ContainsToken(hwaccels, "cuda");
        bool hasQsv = ContainsToken(hwaccels, "qsv");

        if (settings.PreferCrossVendorD3D11VideoDecode && hasD3D11)
        {
            return "d3d11va";
        }

        if (vendor == RenderHardwareVendor.Nvidia && hasCuda && settings.AllowVendorSpecificVideoDecode)
        {
            return "cuda";
        }

        if (vendor == RenderHardwareVendor.Intel && hasQsv && settings.AllowVendorSpecificVideoDecode)
        {
            return "qsv";
        }

        if (hasD3D11)
        {
            return "d3d11va";
        }

        if (hasDxva2)
        {
            return "dxva2";
        }

        return "auto";
    }

    /// <summary>
    /// Matches whole whitespace-separated tokens, ignoring case, so "cuda" matches CUDA but not
    /// cuda_x; the words of header lines are tested too.
    /// </summary>
    private static bool ContainsToken(string text, string token)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        foreach (var line in text.Split(new[] { '\r', '\n', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(line.Trim(), token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string ReadHwAccels(string ffmpegPath)
    {
        // A blank path falls back to "ffmpeg", which is left for process start to resolve;
        // trimming keeps padded and unpadded paths on one cache entry.
        var exe = string.IsNullOrWhiteSpace(ffmpegPath) ? "ffmpeg" : ffmpegPath.Trim();
        return HwAccelCache.GetOrAdd(exe, RunHwAccelProbe);
    }

    private static string RunHwAccelProbe(string ffmpegPath)
    {
        if (string.IsNullOrWhiteSpace(ffmpegPath))
        {
            return string.Empty;
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = "-hide_banner -hwaccels",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return string.Empty;
            }

            // Both streams are read and joined, so ContainsToken finds a method name printed to
            // either one.
            var stdout = process.StandardOutput.ReadToEnd();
            var stderr = process.StandardError.ReadToEnd();
            // Waits up to 6000 ms; on timeout it kills the whole process tree, ignores a failed
            // kill, and returns empty text, which is then cached.
            if (!process.WaitForExit(6000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }

                return string.Empty;
            }

            return (stdout ?? string.Empty) + "\n" + (stderr ?? string.Empty);
        }
        catch
        {
            return string.Empty;
        }
    }
}
