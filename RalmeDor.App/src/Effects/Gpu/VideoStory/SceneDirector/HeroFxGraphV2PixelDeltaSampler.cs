/*
 * Measures how much an effect changed a frame by comparing two RGBA byte buffers on a sparse pixel
 * grid. The result struct holds the average and peak per-pixel colour change plus the share of
 * changed samples. It also decides whether that change counts as visible.
 */
using System;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector
{
    internal readonly struct HeroFxGraphV2PixelDeltaResult
    {
        public HeroFxGraphV2PixelDeltaResult(double averageDelta, double maxDelta, double affectedPixelsPercent, int samples)
        {
            AverageDelta = averageDelta;
            MaxDelta = maxDelta;
            AffectedPixelsPercent = affectedPixelsPercent;
            Samples = samples;
        }

        public double AverageDelta { get; }
        public double MaxDelta { get; }
        public double AffectedPixelsPercent { get; }
        public int Samples { get; }
        /// <summary>
        /// True if any one measure passes its threshold. AffectedPixelsPercent is on a 0–100 scale,
        /// so 0.450 means less than half of one percent of sampled pixels.
        /// </summary>
        public bool IsMeaningfullyVisible => AverageDelta >= 0.012 || MaxDelta >= 0.080 || AffectedPixelsPercent >= 0.450;
    }

    internal static class HeroFxGraphV2PixelDeltaSampler
    {
        /// <summary>
        /// Visits every stride-th column of every stride-th row. With the default stride 5, a
        /// 100×100 frame gives 20×20 = 400 samples. Invalid input returns an all-zero result with 0
        /// samples, which is never visible.
        /// </summary>
        public static HeroFxGraphV2PixelDeltaResult Sample(byte[] beforeRgba, byte[] afterRgba, int width, int height, int stride = 5)
        {
            if (beforeRgba == null || afterRgba == null || width <= 0 || height <= 0)
                return new HeroFxGraphV2PixelDeltaResult(0d, 0d, 0d, 0);
            // Buffers must be tightly packed RGBA with no row padding. Longer buffers are
            // accepted, and the extra bytes are ignored.
            int expected = width * height * 4;
            if (beforeRgba.Length < expected || afterRgba.Length < expected)
                return new HeroFxGraphV2PixelDeltaResult(0d, 0d, 0d, 0);
            // A stride of zero or less is treated as 1, so every pixel is sampled.
            int step = Math.Max(1, stride);
            double sum = 0;
            double max = 0;
            int affected = 0;
            int samples = 0;
            for (int y = 0; y < height; y += step)
            {
                for (int x = 0; x < width; x += step)
                {
                    int offset = (y * width + x) * 4;
                    double dr = Math.Abs(afterRgba[offset] - beforeRgba[offset]) / 255.0;
                    double dg = Math.Abs(afterRgba[offset + 1] - beforeRgba[offset + 1]) / 255.0;
                    double db = Math.Abs(afterRgba[offset + 2] - beforeRgba[offset + 2]) / 255.0;
                    // The alpha byte is ignored. Red changing by 255 while green and blue stay the
                    // same gives (1 + 0 + 0) / 3 ≈ 0.333.
                    double delta = (dr + dg + db) / 3.0;
                    sum += delta;
                    max = Math.Max(max, delta);
                    // A sample counts as affected from a delta of 0.018, which is stricter than
                    // the 0.012 average threshold used for visibility.
                    if (delta >= 0.018) affected++;
                    samples++;
                }
            }
            double average = samples <= 0 ? 0 : sum / samples;
            double affectedPercent = samples <= 0 ? 0 : affected * 100.0 / samples;
            return new HeroFxGraphV2PixelDeltaResult(average, max, affectedPercent, samples);
        }
    }
}
