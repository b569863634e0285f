/*
 * Collects runtime evidence about GPU shader kernels and their output. Loaded kernel bytecode is
 * logged with its size and SHA-256 once per trimmed, case-insensitive file name, and
 * ShouldProbeSurfaceOutput lets through only the first two probes per kernel suffix. The counting
 * helpers inspect three fixed windows of a read-back RGBA buffer: at the start, around the centre
 * pixel and at the end of the last row. This detects all-zero or saturated-magenta frames without
 * scanning the whole image, and the Log methods report what the caller did about it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using Serilog;
using RalmeDor.Core.Diagnostics;

namespace RalmeDor.App.Effects.Gpu.D3D11;

/// <summary>
/// Runtime GPU shader audit helpers.
///
/// Kernel bytecode is recorded once per kernel instead of per frame, and rendered
/// output can be sampled for all-zero or magenta frames.
/// </summary>
internal static class GpuShaderRuntimeAudit
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext(typeof(GpuShaderRuntimeAudit));
    private static readonly ConcurrentDictionary<string, int> SurfaceProbeCounts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, byte> KernelProofs = new(StringComparer.OrdinalIgnoreCase);

    public static void RecordLoadedKernel(string fileName, byte[] bytecode)
    {
        if (string.IsNullOrWhiteSpace(fileName) || bytecode == null || bytecode.Length == 0) return;
        // TryAdd fails for a name already seen, so repeated loads of the same kernel are not
        // logged again.
        if (!KernelProofs.TryAdd(fileName.Trim(), 1)) return;

        ObvovoLogThrottle.Debug(
            Log,
            "GPU_SHADER_BYTECODE_COMPAT|" + fileName,
            "[GPU_SHADER_BYTECODE_COMPAT] Kernel={Kernel} Bytes={Bytes} Sha256={Sha256} Contract=PS_4_0_Fullscreen_b0_t0_s0",
            fileName,
            bytecode.Length,
            ComputeSha256(bytecode));
    }

    public static bool ShouldProbeSurfaceOutput(string kernelFileSuffix, int width, int height)
    {
        if (width <= 0 || height <= 0) return false;
        var key = string.IsNullOrWhiteSpace(kernelFileSuffix) ? "Unknown" : kernelFileSuffix.Trim();
        // AddOrUpdate returns the new count: the first call per key yields 1, the second 2, and
        // every later call exceeds 2 and returns false.
        return SurfaceProbeCounts.AddOrUpdate(key, 1, static (_, old) => old + 1) <= 2;
    }

    public static bool IsZeroFrame(byte[] rgba, int width, int height)
    {
        // Null, empty or non-positive sizes count as a zero frame, so the caller treats missing
        // output the same as black output.
        if (rgba == null || rgba.Length == 0 || width <= 0 || height <= 0) return true;
        return CountNonZeroMultiRegion(rgba, width, height) == 0;
    }

    public static void LogZeroProtection(string kernelFileSuffix, string debugName, int width, int height, string action)
    {
        Log.Warning(
            "[GPU_SHADER_COMPAT_ZERO_OUTPUT_PROTECTED] Kernel={Kernel} Debug={Debug} Size={W}x{H} Action={Action}",
            Safe(kernelFileSuffix), Safe(debugName), width, height, action);
    }

    public static void LogSurfaceProbeOk(string kernelFileSuffix, string debugName, int width, int height, int nonZero)
    {
        ObvovoLogThrottle.Debug(
            Log,
            "GPU_SHADER_SURFACE_PROBE_OK|" + Safe(kernelFileSuffix),
            "[GPU_SHADER_SURFACE_PROBE_OK] Kernel={Kernel} Debug={Debug} Size={W}x{H} NonZeroSample={NonZero}",
            Safe(kernelFileSuffix), Safe(debugName), width, height, nonZero);
    }

    public static int CountNonZeroMultiRegion(byte[] rgba, int width, int height)
    {
        if (rgba == null || rgba.Length == 0 || width <= 0 || height <= 0) return 0;
        int nonZero = 0;
        // Counts non-zero bytes, not pixels, in a window of up to 4096 bytes whose start is
        // clamped into the buffer.
        void CountRegion(int start)
        {
            start = Math.Max(0, Math.Min(start, rgba.Length - 1));
            var end = Math.Min(rgba.Length, start + 4096);
            for (int i = start; i < end; i++)
                if (rgba[i] != 0) nonZero++;
        }
        CountRegion(0);
        // Window offsets are pixel indices times 4. For 1920x1080 the centre window starts at
        // ((540*1920)+960)*4 = 4,151,040 and the last at ((1079*1920)+896)*4 = 8,290,304, ending
        // exactly at the buffer end 8,294,400.
        CountRegion((((height / 2) * width) + (width / 2)) * 4);
        CountRegion(Math.Max(0, (((height - 1) * width) + Math.Max(0, width - 1024)) * 4));
        return nonZero;
    }

    public static int CountMagentaLeakMultiRegion(byte[] rgba, int width, int height)
    {
        if (rgba == null || rgba.Length < 4 || width <= 0 || height <= 0) return 0;

        int magenta = 0;
        int samples = 0;
        void CountRegion(int start)
        {
            // Steps one pixel (4 bytes) at a time, so each window inspects up to 1024 pixels; end
            // stops three bytes short so i+3 stays in range.
            start = Math.Max(0, Math.Min(start, rgba.Length - 4));
            var end = Math.Min(rgba.Length - 3, start + 4096);
            for (int i = start; i < end; i += 4)
            {
                var r = rgba[i];
                var g = rgba[i + 1];
                var b = rgba[i + 2];
                var a = rgba[i + 3];

                // Only very hot, mostly opaque magenta counts,
                // not normal pink/purple themed frames.
                samples++;
                if (r >= 240 && g <= 32 && b >= 240 && a >= 192)
                {
                    magenta++;
                }
            }
        }

        CountRegion(0);
        CountRegion((((height / 2) * width) + (width / 2)) * 4);
        CountRegion(Math.Max(0, (((height - 1) * width) + Math.Max(0, width - 1024)) * 4));
        return samples == 0 ? 0 : magenta;
    }

    public static bool HasMagentaLeak(byte[] rgba, int width, int height, out int magentaSampleCount)
    {
        magentaSampleCount = CountMagentaLeakMultiRegion(rgba, width, height);
        // Twelve or more saturated magenta pixels across the sampled windows count as a leak.
        return magentaSampleCount >= 12;
    }

    public static void LogMagentaLeakNeutralized(
        string kernelFileSuffix,
        string debugName,
        int width,
        int height,
        int magentaSampleCount,
        string action)
    {
        Log.Warning(
            "[GPU_SHADER_MAGENTA_LEAK_NEUTRALIZED] Kernel={Kernel} Debug={Debug} Size={W}x{H} MagentaSample={MagentaSample} Action={Action}",
            Safe(kernelFileSuffix), Safe(debugName), width, height, magentaSampleCount, action);
    }

    private static string ComputeSha256(byte[] data)
    {
        using var sha = SHA256.Create();
        // Produces uppercase hex, with the dashes that BitConverter inserts removed.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    private static string Safe(string? value) => string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
}
