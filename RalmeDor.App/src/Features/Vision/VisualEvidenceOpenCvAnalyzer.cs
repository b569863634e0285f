/*
 * Turns one still image into a VisualEvidenceMap for a node, holding normalized scores, regions
 * and a flow line, using OpenCV. AnalyzeStillImage checks the path, loads and shrinks the image,
 * and builds grayscale, HSV, Canny edge, bright and dark masks that it scores into a whole-frame
 * snapshot. The same masks are then cut into an 8 by 14 grid, and the best-scoring cells become
 * regions. The dominant edge direction becomes a single feature line placed on one of those
 * regions. Each failure, including exceptions thrown by OpenCV, returns the map through Fail with
 * an empty snapshot and a reason instead of throwing.
 */
using System.IO;
using OpenCvSharp;
using RalmeDor.Core.Obdemex.Vision;

namespace RalmeDor.App.Features.Vision;

internal sealed class VisualEvidenceOpenCvAnalyzer
{
    /// <summary>
    /// This is the longest side of the working image in pixels. Larger inputs are scaled down, so
    /// the cost of every later pass stays bounded.
    /// </summary>
    private const int MaxProbeSize = 224;
    /// <summary>
    /// These are the grid columns and rows used by AddGridRegions; each cell center is reported in
    /// 0..1 frame coordinates.
    /// </summary>
    private const int GridX = 8;
    private const int GridY = 14;

    public VisualEvidenceMap AnalyzeStillImage(string imagePath, int nodeIndex)
    {
        // A negative node index is stored as 0 in both NodeIndex and NodeKey. The trimmed path
        // stays on the map even when a check below fails, so the failure still names its source.
        var source = string.IsNullOrWhiteSpace(imagePath) ? string.Empty : imagePath.Trim();
        var result = new VisualEvidenceMap
        {
            NodeIndex = Math.Max(0, nodeIndex),
            NodeKey = $"Node:{Math.Max(0, nodeIndex)}",
            SourcePath = source
        };

        if (string.IsNullOrWhiteSpace(source))
            return Fail(result, "MissingImagePath");
        if (!File.Exists(source))
            return Fail(result, "ImagePathNotFound");
        // Only the extension is checked, without regard to case, before OpenCV reads the file.
        if (!IsSupportedStillImage(source))
            return Fail(result, "UnsupportedStillImagePath");

        try
        {
            using var color = Cv2.ImRead(source, ImreadModes.Color);
            // Images under 4 pixels on either side are rejected along with unreadable ones, and
            // ResizeForProbe keeps at least 4 pixels per side.
            if (color.Empty() || color.Width < 4 || color.Height < 4)
                return Fail(result, "OpenCvLoadFailed");

            using var bounded = ResizeForProbe(color);
            using var gray = new Mat();
            using var hsv = new Mat();
            using var blurred = new Mat();
            using var edges = new Mat();

            Cv2.CvtColor(bounded, gray, ColorConversionCodes.BGR2GRAY);
            Cv2.CvtColor(bounded, hsv, ColorConversionCodes.BGR2HSV);
            // A 3x3 blur before Canny keeps pixel noise from turning into edge pixels; 46 and 136
            // are the hysteresis thresholds.
            Cv2.GaussianBlur(gray, blurred, new Size(3, 3), 0, 0, BorderTypes.Reflect101);
            Cv2.Canny(blurred, edges, 46, 136, 3, false);

            Cv2.MeanStdDev(gray, out var mean, out var std);
            Cv2.MinMaxLoc(gray, out double min, out double max);
            var lumaMean = mean.Val0 / 255d;
            var lumaStd = std.Val0 / 255d;
            var lumaRange = Clamp01((max - min) / 255d);
            var edgeDensity = Cv2.CountNonZero(edges) / Math.Max(1d, bounded.Width * bounded.Height);
            // Edge energy reaches 1 once about 13 percent of pixels are edges, even on a flat
            // image.
            var edgeEnergy = Clamp01(edgeDensity * 7.6 + lumaStd * 0.4);

            // The bright cut follows the image's own statistics and is clamped to 150..232. With
            // mean 120 and deviation 50 it is 120 + 31 = 151.
            var highThreshold = Math.Max(150d, Math.Min(232d, mean.Val0 + std.Val0 * 0.62));
            using var bright = new Mat();
            Cv2.Threshold(gray, bright, highThreshold, 255, ThresholdTypes.Binary);
            using var brightLines = new Mat();
            using var dilatedEdges = new Mat();
            Cv2.Dilate(edges, dilatedEdges, Cv2.GetStructuringElement(MorphShapes.Rect, new Size(3, 3)));
            // Bright-line pixels are bright pixels within one pixel of an edge, because the edges
            // were first dilated with a 3x3 rectangle.
            Cv2.BitwiseAnd(bright, dilatedEdges, brightLines);
            var brightCoverage = Cv2.CountNonZero(bright) / Math.Max(1d, bounded.Width * bounded.Height);
            var brightLineScore = Clamp01(
                (Cv2.CountNonZero(brightLines) / Math.Max(1d, bounded.Width * bounded.Height) * 12.5) +
                (brightCoverage * 0.5) +
                (edgeEnergy * 0.14));

            // The dark cut mirrors the bright one and is clamped to 18..94. Mean 120 and deviation
            // 50 give 120 - 38 = 82, and BinaryInv marks pixels at or below that value.
            var darkThreshold = Math.Min(94d, Math.Max(18d, mean.Val0 - std.Val0 * 0.76));
            using var darkMask = new Mat();
            Cv2.Threshold(gray, darkMask, darkThreshold, 255, ThresholdTypes.BinaryInv);
            var darkPocketScore = Clamp01(
                (Cv2.CountNonZero(darkMask) / Math.Max(1d, bounded.Width * bounded.Height) * 2.05) +
                (Math.Max(0d, 0.5 - lumaMean) * 0.24) +
                (lumaRange * 0.1));

            var colorEnergy = ResolveColorEnergy(hsv);
            // Highlight risk rises with bright coverage and with mean luma above 0.72; bright
            // coverage of about 58 percent reaches 1 on its own.
            var highlightRisk = Clamp01((brightCoverage * 1.72) + (Math.Max(0d, lumaMean - 0.72) * 1.15));
            var detailDensity = Clamp01((edgeDensity * 9.8) + (lumaStd * 0.34));
            var direction = ResolveDominantDirection(edges, brightLines, bounded.Width, bounded.Height);
            var flowScore = Clamp01(direction.Score * 0.7 + edgeEnergy * 0.18 + brightLineScore * 0.2);
            var supports = Clamp01(
                edgeEnergy * 0.32 +
                brightLineScore * 0.32 +
                flowScore * 0.16 +
                darkPocketScore * 0.1 +
                colorEnergy * 0.06 +
                lumaRange * 0.1);
            // Confidence starts at 0.42, adds up to 0.4 from supports and up to 0.14 from pixel
            // count, and loses a little for highlights. Any frame of 7,280 pixels or more gets the
            // full 0.14; a 224 by 126 probe has 28,224.
            var confidence = Clamp01(0.42 + supports * 0.4 + Math.Min(0.14, (bounded.Width * bounded.Height) / 52000d) - highlightRisk * 0.035);

            result.FullFrame = new VisualEvidenceSnapshot
            {
                RealImageAnalysis = true,
                SourceKind = VisualEvidenceSourceKind.OpenCv,
                SourcePath = source,
                Confidence = confidence,
                LumaMean = lumaMean,
                LumaRange = lumaRange,
                EdgeEnergy = edgeEnergy,
                BrightLineScore = brightLineScore,
                DarkPocketScore = darkPocketScore,
                FlowScore = flowScore,
                ColorEnergy = colorEnergy,
                HighlightRisk = highlightRisk,
                DetailDensity = detailDensity,
                FeatureSupport = supports,
                DominantDirectionX = direction.X,
                DominantDirectionY = direction.Y,
                MaskCoverage = 1.0
            }.Clamp();

            // Grid regions are added first because AddFeatureLine looks for a bright-line,
            // edge-flow or primary region on the map.
            AddGridRegions(result, gray, edges, brightLines, darkMask, bright, result.FullFrame);
            AddFeatureLine(result, direction, result.FullFrame);
            result.Summary = BuildSummary(result);
            result.Diagnostics.Add($"OpenCV visual evidence built for {Path.GetFileName(source)}");
            return result;
        }
        catch (Exception ex)
        {
            // The exception's type name goes into the reason, not its message.
            return Fail(result, $"OpenCvVisualEvidenceFailed:{ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Marks the map as unusable in place. The full frame becomes an empty snapshot carrying the
    /// reason, and the same text serves as the summary and as a diagnostic line.
    /// </summary>
    private static VisualEvidenceMap Fail(VisualEvidenceMap result, string reason)
    {
        result.FullFrame = VisualEvidenceSnapshot.Empty(reason);
        result.Summary = $"Visual evidence unavailable: {reason}";
        result.Diagnostics.Add(result.Summary);
        return result;
    }

    /// <summary>
    /// Scores every grid cell and adds at most six regions: four best-of-kind picks, one
    /// negative-space pick and one anchor.
    /// </summary>
    private static void AddGridRegions(VisualEvidenceMap map, Mat gray, Mat edges, Mat brightLines, Mat darkMask, Mat brightMask, VisualEvidenceSnapshot full)
    {
        var cells = new List<GridCellEvidence>();
        for (var gy = 0; gy < GridY; gy++)
        {
            for (var gx = 0; gx < GridX; gx++)
            {
                // Integer division spreads any remainder across the cells, so a 224 by 126 probe
                // gives cells of 28 by 9 pixels. On tiny images Math.Max keeps each cell at least
                // one pixel, so neighboring cells can share pixels.
                var x0 = gx * gray.Width / GridX;
                var x1 = Math.Max(x0 + 1, (gx + 1) * gray.Width / GridX);
                var y0 = gy * gray.Height / GridY;
                var y1 = Math.Max(y0 + 1, (gy + 1) * gray.Height / GridY);
                var rect = new Rect(x0, y0, x1 - x0, y1 - y0);

                // These Mats are views onto the parent masks rather than copies, and each one is
                // disposed on every iteration.
                using var grayCell = new Mat(gray, rect);
                using var edgeCell = new Mat(edges, rect);
                using var brightLineCell = new Mat(brightLines, rect);
                using var darkCell = new Mat(darkMask, rect);
                using var brightCell = new Mat(brightMask, rect);

                var area = Math.Max(1d, rect.Width * (double)rect.Height);
                var edgeDensity = Cv2.CountNonZero(edgeCell) / area;
                var brightLineDensity = Cv2.CountNonZero(brightLineCell) / area;
                var darkDensity = Cv2.CountNonZero(darkCell) / area;
                var brightDensity = Cv2.CountNonZero(brightCell) / area;
                var lumaMean = Cv2.Mean(grayCell).Val0 / 255d;
                var centerX = (gx + 0.5) / GridX;
                var centerY = (gy + 0.5) / GridY;
                // The bias is 1 at the point (0.5, 0.45) and falls to 0 at distance 0.72. The
                // top-left cell, centered near (0.06, 0.04), is about 0.60 away and gets about
                // 0.16.
                var centerBias = 1d - Math.Min(1d, Math.Sqrt(Math.Pow(centerX - 0.5, 2) + Math.Pow(centerY - 0.45, 2)) / 0.72);
                cells.Add(new GridCellEvidence(gx, gy, centerX, centerY, edgeDensity, brightLineDensity, darkDensity, brightDensity, lumaMean, centerBias));
            }
        }

        // Each kind picks its own best cell, so two kinds can land on the same cell.
        AddRegionFromBest(map, cells, VisualEvidenceRegionKind.BrightLineFeature,
            x => (x.BrightLine * 8.0) + (x.Bright * 0.75) + (x.Edge * 0.85) + (x.CenterBias * 0.1),
            full,
            "Bright-line feature");
        AddRegionFromBest(map, cells, VisualEvidenceRegionKind.DarkPocket,
            x => (x.Dark * 2.2) + ((1.0 - x.LumaMean) * 0.36) + (x.Edge * 0.34),
            full,
            "Dark-pocket depth");
        AddRegionFromBest(map, cells, VisualEvidenceRegionKind.EdgeFlow,
            x => (x.Edge * 1.72) + (x.BrightLine * 3.2) + (x.CenterBias * 0.12),
            full,
            "Edge-flow structure");
        AddRegionFromBest(map, cells, VisualEvidenceRegionKind.HighlightRisk,
            x => (x.Bright * 2.0) + Math.Max(0, x.LumaMean - 0.72) * 0.9,
            full,
            "Highlight-risk area");

        // The score favors cells with few edge and bright pixels, and its 0.44 term rewards mean
        // brightness that lies far from 0.44.
        var negative = cells
            .OrderByDescending(x => ((1 - x.Edge) * 0.48) + ((1 - x.Bright) * 0.28) + (Math.Abs(x.LumaMean - 0.44) * 0.12) + (x.CenterBias * 0.10))
            .FirstOrDefault();
        if (negative is not null)
        {
            // Negative-space confidence tops out at 0.8, which a cell with no edge or bright
            // pixels reaches.
            map.Regions.Add(VisualEvidenceRegion.Create(VisualEvidenceRegionKind.NegativeSpace, negative.CenterX, negative.CenterY, 0.31 * 0.625, 0.12857142857142856, Clamp01((1.0 - negative.Edge) * 0.56 + (1.0 - negative.Bright) * 0.24), full, "Safe negative space"));
        }

        // The anchor falls back from the bright-line region to the edge-flow region to the
        // dark-pocket region. It is drawn 1.28 times larger, capped at 0.34 per side.
        var anchor = map.BrightLineRegion ?? map.EdgeFlowRegion ?? map.DarkPocketRegion;
        if (anchor is not null)
        {
            map.Regions.Add(VisualEvidenceRegion.Create(VisualEvidenceRegionKind.PrimaryVisualAnchor, anchor.CenterX, anchor.CenterY, Math.Min(0.34, anchor.Width * 1.28), Math.Min(0.34, anchor.Height * 1.28), Clamp01((anchor.Confidence * 0.82) + (full.FeatureSupport * 0.18)), full, "Primary visual-evidence anchor"));
        }
    }

    private static void AddRegionFromBest(VisualEvidenceMap map, IReadOnlyList<GridCellEvidence> cells, VisualEvidenceRegionKind kind, Func<GridCellEvidence, double> score, VisualEvidenceSnapshot full, string label)
    {
        // LINQ ordering is stable, so a tie goes to the earliest cell in row-major order, starting
        // top-left.
        var best = cells.OrderByDescending(score).FirstOrDefault();
        if (best is null)
            return;
        // The score is divided by 2.8 and clamped. A best score under 0.224 gives a confidence
        // below 0.08, and no region of that kind is added.
        var confidence = Clamp01(score(best) / 2.8);
        if (confidence < 0.08)
            return;
        map.Regions.Add(VisualEvidenceRegion.Create(kind, best.CenterX, best.CenterY, 0.3 * 0.675, 0.18 * 0.7619047619047619, confidence, full, label));
    }

    private static void AddFeatureLine(VisualEvidenceMap map, DirectionEstimate direction, VisualEvidenceSnapshot full)
    {
        var region = map.BrightLineRegion ?? map.EdgeFlowRegion ?? map.PrimaryRegion;
        if (region is null)
            return;
        // A near-zero direction falls back to the snapshot's direction; otherwise the vector from
        // ResolveDominantDirection is used as it is.
        var dx = Math.Abs(direction.X) + Math.Abs(direction.Y) > 0.001 ? direction.X : full.DominantDirectionX;
        var dy = Math.Abs(direction.X) + Math.Abs(direction.Y) > 0.001 ? direction.Y : full.DominantDirectionY;
        var length = Math.Clamp(0.16 + full.FlowScore * 0.18 + full.BrightLineScore * 0.10, 0.12, 0.42);
        // The line runs 42 percent of its length behind the region center and 58 percent ahead of
        // it, with each endpoint clamped to the frame.
        var startX = Clamp01(region.CenterX - dx * length * 0.42);
        var startY = Clamp01(region.CenterY - dy * length * 0.42);
        var endX = Clamp01(region.CenterX + dx * length * 0.58);
        var endY = Clamp01(region.CenterY + dy * length * 0.58);
        var confidence = Clamp01(full.FlowScore * 0.42 + full.BrightLineScore * 0.34 + full.EdgeEnergy * 0.22);
        map.FeatureLines.Add(VisualFeatureLine.Create(startX, startY, endX, endY, confidence, full.BrightLineScore, full.FlowScore, full.EdgeEnergy, "Dominant visual flow"));
    }

    private static string BuildSummary(VisualEvidenceMap map)
    {
        var full = map.FullFrame ?? VisualEvidenceSnapshot.Empty("MissingVisualEvidence");
        return $"Evidence c={full.Confidence:0.00} edge={full.EdgeEnergy:0.00} brightLine={full.BrightLineScore:0.00} dark={full.DarkPocketScore:0.00} flow={full.FlowScore:0.00}";
    }

    private static Mat ResizeForProbe(Mat source)
    {
        // Images within the limit are cloned, so the caller always owns and disposes a separate
        // Mat. A 1920 by 1080 input scales by 224/1920 to 224 by 126, and Area interpolation
        // averages source pixels while shrinking.
        var max = Math.Max(source.Width, source.Height);
        if (max <= MaxProbeSize)
            return source.Clone();

        var scale = MaxProbeSize / (double)max;
        var width = Math.Max(4, (int)Math.Round(source.Width * scale));
        var height = Math.Max(4, (int)Math.Round(source.Height * scale));
        var result = new Mat();
        Cv2.Resize(source, result, new Size(width, height), 0, 0, InterpolationFlags.Area);
        return result;
    }

    private static double ResolveColorEnergy(Mat hsv)
    {
        if (hsv.Empty())
            return 0d;
        // Split allocates one Mat per channel, and the finally block disposes all of them even if
        // the mean throws. Channel 1 of HSV is saturation, so color energy is the mean saturation
        // on a 0..1 scale.
        var channels = Cv2.Split(hsv);
        try
        {
            return Clamp01(Cv2.Mean(channels[1]).Val0 / 255d);
        }
        finally
        {
            foreach (var channel in channels)
                channel.Dispose();
        }
    }

    private static DirectionEstimate ResolveDominantDirection(Mat edges, Mat brightLines, int width, int height)
    {
        var sx = 0d;
        var sy = 0d;
        var weight = 0d;
        // Samples every step-th pixel, so roughly 96 samples fall along the shorter side; a 224 by
        // 126 probe uses step 1. A border one step wide is skipped.
        var step = Math.Max(1, Math.Min(width, height) / 96);
        for (var y = step; y < height - step; y += step)
        {
            for (var x = step; x < width - step; x += step)
            {
                var edge = edges.At<byte>(y, x) / 255d;
                var bright = brightLines.At<byte>(y, x) / 255d;
                // Bright-line pixels weigh more than plain edges, and samples with almost no
                // weight are skipped.
                var p = edge * 0.65 + bright * 0.95;
                if (p <= 0.015)
                    continue;
                var left = edges.At<byte>(y, Math.Max(0, x - step)) / 255d;
                var right = edges.At<byte>(y, Math.Min(width - 1, x + step)) / 255d;
                var up = edges.At<byte>(Math.Max(0, y - step), x) / 255d;
                var down = edges.At<byte>(Math.Min(height - 1, y + step), x) / 255d;
                // This is the gradient of the edge mask itself, taken from the four neighbors one
                // step away. A zero gradient, as inside a uniform patch of the mask, adds no vote.
                var gx = right - left;
                var gy = down - up;
                var magnitude = Math.Sqrt(gx * gx + gy * gy);
                if (magnitude <= 0.0001)
                    continue;
                // Feature flow is across the gradient, so doors/stars/UI seams
                // can point along their structural lines instead of edge normals.
                sx += (-gy / magnitude) * p;
                sy += (gx / magnitude) * p;
                // Each vote is a unit vector weighted by p. The sum is normalized later, so only
                // the relative weights shape the direction, while the total weight drives the
                // score.
                weight += p;
            }
        }

        // When no sample is usable, or the votes cancel out, the result is a short upward vector
        // with score 0.
        if (weight <= 0.0001)
            return new DirectionEstimate(0, -0.22, 0);
        var mag = Math.Sqrt(sx * sx + sy * sy);
        if (mag <= 0.0001)
            return new DirectionEstimate(0, -0.22, 0);
        // The direction is normalized to unit length, and the score is the average weight per
        // sample times 2.3. At step 1 a 224 by 126 probe has 28,224 samples, so a total weight of
        // 1,000 gives about 0.08.
        return new DirectionEstimate(
            ClampSigned(sx / mag),
            ClampSigned(sy / mag),
            Clamp01(weight / Math.Max(1, (width * height) / Math.Max(1, step * step)) * 2.3));
    }

    private static bool IsSupportedStillImage(string path)
    {
        var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? string.Empty;
        return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp" || ext == ".bmp";
    }

    /// <summary>
    /// NaN and infinities become 0 instead of spreading into the scores.
    /// </summary>
    private static double Clamp01(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Clamp(value, 0, 1);
    private static double ClampSigned(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Clamp(value, -1, 1);

    private readonly struct DirectionEstimate
    {
        public DirectionEstimate(double x, double y, double score)
        {
            X = x;
            Y = y;
            Score = score;
        }

        public double X { get; }
        public double Y { get; }
        public double Score { get; }
    }

    /// <summary>
    /// Cell densities are scaled so they saturate early: 12.5 percent edge pixels, 10 percent
    /// bright-line pixels, or half the cell dark or bright already counts as 1.
    /// </summary>
    private sealed class GridCellEvidence
    {
        public GridCellEvidence(int gridX, int gridY, double centerX, double centerY, double edge, double brightLine, double dark, double bright, double lumaMean, double centerBias)
        {
            GridX = gridX;
            GridY = gridY;
            CenterX = centerX;
            CenterY = centerY;
            Edge = Clamp01(edge * 8.0);
            BrightLine = Clamp01(brightLine * 10.0);
            Dark = Clamp01(dark * 2.0);
            Bright = Clamp01(bright * 2.0);
            LumaMean = Clamp01(lumaMean);
            CenterBias = Clamp01(centerBias);
        }

        public int GridX { get; }
        public int GridY { get; }
        public double CenterX { get; }
        public double CenterY { get; }
        public double Edge { get; }
        public double BrightLine { get; }
        public double Dark { get; }
        public double Bright { get; }
        public double LumaMean { get; }
        public double CenterBias { get; }
    }
}
