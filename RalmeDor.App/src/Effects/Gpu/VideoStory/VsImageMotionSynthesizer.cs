using RalmeDor.App.Effects.Gpu.VideoStory.Transitions;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// CPU image motion for stills when no GPU kernel runs: a slow push-in on the cover-fitted image
/// with a gentle drift whose direction follows the seed. At time 0 the frame is the still itself;
/// by the end of the duration it is zoomed in by up to 8% of the intensity and drifted by up to 3%.
/// </summary>
public static class VsImageMotionSynthesizer
{
    private static readonly object CacheLock = new();
    private static string? _cachedKey;
    private static byte[]? _cachedRgba;

    public static byte[] SynthesizeFrameRgbaCover(
        string imagePath,
        int width,
        int height,
        float timeSec,
        float durationSec,
        float intensity,
        int seed,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Synthesize(LoadCover(imagePath, width, height), width, height, timeSec, durationSec, intensity, seed);
    }

    public static byte[] Synthesize(byte[] coverRgba, int width, int height, float timeSec, float durationSec, float intensity, int seed)
    {
        if (coverRgba == null) throw new ArgumentNullException(nameof(coverRgba));
        if (width <= 0 || height <= 0 || coverRgba.Length < width * height * 4)
            throw new ArgumentException("The cover image does not hold width x height RGBA pixels.", nameof(coverRgba));

        float progress = Math.Clamp(timeSec / Math.Max(0.001f, durationSec), 0f, 1f);
        float amount = Math.Clamp(intensity, 0f, 1.5f);
        // Smoothstep keeps the motion still at both ends of the slide.
        float eased = progress * progress * (3f - 2f * progress);
        float scale = 1f + 0.08f * amount * eased;
        double angle = (uint)seed % 360u * Math.PI / 180.0;
        float driftX = (float)Math.Cos(angle) * 0.03f * amount * eased;
        float driftY = (float)Math.Sin(angle) * 0.03f * amount * eased;

        var output = new byte[width * height * 4];
        float cx = (width - 1) * 0.5f;
        float cy = (height - 1) * 0.5f;
        for (int y = 0; y < height; y++)
        {
            float sy = cy + (y - cy) / scale + driftY * height;
            for (int x = 0; x < width; x++)
            {
                float sx = cx + (x - cx) / scale + driftX * width;
                SampleBilinear(coverRgba, width, height, sx, sy, output, (y * width + x) * 4);
            }
        }

        return output;
    }

    private static void SampleBilinear(byte[] src, int width, int height, float x, float y, byte[] dst, int offset)
    {
        x = Math.Clamp(x, 0f, width - 1);
        y = Math.Clamp(y, 0f, height - 1);
        int x0 = (int)x;
        int y0 = (int)y;
        int x1 = Math.Min(x0 + 1, width - 1);
        int y1 = Math.Min(y0 + 1, height - 1);
        float fx = x - x0;
        float fy = y - y0;
        int i00 = (y0 * width + x0) * 4;
        int i10 = (y0 * width + x1) * 4;
        int i01 = (y1 * width + x0) * 4;
        int i11 = (y1 * width + x1) * 4;
        for (int c = 0; c < 4; c++)
        {
            float top = src[i00 + c] + (src[i10 + c] - src[i00 + c]) * fx;
            float bottom = src[i01 + c] + (src[i11 + c] - src[i01 + c]) * fx;
            dst[offset + c] = (byte)Math.Clamp((int)Math.Round(top + (bottom - top) * fy), 0, 255);
        }
    }

    /// <summary>
    /// Frames of one slide ask for the same still again and again, so the last cover image is kept.
    /// </summary>
    private static byte[] LoadCover(string imagePath, int width, int height)
    {
        string key = imagePath + "|" + width + "x" + height;
        lock (CacheLock)
        {
            if (_cachedKey == key && _cachedRgba != null)
                return _cachedRgba;
        }

        byte[] rgba = VsTransitionImageLoader.LoadImageAsRgbaCover(imagePath, width, height);
        lock (CacheLock)
        {
            _cachedKey = key;
            _cachedRgba = rgba;
        }

        return rgba;
    }
}
