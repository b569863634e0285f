/*
 * Decodes the first frame of an image file with WPF imaging and converts it to Bgra32. The frame
 * is split into a 16×16 grid, and each cell gets a mean luma and a mean edge strength.
 * Region-gated sums over the cells are divided by fixed normalizers and clamped into the scores of
 * a HookSceneHeuristicSet. A blank or missing path, or any exception while decoding, yields a
 * default-constructed set. A successful run always reports Confidence 0.8.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RalmeDor.Core.Obdemex.HookEngine;

/// <summary>
/// Cheap grid-based scene cues for protagonist-first crop + motion.
/// </summary>
public sealed class HookSceneHeuristicsAnalyzer
{
    /// <summary>
    /// 16 per side gives 256 cells; most normalizers below are written as multiples of this value.
    /// </summary>
    private const int Grid = 16;

    public HookSceneHeuristicSet Analyze(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new HookSceneHeuristicSet();

        try
        {
            using var input = File.OpenRead(path);
            // OnLoad caching reads the whole image during creation, so the pixels stay usable
            // after the stream is disposed at the end of the try block.
            var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            BitmapSource source = decoder.Frames[0];
            // Converting to Bgra32 guarantees 4 bytes per pixel with blue, green and red at
            // offsets 0, 1 and 2, which SampleCell depends on.
            if (source.Format != PixelFormats.Bgra32)
            {
                var converted = new FormatConvertedBitmap();
                converted.BeginInit();
                converted.Source = source;
                converted.DestinationFormat = PixelFormats.Bgra32;
                converted.EndInit();
                source = converted;
            }

            // Clamping to at least 1 keeps the stride and buffer size non-zero.
            var w = Math.Max(1, source.PixelWidth);
            var h = Math.Max(1, source.PixelHeight);
            var stride = w * 4;
            var pixels = new byte[stride * h];
            source.CopyPixels(pixels, stride, 0);

            // Starting at MinValue makes the first cell always win, so the grid-center default
            // only survives if the loop never runs.
            double bestBright = double.MinValue;
            int bestGx = Grid / 2;
            int bestGy = Grid / 2;
            int strongCells = 0;
            double portal = 0;
            double lowerDrift = 0;
            double edgeDark = 0;
            double enclosure = 0;
            double control = 0;
            double light = 0;
            double door = 0;
            double contact = 0;
            double reflection = 0;
            double face = 0;
            double offCenter = 0;

            for (var gy = 0; gy < Grid; gy++)
            {
                for (var gx = 0; gx < Grid; gx++)
                {
                    SampleCell(pixels, w, h, gx, gy, out var avgLuma, out var avgEdge);
                    // Cell centers are normalized to 0..1: gx 0 gives 0.03125 and gx 15 gives
                    // 0.96875.
                    var nx = (gx + 0.5) / Grid;
                    var ny = (gy + 0.5) / Grid;
                    // Center bias is about 0.94 for the two middle columns and about 0.16 for the
                    // outermost ones. The brightness weight therefore ranges from about 0.62 to
                    // 0.97.
                    var centerBias = 1.0 - Math.Min(1.0, Math.Abs(nx - 0.5) * 1.8);
                    var score = avgLuma * 0.72 + avgEdge * 0.28;
                    var weighted = score * (0.55 + centerBias * 0.45);
                    if (weighted > bestBright)
                    {
                        bestBright = weighted;
                        bestGx = gx;
                        bestGy = gy;
                    }

                    if (avgLuma > 0.68 && avgEdge > 0.08)
                        strongCells++;

                    // The window |nx−0.5| < 0.15 selects columns 6 to 9, which is 64 cells. Each
                    // cell adds up to 1.55 against a divisor of 28.8.
                    if (Math.Abs(nx - 0.5) < 0.15)
                        portal += avgEdge * 0.55 + (1.0 - Math.Abs(avgLuma - 0.48));
                    if (ny > 0.58)
                        lowerDrift += avgLuma * (0.55 + (1.0 - Math.Abs(nx - 0.5)));

                    // The 60 border cells are normalized by 12.8, so an average border darkness of
                    // about 0.21 already saturates the score.
                    if (gx == 0 || gy == 0 || gx == Grid - 1 || gy == Grid - 1)
                        edgeDark += 1.0 - avgLuma;
                    // Interior cells span gx and gy 2..13, which is 144 cells. The divisor 100.8
                    // used below is 144 × 0.7.
                    if (gx > 1 && gx < Grid - 2 && gy > 1 && gy < Grid - 2)
                        enclosure += (1.0 - avgLuma) * (0.45 + avgEdge * 0.55);
                    // Side bands cover columns 0–3 and 12–15 over rows 3–12, which is 80 cells.
                    if ((gx < 4 || gx > Grid - 5) && gy > 2 && gy < Grid - 3)
                        control += avgLuma * 0.5 + avgEdge * 0.5;
                    if (avgLuma > 0.78)
                        light += avgLuma * (0.6 + avgEdge * 0.4);
                    if (Math.Abs(nx - 0.5) < 0.18 && ny > 0.18 && ny < 0.82)
                        door += avgEdge * (0.65 + (1.0 - Math.Abs(avgLuma - 0.5)) * 0.35);
                    if (ny > 0.35 && ny < 0.8 && ((nx > 0.28 && nx < 0.42) || (nx > 0.58 && nx < 0.72)))
                        contact += avgEdge * (0.6 + avgLuma * 0.4);
                    if (ny > 0.55)
                        reflection += avgLuma * 0.55 + avgEdge * 0.45;
                    if (ny > 0.18 && ny < 0.52 && nx > 0.26 && nx < 0.74)
                        face += avgEdge * (0.4 + (1.0 - Math.Abs(nx - 0.5)) * 0.35 + (1.0 - Math.Abs(ny - 0.34)) * 0.25);
                    if (Math.Abs(nx - 0.5) > 0.12)
                        offCenter += score;
                }
            }

            // The hotspot position is the center of the winning cell in 0..1 coordinates.
            return new HookSceneHeuristicSet
            {
                BrightHotspotX = (bestGx + 0.5) / Grid,
                BrightHotspotY = (bestGy + 0.5) / Grid,
                BrightHotspotScore = Clamp01(bestBright),
                SmallHighlightCountScore = Clamp01(strongCells / 12.0),
                CenterVerticalPortalScore = Clamp01(portal / (Grid * 1.8)),
                LowerDriftScore = Clamp01(lowerDrift / (Grid * 2.2)),
                EdgeDarknessScore = Clamp01(edgeDark / (Grid * 0.8)),
                EnclosureScore = Clamp01(enclosure / 100.8),
                ControlPanelScore = Clamp01(control / (Grid * 2.2)),
                DominantLightSourceScore = Clamp01(light / (Grid * 1.8)),
                DoorFrameScore = Clamp01(door / (Grid * 2.0)),
                ContactEdgeScore = Clamp01(contact / (Grid * 1.8)),
                ReflectionBandScore = Clamp01(reflection / (Grid * 2.1)),
                FaceLikeFocusScore = Clamp01(face / (Grid * 1.9)),
                OffCenterInterestScore = Clamp01(offCenter / (Grid * 3.2)),
                Confidence = 0.8
            };
        }
        catch
        {
            // Any exception, including an unreadable image, is swallowed and returns the default
            // set.
            return new HookSceneHeuristicSet();
        }
    }

    private static void SampleCell(byte[] pixels, int w, int h, int gx, int gy, out double avgLuma, out double avgEdge)
    {
        // Integer division maps each cell to a pixel range, and the Max calls keep at least one
        // pixel per cell. For an image 10 pixels wide, cell 0 covers x 0..0 and cell 15 covers x
        // 9..9, so neighboring cells can reuse the same pixels.
        var x0 = gx * w / Grid;
        var x1 = Math.Max(x0 + 1, (gx + 1) * w / Grid);
        var y0 = gy * h / Grid;
        var y1 = Math.Max(y0 + 1, (gy + 1) * h / Grid);
        double lumaSum = 0;
        double edgeSum = 0;
        int n = 0;
        for (var y = y0; y < y1; y++)
        {
            var row = y * w * 4;
            for (var x = x0; x < x1; x++)
            {
                var i = row + x * 4;
                double b = pixels[i] / 255.0;
                double g = pixels[i + 1] / 255.0;
                double r = pixels[i + 2] / 255.0;
                // Luma uses the Rec. 709 coefficients on channels scaled to 0..1.
                var luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                double edgeX = 0;
                double edgeY = 0;
                // Edges compare each pixel with its right and lower neighbors. In the last column
                // or row the missing neighbor contributes zero.
                if (x + 1 < w)
                {
                    var j = i + 4;
                    double b2 = pixels[j] / 255.0;
                    double g2 = pixels[j + 1] / 255.0;
                    double r2 = pixels[j + 2] / 255.0;
                    var luma2 = 0.2126 * r2 + 0.7152 * g2 + 0.0722 * b2;
                    edgeX = Math.Abs(luma - luma2);
                }
                if (y + 1 < h)
                {
                    var j = (y + 1) * w * 4 + x * 4;
                    double b2 = pixels[j] / 255.0;
                    double g2 = pixels[j + 1] / 255.0;
                    double r2 = pixels[j + 2] / 255.0;
                    var luma2 = 0.2126 * r2 + 0.7152 * g2 + 0.0722 * b2;
                    edgeY = Math.Abs(luma - luma2);
                }

                lumaSum += luma;
                // The summed difference is scaled by 2.4 and capped at 1. A combined difference of
                // 0.25 gives 0.6, and anything from about 0.42 upward gives 1.
                edgeSum += Math.Min(1.0, (edgeX + edgeY) * 2.4);
                n++;
            }
        }

        // The cell bounds always include at least one pixel, so n is positive. The zero check only
        // guards the division.
        avgLuma = n == 0 ? 0 : lumaSum / n;
        avgEdge = n == 0 ? 0 : edgeSum / n;
    }

    private static double Clamp01(double value) => Math.Max(0.0, Math.Min(1.0, value));
}
