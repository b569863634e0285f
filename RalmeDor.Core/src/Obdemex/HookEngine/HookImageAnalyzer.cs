/*
 * Reduces an image file to normalized scores for brightness, contrast, edge detail, where detail
 * concentrates and how mirrored the frame is, and caches the result per file version. Analyze
 * checks the path and builds a cache key from the file's full path, size and last write time, and
 * runs AnalyzeCore only on a miss. AnalyzeCore decodes the first frame, converts it to 32-bit BGRA
 * and resamples it to a 96 by 96 grid. It builds a luma map, then makes one pass over it to gather
 * edge, position and border statistics, which it folds into blended scores. The cache is static,
 * so all instances share it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookImageAnalyzer {
    /// <summary>
    /// Both sample dimensions are forced to this value, so the grid does not keep the aspect ratio;
    /// a 1920x1080 frame scales by 0.05 horizontally and about 0.089 vertically.
    /// </summary>
    private const int SampleSize = 96;
    private static readonly ILogger Log = Serilog.Log.ForContext<HookImageAnalyzer>();
    /// <summary>
    /// Keyed by the hex digest from BuildCacheKey. This class adds entries but never removes them,
    /// so an edited file leaves its old entry under the previous key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HookImageDescriptor> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public HookImageDescriptor Analyze(string path) {
        // Blank or missing paths return a descriptor with Exists false and are not cached, so a
        // file that appears later is analyzed on its next call.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) {
            Log.Information("[HOOK_IMAGE_ANALYZE] PathMissing=True");
            return new HookImageDescriptor { Path = path ?? string.Empty, Exists = false };
        }

        string cacheKey = BuildCacheKey(path);
        if (Cache.TryGetValue(cacheKey, out var hit)) {
            Log.Information("[HOOK_IMAGE_CACHE] Path={Path} Hit=True", path);
            return hit;
        }

        Log.Information("[HOOK_IMAGE_CACHE] Path={Path} Hit=False", path);
        var descriptor = AnalyzeCore(path);
        // Lookup and store are separate steps, so two concurrent misses on one key may both run
        // AnalyzeCore; the indexer keeps whichever result is written last.
        Cache[cacheKey] = descriptor;
        return descriptor;
    }

    private static HookImageDescriptor AnalyzeCore(string path) {
        using var stream = File.OpenRead(path);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        var source = decoder.Frames[0];
        int width = Math.Max(1, source.PixelWidth);
        int height = Math.Max(1, source.PixelHeight);

        BitmapSource bitmap = source;
        // Bgra32 fixes the layout read below at four bytes per pixel in blue, green, red, alpha
        // order; alpha is ignored.
        if (bitmap.Format != PixelFormats.Bgra32) {
            bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        }

        double scaleX = SampleSize / (double)Math.Max(1, bitmap.PixelWidth);
        double scaleY = SampleSize / (double)Math.Max(1, bitmap.PixelHeight);
        if (Math.Abs(scaleX - 1.0) > 0.001 || Math.Abs(scaleY - 1.0) > 0.001) {
            bitmap = new TransformedBitmap(bitmap, new ScaleTransform(scaleX, scaleY));
        }

        // Sizes are read again after scaling, because the transformed bitmap's rounded size, not
        // SampleSize, bounds the buffer and the loops.
        int sampleWidth = Math.Max(1, bitmap.PixelWidth);
        int sampleHeight = Math.Max(1, bitmap.PixelHeight);
        int stride = sampleWidth * 4;
        byte[] pixels = new byte[stride * sampleHeight];
        bitmap.CopyPixels(pixels, stride, 0);

        var luma = new double[sampleWidth, sampleHeight];
        double sum = 0;
        for (int y = 0; y < sampleHeight; y++) {
            int rowOffset = y * stride;
            for (int x = 0; x < sampleWidth; x++) {
                int p = rowOffset + x * 4;
                double b = pixels[p + 0] / 255.0;
                double g = pixels[p + 1] / 255.0;
                double r = pixels[p + 2] / 255.0;
                // Rec. 709 luma weights applied to the stored 0..1 channel values, so each luma
                // lies in 0..1.
                double value = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                luma[x, y] = value;
                sum += value;
            }
        }

        double averageLuma = sum / Math.Max(1, sampleWidth * sampleHeight);
        double variance = 0;
        double edgeAccum = 0;
        double focusMass = 0;
        double focus = 0;
        double centerEnergy = 0;
        double centerEnergyY = 0;
        double centerEnergyMass = 0;
        double leftEnergy = 0;
        double rightEnergy = 0;
        double topEnergy = 0;
        double bottomEnergy = 0;
        int lowDetailPixels = 0;
        int cornerCount = 0;
        int cornerDark = 0;
        int cornerWindowX = Math.Max(2, sampleWidth / 8);
        int cornerWindowY = Math.Max(2, sampleHeight / 8);
        for (int y = 0; y < sampleHeight; y++) {
            for (int x = 0; x < sampleWidth; x++) {
                double luminance = luma[x, y];
                variance += (luminance - averageLuma) * (luminance - averageLuma);
                // Forward differences to the right and lower neighbour; the last column and the
                // last row add zero in that direction.
                double horizontal = x < sampleWidth - 1 ? Math.Abs(luma[Math.Min(sampleWidth - 1, x + 1), y] - luminance) : 0;
                double vertical = y < sampleHeight - 1 ? Math.Abs(luma[x, Math.Min(sampleHeight - 1, y + 1)] - luminance) : 0;
                // Doubling and then capping means a combined difference of 0.5 already saturates
                // at 1. With 0.03 across and 0.01 down the edge is exactly 0.08, which the strict
                // comparison below does not count as low detail.
                double edge = Math.Min(1.0, (horizontal + vertical) * 2.0);
                edgeAccum += edge;
                if (edge < 0.08) {
                    lowDetailPixels++;
                }

                double nx = (x + 0.5) / sampleWidth;
                double ny = (y + 0.5) / sampleHeight;
                // Tent weight near 1 at the centre that falls linearly toward 0 at each border; on
                // a 96-wide grid, column 0 gets about 0.010.
                double centerX = 1.0 - Math.Min(1.0, Math.Abs(nx - 0.5) * 2.0);
                double centerY = 1.0 - Math.Min(1.0, Math.Abs(ny - 0.5) * 2.0);
                double centralWeight = centerX * centerY;
                focus += edge * centralWeight;
                focusMass += centralWeight;

                if (nx < 0.5) {
                    leftEnergy += edge;
                } else {
                    rightEnergy += edge;
                }

                if (ny < 0.5) {
                    topEnergy += edge;
                } else {
                    bottomEnergy += edge;
                }

                // The 0.3 share of central weight and the 0.001 floor give every pixel some pull,
                // so flat images still yield a centroid biased toward the middle.
                double safeContribution = Math.Max(0.001, edge + centralWeight * 0.3);
                centerEnergy += nx * safeContribution;
                centerEnergyY += ny * safeContribution;
                centerEnergyMass += safeContribution;

                // This counts every pixel in a border band on any side, an eighth of each
                // dimension wide and at least two pixels. On 96x96 the band is 12 pixels wide and
                // holds 4032 of the 9216 pixels.
                if (x < cornerWindowX || x >= sampleWidth - cornerWindowX || y >= sampleHeight - cornerWindowY || y < cornerWindowY) {
                    cornerCount++;
                    if (luminance < 0.33) {
                        cornerDark++;
                    }
                }
            }
        }

        variance /= Math.Max(1, sampleWidth * sampleHeight);
        double contrast = Math.Sqrt(variance);
        double edgeDensity = edgeAccum / Math.Max(1, sampleWidth * sampleHeight);
        double lowDetail = lowDetailPixels / (double)Math.Max(1, sampleWidth * sampleHeight);
        double cornerDarkCoverage = cornerCount == 0 ? 0.0 : cornerDark / (double)cornerCount;
        double subjectX = centerEnergyMass <= 0.0001 ? 0.5 : centerEnergy / centerEnergyMass;
        double subjectY = centerEnergyMass <= 0.0001 ? 0.5 : centerEnergyY / centerEnergyMass;

        double symmetry = ComputeVerticalSymmetry(luma, sampleWidth, sampleHeight);
        double centerWeight = focusMass <= 0.0001 ? 0.0 : focus / focusMass;
        double aspect = (double)width / Math.Max(1, height);
        double portraitBoost = aspect < 1.0 ? 1.0 : 0.35;
        double subjectDistance = Math.Sqrt(Math.Pow(subjectX - 0.5, 2) + Math.Pow(subjectY - 0.42, 2));
        double subjectCentrality = Clamp01(1.0 - subjectDistance / 0.5);
        // Portrait frames add 0.45 and others 0.158. A landscape image whose subject sits exactly
        // at (0.5, 0.42), with a centre weight of 0.2, gives 0.1575 + 0.35 + 0.04 = 0.5475.
        double faceProxy = Clamp01(portraitBoost * 0.45 + subjectCentrality * 0.35 + centerWeight * 0.2);
        double eyeFocusProxy = Clamp01(faceProxy * (topEnergy / Math.Max(0.001, edgeAccum) * 0.35 + centerWeight * 0.35 + contrast * 0.3));

        // The weights in each of these three blends sum to 1, so each stays within 0..1 when its
        // inputs do.
        double depthOpportunity = Clamp01(edgeDensity * 0.35 + contrast * 0.25 + Math.Abs(leftEnergy - rightEnergy) / Math.Max(0.001, edgeAccum) * 0.2 + (1.0 - lowDetail) * 0.2);
        double leakSurface = Clamp01(
            cornerDarkCoverage * 0.35 +
            lowDetail * 0.25 +
            contrast * 0.15 +
            symmetry * 0.10 +
            edgeDensity * 0.15);
        double reflectionOpportunity = Clamp01(
            symmetry * 0.55 +
            cornerDarkCoverage * 0.20 +
            bottomEnergy / Math.Max(0.001, edgeAccum) * 0.15 +
            (1.0 - lowDetail) * 0.10);

        // Directional energies are stored as shares of total edge, so left plus right, and top
        // plus bottom, equal 1 whenever total edge is at least 0.001. CenterEnergy holds the
        // centre-weighted edge average.
        return new HookImageDescriptor {
            Path = path,
            Exists = true,
            Width = width,
            Height = height,
            AspectRatio = width / (double)Math.Max(1, height),
            AverageLuma = averageLuma,
            Contrast = contrast,
            EdgeDensity = edgeDensity,
            CenterEnergy = centerWeight,
            DarkEdgeCoverage = cornerDarkCoverage,
            LowDetailRegionRatio = lowDetail,
            SubjectX = subjectX,
            SubjectY = subjectY,
            LeftEnergy = leftEnergy / Math.Max(0.001, edgeAccum),
            RightEnergy = rightEnergy / Math.Max(0.001, edgeAccum),
            TopEnergy = topEnergy / Math.Max(0.001, edgeAccum),
            BottomEnergy = bottomEnergy / Math.Max(0.001, edgeAccum),
            SymmetryScore = symmetry,
            ReflectionOpportunity = reflectionOpportunity,
            DepthOpportunity = depthOpportunity,
            LeakSurface = leakSurface,
            FacePresenceProxy = faceProxy,
            EyeFocusProxy = eyeFocusProxy
        };
    }

    /// <summary>
    /// Returns 1 minus the mean absolute luma difference between each pixel and its horizontal
    /// mirror; for odd widths the middle column is never compared. A left half at 0.2 facing 0.8
    /// gives 0.4.
    /// </summary>
    private static double ComputeVerticalSymmetry(double[,] luma, int width, int height) {
        if (width <= 1 || height <= 0) {
            return 0;
        }

        double totalDifference = 0;
        int comparisons = 0;
        for (int y = 0; y < height; y++) {
            for (int x = 0; x < width / 2; x++) {
                int mirroredX = width - 1 - x;
                totalDifference += Math.Abs(luma[x, y] - luma[mirroredX, y]);
                comparisons++;
            }
        }

        if (comparisons == 0) {
            return 0;
        }

        double differenceRatio = totalDifference / comparisons;
        return Clamp01(1.0 - differenceRatio);
    }

    private static string BuildCacheKey(string path) {
        var info = new FileInfo(path);
        // A change in size or write time makes an edited file miss the cache, and hashing turns
        // any path into a fixed 64-character hex key.
        string raw = $"{info.FullName}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash);
    }

    private static double Clamp01(double value) => Math.Max(0.0, Math.Min(1.0, value));
}
