namespace RalmeDor.App.RenderEngineV2.NativeGpu.MediaFoundation;

/// <summary>
/// Default H.264 bitrate of the native encoder when the caller gives none: bits per pixel per
/// frame (higher from about 1080p up), with a 24 fps floor, held to 4-24 Mbps.
/// </summary>
internal static class NativeGpuEncoderQualityProfile
{
    public static int ResolveBitrateBitsPerSecond(int width, int height, double fps)
    {
        long pixels = Math.Max(1L, (long)width * height);
        double scale = pixels >= 1_900_000 ? 0.135 : 0.110;
        double rate = double.IsFinite(fps) ? Math.Max(24.0, fps) : 24.0;
        return (int)Math.Clamp(Math.Round(pixels * rate * scale), 4_000_000, 24_000_000);
    }
}
