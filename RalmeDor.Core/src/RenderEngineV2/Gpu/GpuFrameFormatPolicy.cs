/*
 * Names the pixel formats used for GPU frames and folds common aliases into them. It sizes frame
 * buffers by format and decides which encoder input format to prepare and whether GPU encoder
 * input preparation is switched on, all from output settings.
 */
using System;
using RalmeDor.Core.RenderEngineV2.Assembler;

namespace RalmeDor.Core.RenderEngineV2.Gpu;

public static class GpuFrameFormatPolicy
{
    public const string Rgba = "rgba";
    public const string Bgra = "bgra";
    public const string Nv12 = "nv12";
    public const string P010 = "p010";

    public static string Normalize(string? format)
    {
        // A null or blank format becomes rgba. Other values are trimmed and lower-cased, so " NV12
        // " becomes "nv12", and an unknown name passes through in lower case instead of being
        // rejected.
        string value = string.IsNullOrWhiteSpace(format) ? Rgba : format.Trim().ToLowerInvariant();
        return value switch
        {
            "rgba32" or "r8g8b8a8" or "r8g8b8a8_unorm" => Rgba,
            "bgra32" or "b8g8r8a8" or "b8g8r8a8_unorm" => Bgra,
            "yuv420p" or "420" => Nv12,
            _ => value,
        };
    }

    public static long EstimateBytes(int width, int height, int frames, string? format)
    {
        // Any zero or negative dimension or frame count gives 0 rather than a negative size.
        if (width <= 0 || height <= 0 || frames <= 0) return 0;
        // The pixel count is multiplied in long so that large batches do not overflow int. For
        // example, 1920×1080 for one frame is 2,073,600 pixels: 3,110,400 bytes as nv12 (1.5 bytes
        // per pixel), 6,220,800 as p010, and 8,294,400 as rgba or as any unknown format.
        long pixels = (long)width * height * frames;
        return Normalize(format) switch
        {
            Nv12 => pixels + (pixels / 2L),
            P010 => pixels * 3L,
            Rgba or Bgra => pixels * 4L,
            _ => pixels * 4L,
        };
    }

    public static string ResolvePreferredEncoderInput(RenderOutputSettings? settings)
    {
        if (settings == null) return Rgba;
        if (!settings.PreferGpuNv12OutputPrep) return Rgba;
        string requested = Normalize(settings.PreferredEncoderInputPixelFormat);
        // With NV12 preparation preferred, only nv12 or p010 can come out; a request such as
        // "bgra", or no request, becomes nv12.
        return requested is not Nv12 and not P010 ? Nv12 : requested;
    }

    public static bool WantsHardwareEncoder(RenderOutputSettings? settings)
    {
        // A missing or blank setting counts as "auto", which asks for a hardware encoder.
        string value = string.IsNullOrWhiteSpace(settings?.HardwareAcceleration) ? "auto" : settings.HardwareAcceleration.Trim().ToLowerInvariant();
        return value is not "none" and not "cpu" and not "software";
    }

    public static bool ShouldPrepareGpuEncoderInput(RenderOutputSettings? settings)
    {
        // All five switches must hold, and null settings give false.
        return settings?.EnableActiveGpuFrameContract == true &&
               settings.PreferGpuResidentIntermediateFrames &&
               settings.PreferGpuNv12OutputPrep &&
               settings.EnableStreamingRenderCore &&
               WantsHardwareEncoder(settings);
    }
}
