/*
 * Finds where in an image a requested kind of visual anchor should sit, returning a normalized
 * point with a radius and a confidence. ResolvePrimaryAnchor decodes the first frame to BGRA32
 * bytes and dispatches on the semantic. Some strategies score a 12 × 12 grid of luma and edge
 * averages from SampleCell and take the best cell; others place the anchor from
 * HookImageDescriptor fields alone. Grid results become cell-center coordinates through
 * BuildAnchor. A missing path, a decode error or an unlisted semantic falls back to the
 * descriptor's subject position.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalmeDor.Core.Obdemex.HookEngine;

public sealed class HookVisualAnchorAdvisor
{
    /// <summary>
    /// This is the number of cells per side, and a cell's center is (index + 0.5) / 12. The scoring
    /// loops skip the outer ring so the neighbor cells they sample stay on the grid.
    /// </summary>
    private const int Grid = 12;

    public HookVisualAnchor ResolvePrimaryAnchor(string path, HookImageDescriptor descriptor, HookAnchorSemantic requested)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return BuildFallback(descriptor, requested);

        try
        {
            // BitmapCacheOption.OnLoad reads all pixels before the stream is disposed when the try
            // block ends.
            using var stream = File.OpenRead(path);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            BitmapSource frame = decoder.Frames[0];
            // SampleCell reads blue, green and red at byte offsets 0–2 of each 4-byte pixel, so
            // any other format is converted first.
            if (frame.Format != PixelFormats.Bgra32)
            {
                var converted = new FormatConvertedBitmap();
                converted.BeginInit();
                converted.Source = frame;
                converted.DestinationFormat = PixelFormats.Bgra32;
                converted.EndInit();
                frame = converted;
            }

            var width = Math.Max(1, frame.PixelWidth);
            var height = Math.Max(1, frame.PixelHeight);
            // Rows are packed with no padding, matching the y × w × 4 row offset that SampleCell
            // uses.
            var stride = width * 4;
            var pixels = new byte[stride * height];
            frame.CopyPixels(pixels, stride, 0);

            // Portal reuses the door search, while Water and Poster ignore the pixels and use only
            // the descriptor.
            return requested switch
            {
                HookAnchorSemantic.Light => FindBrightAnchor(pixels, width, height, descriptor, requested),
                HookAnchorSemantic.Crack => FindVerticalTearAnchor(pixels, width, height, descriptor, requested),
                HookAnchorSemantic.Reflection => FindBottomMirrorAnchor(pixels, width, height, descriptor, requested),
                HookAnchorSemantic.Shadow => FindDarkSideAnchor(pixels, width, height, descriptor, requested),
                HookAnchorSemantic.Water => FindLowerMidAnchor(descriptor, requested),
                HookAnchorSemantic.Door => FindDoorLikeAnchor(pixels, width, height, descriptor, requested),
                HookAnchorSemantic.Button => FindButtonLikeAnchor(pixels, width, height, descriptor, requested),
                HookAnchorSemantic.Rune => FindRuneLikeAnchor(pixels, width, height, descriptor, requested),
                HookAnchorSemantic.Poster => BuildPosterAnchor(descriptor, requested),
                HookAnchorSemantic.Portal => FindDoorLikeAnchor(pixels, width, height, descriptor, requested),
                _ => BuildFallback(descriptor, requested)
            };
        }
        catch
        {
            // Any decoding or conversion failure yields the same descriptor-based fallback as a
            // missing file.
            return BuildFallback(descriptor, requested);
        }
    }

    /// <summary>
    /// Scores inner cells for a bright, edged spot on a darker surround, with weights that total
    /// 1.0. Cell luma, the three-cell vertical mean and the vertical edge average carry most of the
    /// weight. Left and right neighbors darker than 0.55 add up to 0.12, and two small pulls lean
    /// toward the subject column and toward x = 0.62. The best score becomes the confidence.
    /// </summary>
    private static HookVisualAnchor FindBrightAnchor(byte[] pixels, int w, int h, HookImageDescriptor d, HookAnchorSemantic semantic)
    {
        var best = double.MinValue;
        var bestX = 6;
        var bestY = 6;
        for (var gy = 1; gy < Grid - 1; gy++)
        {
            for (var gx = 1; gx < Grid - 1; gx++)
            {
                SampleCell(pixels, w, h, gx, gy, out var luma, out var edge);
                SampleCell(pixels, w, h, gx, gy - 1, out var aboveLuma, out var aboveEdge);
                SampleCell(pixels, w, h, gx, gy + 1, out var belowLuma, out var belowEdge);
                SampleCell(pixels, w, h, gx - 1, gy, out var leftLuma, out _);
                SampleCell(pixels, w, h, gx + 1, gy, out var rightLuma, out _);
                var centerX = (gx + 0.5) / Grid;
                var centerBias = 1.0 - Math.Min(1, Math.Abs(centerX - d.SubjectX) * 1.1);
                var offCenterBias = 1.0 - Math.Min(1, Math.Abs(centerX - 0.62) * 1.3);
                var verticalContrast = (edge + aboveEdge + belowEdge) / 3.0;
                var localMean = (luma + aboveLuma + belowLuma) / 3.0;
                var sideDarkBackdrop = (Math.Max(0, 0.55 - leftLuma) + Math.Max(0, 0.55 - rightLuma)) * 0.5;
                var score = luma * 0.30 + edge * 0.10 + localMean * 0.22 + verticalContrast * 0.18 + sideDarkBackdrop * 0.12 + centerBias * 0.04 + offCenterBias * 0.04;
                if (score > best)
                {
                    best = score;
                    bestX = gx;
                    bestY = gy;
                }
            }
        }

        return BuildAnchor(bestX, bestY, semantic, radius: 0.14, confidence: Clamp01(best));
    }

    /// <summary>
    /// Picks a column only. Each column's 12 cell edges are weighted between 0.65 and 1.65, highest
    /// where cell luma is near 0.42, then averaged and blended 75/25 with closeness to the
    /// subject's x. The row is fixed at 6, giving y ≈ 0.54.
    /// </summary>
    private static HookVisualAnchor FindVerticalTearAnchor(byte[] pixels, int w, int h, HookImageDescriptor d, HookAnchorSemantic semantic)
    {
        var best = double.MinValue;
        var bestX = 6;
        for (var gx = 1; gx < Grid - 1; gx++)
        {
            var score = 0.0;
            for (var gy = 0; gy < Grid; gy++)
            {
                SampleCell(pixels, w, h, gx, gy, out var luma, out var edge);
                score += edge * (0.65 + (1.0 - Math.Abs(luma - 0.42)));
            }

            var centerBias = 1.0 - Math.Min(1, Math.Abs(((gx + 0.5) / Grid) - d.SubjectX) * 1.7);
            var finalScore = (score / Grid) * 0.75 + centerBias * 0.25;
            if (finalScore > best)
            {
                best = finalScore;
                bestX = gx;
            }
        }

        return BuildAnchor(bestX, 6, semantic, radius: 0.20, confidence: Clamp01(best));
    }

    private static HookVisualAnchor FindBottomMirrorAnchor(byte[] pixels, int w, int h, HookImageDescriptor d, HookAnchorSemantic semantic)
    {
        // Subject x is mapped to a column of 0–11 and kept within 2–9; for example, SubjectX 0.5
        // gives Math.Round(5.5) = 6 and x ≈ 0.54. Row 9 places the anchor at y ≈ 0.79.
        var gridX = ClampInt((int)Math.Round(d.SubjectX * (Grid - 1)), 2, Grid - 3);
        var gridY = Grid - 3;
        // Confidence grows with ReflectionOpportunity and is capped at 1 by BuildAnchor.
        return BuildAnchor(gridX, gridY, semantic, radius: 0.22, confidence: 0.60 + d.ReflectionOpportunity * 0.35);
    }

    private static HookVisualAnchor FindDarkSideAnchor(byte[] pixels, int w, int h, HookImageDescriptor d, HookAnchorSemantic semantic)
    {
        // Uses column 2 (x ≈ 0.21) when left energy is greater and column 9 (x ≈ 0.79) otherwise,
        // so ties go right.
        var gridX = d.LeftEnergy > d.RightEnergy ? 2 : Grid - 3;
        var gridY = ClampInt((int)Math.Round(d.SubjectY * (Grid - 1)), 2, Grid - 3);
        return BuildAnchor(gridX, gridY, semantic, radius: 0.24, confidence: 0.55 + d.DarkEdgeCoverage * 0.35);
    }

    private static HookVisualAnchor FindLowerMidAnchor(HookImageDescriptor d, HookAnchorSemantic semantic)
    {
        var gridX = ClampInt((int)Math.Round(d.SubjectX * (Grid - 1)), 2, Grid - 3);
        var gridY = Grid - 3;
        return BuildAnchor(gridX, gridY, semantic, radius: 0.24, confidence: 0.68);
    }

    /// <summary>
    /// Uses the same neighborhood sampling as the bright search, scoring for a bright cell with
    /// vertical edges and left and right neighbors darker than 0.52. It pulls toward x = 0.62 and y
    /// = 0.52, and the weights total 1.0.
    /// </summary>
    private static HookVisualAnchor FindDoorLikeAnchor(byte[] pixels, int w, int h, HookImageDescriptor d, HookAnchorSemantic semantic)
    {
        var best = double.MinValue;
        var bestX = ClampInt((int)Math.Round(d.SubjectX * (Grid - 1)), 2, Grid - 3);
        var bestY = ClampInt((int)Math.Round(Math.Min(0.62, Math.Max(0.36, d.SubjectY)) * (Grid - 1)), 2, Grid - 3);
        for (var gy = 1; gy < Grid - 1; gy++)
        {
            for (var gx = 1; gx < Grid - 1; gx++)
            {
                SampleCell(pixels, w, h, gx, gy, out var luma, out var edge);
                SampleCell(pixels, w, h, gx, gy - 1, out var aboveLuma, out var aboveEdge);
                SampleCell(pixels, w, h, gx, gy + 1, out var belowLuma, out var belowEdge);
                SampleCell(pixels, w, h, gx - 1, gy, out var leftLuma, out _);
                SampleCell(pixels, w, h, gx + 1, gy, out var rightLuma, out _);
                var centerX = (gx + 0.5) / Grid;
                var centerY = (gy + 0.5) / Grid;
                var verticalContrast = (edge + aboveEdge + belowEdge) / 3.0;
                var localMean = (luma + aboveLuma + belowLuma) / 3.0;
                var sideDarkBackdrop = (Math.Max(0, 0.52 - leftLuma) + Math.Max(0, 0.52 - rightLuma)) * 0.5;
                var centerBias = 1.0 - Math.Min(1, Math.Abs(centerX - 0.62) * 1.4);
                var lowerBias = 1.0 - Math.Min(1, Math.Abs(centerY - 0.52) * 1.8);
                var score =
                    localMean * 0.24 +
                    verticalContrast * 0.28 +
                    sideDarkBackdrop * 0.22 +
                    centerBias * 0.16 +
                    lowerBias * 0.10;
                if (score > best)
                {
                    best = score;
                    bestX = gx;
                    bestY = gy;
                }
            }
        }

        return BuildAnchor(bestX, bestY, semantic, radius: 0.12, confidence: Clamp01(best));
    }

    private static HookVisualAnchor FindButtonLikeAnchor(byte[] pixels, int w, int h, HookImageDescriptor d, HookAnchorSemantic semantic)
    {
        var gridX = d.LeftEnergy > d.RightEnergy ? 2 : Grid - 3;
        // Subject y is limited to 0.28–0.72 before it is mapped to a row, and the confidence is
        // fixed.
        var gridY = ClampInt((int)Math.Round(Math.Min(0.72, Math.Max(0.28, d.SubjectY)) * (Grid - 1)), 2, Grid - 3);
        return BuildAnchor(gridX, gridY, semantic, radius: 0.10, confidence: 0.76);
    }

    private static HookVisualAnchor FindRuneLikeAnchor(byte[] pixels, int w, int h, HookImageDescriptor d, HookAnchorSemantic semantic)
    {
        var gridX = ClampInt((int)Math.Round(d.SubjectX * (Grid - 1)), 2, Grid - 3);
        // Rune rows use the narrower 0.34–0.60 band around the subject's y.
        var gridY = ClampInt((int)Math.Round(Math.Min(0.60, Math.Max(0.34, d.SubjectY)) * (Grid - 1)), 2, Grid - 3);
        return BuildAnchor(gridX, gridY, semantic, radius: 0.12, confidence: 0.72);
    }

    /// <summary>
    /// Uses the subject point directly rather than a cell center, and keeps y at 0.36 or more.
    /// </summary>
    private static HookVisualAnchor BuildPosterAnchor(HookImageDescriptor d, HookAnchorSemantic semantic)
        => new()
        {
            Semantic = semantic,
            X = Clamp01(d.SubjectX),
            Y = Clamp01(Math.Max(0.36, d.SubjectY)),
            Radius = 0.24,
            Confidence = 0.7
        };

    /// <summary>
    /// A SubjectY of 0.01 or less is treated as unset and replaced by the vertical center.
    /// Confidence starts at 0.45 and rises with CenterEnergy.
    /// </summary>
    private static HookVisualAnchor BuildFallback(HookImageDescriptor d, HookAnchorSemantic semantic)
        => new()
        {
            Semantic = semantic,
            X = Clamp01(d.SubjectX),
            Y = Clamp01(d.SubjectY <= 0.01 ? 0.5 : d.SubjectY),
            Radius = semantic == HookAnchorSemantic.Crack ? 0.18 : 0.22,
            Confidence = 0.45 + d.CenterEnergy * 0.2
        };

    private static HookVisualAnchor BuildAnchor(int gx, int gy, HookAnchorSemantic semantic, double radius, double confidence)
        => new()
        {
            Semantic = semantic,
            X = Clamp01((gx + 0.5) / Grid),
            Y = Clamp01((gy + 0.5) / Grid),
            Radius = radius,
            Confidence = Clamp01(confidence)
        };

    /// <summary>
    /// Averages luma and an edge strength over the pixels of one cell. Integer division splits the
    /// image into cells, and the Max guard gives each cell at least one pixel, so tiny images still
    /// sample; a 5 px wide image maps column 11 to pixel 4.
    /// </summary>
    private static void SampleCell(byte[] pixels, int w, int h, int gx, int gy, out double avgLuma, out double avgEdge)
    {
        var x0 = gx * w / Grid;
        var x1 = Math.Max(x0 + 1, ((gx + 1) * w) / Grid);
        var y0 = gy * h / Grid;
        var y1 = Math.Max(y0 + 1, ((gy + 1) * h) / Grid);
        double lumaSum = 0;
        double edgeSum = 0;
        var count = 0;

        for (var y = y0; y < y1; y++)
        {
            var row = y * w * 4;
            for (var x = x0; x < x1; x++)
            {
                var bi = row + x * 4;
                var b = pixels[bi] / 255.0;
                var g = pixels[bi + 1] / 255.0;
                var r = pixels[bi + 2] / 255.0;
                // These are the Rec. 709 luma weights, and alpha is not read.
                var luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                double edgeX = 0;
                double edgeY = 0;
                // Edges are absolute luma differences to the right and lower neighbors, and the
                // last column or row contributes 0 on that axis.
                if (x + 1 < w)
                {
                    var ni = (y * w + (x + 1)) * 4;
                    var nb = pixels[ni] / 255.0;
                    var ng = pixels[ni + 1] / 255.0;
                    var nr = pixels[ni + 2] / 255.0;
                    var nl = 0.2126 * nr + 0.7152 * ng + 0.0722 * nb;
                    edgeX = Math.Abs(luma - nl);
                }

                if (y + 1 < h)
                {
                    var ni = ((y + 1) * w + x) * 4;
                    var nb = pixels[ni] / 255.0;
                    var ng = pixels[ni + 1] / 255.0;
                    var nr = pixels[ni + 2] / 255.0;
                    var nl = 0.2126 * nr + 0.7152 * ng + 0.0722 * nb;
                    edgeY = Math.Abs(luma - nl);
                }

                lumaSum += luma;
                // The summed difference is scaled by 2.4 and capped at 1, so differences of 0.2
                // and 0 give 0.48.
                edgeSum += Math.Min(1.0, (edgeX + edgeY) * 2.4);
                count++;
            }
        }

        avgLuma = count == 0 ? 0 : lumaSum / count;
        avgEdge = count == 0 ? 0 : edgeSum / count;
    }

    private static int ClampInt(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
    private static double Clamp01(double value) => Math.Max(0, Math.Min(1, value));
}
