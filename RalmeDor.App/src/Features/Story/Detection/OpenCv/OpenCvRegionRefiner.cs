using System.IO;
using OpenCvSharp;
using RalmeDor.Core.Obdemex.MicroAnimation.Detection;

namespace RalmeDor.App.Features.Story.Detection.OpenCv;

/// <summary>
/// Classic OpenCV region finders behind the GMAD target providers: bright light sources, pale
/// reflective patches, door/window rectangles and flat surfaces, plus the portrait, eye and mouth
/// boxes derived when no face detector answered. All boxes are normalized to 0..1 of the image,
/// and every result here is marked heuristic.
/// </summary>
public sealed class OpenCvRegionRefiner
{
    private const int WorkingLongSide = 320;
    private const string Provider = nameof(OpenCvRegionRefiner);

    /// <summary>
    /// Loads the image as BGR, scaled so its long side is at most 320 px. False for a missing,
    /// unreadable or empty image.
    /// </summary>
    public bool TryLoad(string imagePath, out Mat mat)
    {
        // Mat is assigned even when false is returned, and the caller owns and disposes it.
        mat = new Mat();
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return false;
        }

        try
        {
            using var full = Cv2.ImRead(imagePath, ImreadModes.Color);
            if (full.Empty())
            {
                return false;
            }

            // Images are only shrunk, never enlarged. 1280×720 scales by 0.25 to 320×180.
            // Math.Max(1, …) keeps a very thin image, such as 4000×5, from getting a zero-pixel
            // side.
            var scale = Math.Min(1d, WorkingLongSide / (double)Math.Max(full.Width, full.Height));
            if (scale < 1d)
            {
                Cv2.Resize(full, mat, new Size(Math.Max(1, (int)(full.Width * scale)), Math.Max(1, (int)(full.Height * scale))), 0, 0, InterpolationFlags.Area);
            }
            else
            {
                full.CopyTo(mat);
            }

            return !mat.Empty();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The usual portrait framing: a face box centred horizontally in the upper third.
    /// </summary>
    public VisualTargetCandidate BuildPortraitHeuristic(Mat mat)
    {
        // A square frame counts as portrait. Both layouts centre the box: 0.32 + 0.36 / 2 = 0.5
        // and 0.38 + 0.24 / 2 = 0.5.
        var portrait = mat.Height >= mat.Width;
        return Candidate(
            VisualTargetKind.Face,
            portrait ? 0.32 : 0.38,
            portrait ? 0.14 : 0.12,
            portrait ? 0.36 : 0.24,
            portrait ? 0.24 : 0.36,
            0.32,
            "Portrait framing heuristic: no detector face.");
    }

    public VisualTargetCandidate BuildEyeCandidate(VisualTargetCandidate face)
    {
        // The band is centred on the face (0.18 + 0.64 / 2 = 0.5). A heuristic face at 0.32 gives
        // eyes 0.256.
        return Candidate(
            VisualTargetKind.Eyes,
            face.X + face.Width * 0.18,
            face.Y + face.Height * 0.28,
            face.Width * 0.64,
            face.Height * 0.2,
            face.Confidence * 0.8,
            "Eye band derived from the face box.");
    }

    public VisualTargetCandidate BuildMouthCandidate(VisualTargetCandidate face)
    {
        // Also centred (0.3 + 0.4 / 2 = 0.5). Confidence is 75% of the face's.
        return Candidate(
            VisualTargetKind.Mouth,
            face.X + face.Width * 0.3,
            face.Y + face.Height * 0.66,
            face.Width * 0.4,
            face.Height * 0.18,
            face.Confidence * 0.75,
            "Mouth box derived from the face box.");
    }

    /// <summary>
    /// Blobs brighter than the mean by 2.5 standard deviations (at least 215 of 255), largest first.
    /// </summary>
    public IReadOnlyList<VisualTargetCandidate> DetectLightSources(Mat mat)
    {
        using var gray = ToGray(mat);
        Cv2.MeanStdDev(gray, out var mean, out var std);
        // Mean 100 and deviation 30 give 175, so the floor of 215 applies. Mean 200 gives 275, and
        // since no 8-bit pixel can exceed 255 the method returns early.
        var threshold = Math.Max(215d, mean.Val0 + 2.5 * std.Val0);
        if (threshold >= 255d)
        {
            return Array.Empty<VisualTargetCandidate>();
        }

        using var mask = new Mat();
        Cv2.Threshold(gray, mask, threshold, 255, ThresholdTypes.Binary);
        // Keeps at most three blobs between 0.08% and 25% of the frame. Confidence depends only on
        // the threshold: 215 gives 0.45 + 40/255 ≈ 0.61.
        return FromMask(mat, mask, VisualTargetKind.LightSource, 0.0008, 0.25, 3,
            area => Math.Clamp(0.45 + (255d - threshold) / 255d, 0.2, 0.8),
            "Bright blob above the frame's luminance spread.");
    }

    /// <summary>
    /// Pale, low-saturation patches (glass, water, mirrors) in HSV: value at least 170 and
    /// saturation at most 60.
    /// </summary>
    public IReadOnlyList<VisualTargetCandidate> DetectReflectionCandidates(Mat mat)
    {
        using var hsv = new Mat();
        Cv2.CvtColor(mat, hsv, ColorConversionCodes.BGR2HSV);
        using var mask = new Mat();
        // Hue runs 0..180 in 8-bit OpenCV HSV, so every hue passes.
        Cv2.InRange(hsv, new Scalar(0, 0, 170), new Scalar(180, 60, 255), mask);
        return FromMask(mat, mask, VisualTargetKind.Reflection, 0.004, 0.5, 2,
            area => Math.Clamp(0.3 + area, 0.3, 0.6),
            "Pale low-saturation patch.");
    }

    /// <summary>
    /// Four-cornered convex outlines between 2% and 45% of the frame, from Canny edges.
    /// </summary>
    public IReadOnlyList<VisualTargetCandidate> DetectDoorWindowCandidates(Mat mat)
    {
        using var gray = ToGray(mat);
        using var blurred = new Mat();
        using var edges = new Mat();
        Cv2.GaussianBlur(gray, blurred, new Size(5, 5), 0);
        Cv2.Canny(blurred, edges, 50, 150);
        Cv2.FindContours(edges, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);

        var frameArea = (double)mat.Width * mat.Height;
        var found = new List<(Rect Box, double Share)>();
        foreach (var contour in contours)
        {
            var perimeter = Cv2.ArcLength(contour, true);
            var polygon = Cv2.ApproxPolyDP(contour, 0.04 * perimeter, true);
            if (polygon.Length != 4 || !Cv2.IsContourConvex(polygon))
            {
                continue;
            }

            var box = Cv2.BoundingRect(polygon);
            // Share uses the bounding box, not the contour area as FromMask does.
            var share = box.Width * box.Height / frameArea;
            if (share is >= 0.02 and <= 0.45)
            {
                found.Add((box, share));
            }
        }

        return found
            .OrderByDescending(x => x.Share)
            .Take(2)
            .Select(x => Candidate(VisualTargetKind.DoorWindow, mat, x.Box, Math.Clamp(0.3 + x.Share, 0.3, 0.65), "Rectangular outline."))
            .ToList();
    }

    /// <summary>
    /// The flattest cell of a 4×4 grid (lowest Laplacian variance), when it is clearly flatter
    /// than the frame as a whole.
    /// </summary>
    public IReadOnlyList<VisualTargetCandidate> DetectSurfaceCandidates(Mat mat)
    {
        using var gray = ToGray(mat);
        using var laplacian = new Mat();
        // A 64-bit float target keeps the negative Laplacian responses that an 8-bit target would
        // clip.
        Cv2.Laplacian(gray, laplacian, MatType.CV_64F);
        Cv2.MeanStdDev(laplacian, out _, out var frameStd);
        var frameVariance = frameStd.Val0 * frameStd.Val0;

        const int grid = 4;
        // Integer division leaves right and bottom remainder pixels out of every cell. 320×180
        // gives 80×45 cells.
        var cellW = mat.Width / grid;
        var cellH = mat.Height / grid;
        if (cellW < 4 || cellH < 4)
        {
            return Array.Empty<VisualTargetCandidate>();
        }

        Rect? flattest = null;
        var lowest = double.MaxValue;
        for (var gy = 0; gy < grid; gy++)
        {
            for (var gx = 0; gx < grid; gx++)
            {
                var cell = new Rect(gx * cellW, gy * cellH, cellW, cellH);
                using var region = new Mat(laplacian, cell);
                Cv2.MeanStdDev(region, out _, out var std);
                var variance = std.Val0 * std.Val0;
                if (variance < lowest)
                {
                    lowest = variance;
                    flattest = cell;
                }
            }
        }

        // The cell must have at most half the frame's variance. A frame with zero variance always
        // yields a cell.
        if (flattest is null || (frameVariance > 0 && lowest > frameVariance * 0.5))
        {
            return Array.Empty<VisualTargetCandidate>();
        }

        return new[] { Candidate(VisualTargetKind.SurfaceRegion, mat, flattest.Value, 0.3, "Flattest grid cell.") };
    }

    private IReadOnlyList<VisualTargetCandidate> FromMask(Mat mat, Mat mask, VisualTargetKind kind, double minShare, double maxShare, int take, Func<double, double> confidence, string note)
    {
        // External retrieval ignores holes inside blobs. Share is the contour's own area over the
        // frame area.
        Cv2.FindContours(mask, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var frameArea = (double)mat.Width * mat.Height;
        return contours
            .Select(c => (Box: Cv2.BoundingRect(c), Share: Cv2.ContourArea(c) / frameArea))
            .Where(x => x.Share >= minShare && x.Share <= maxShare)
            .OrderByDescending(x => x.Share)
            .Take(take)
            .Select(x => Candidate(kind, mat, x.Box, confidence(x.Share), note))
            .ToList();
    }

    /// <summary>
    /// Returns a new Mat that the caller must dispose.
    /// </summary>
    private static Mat ToGray(Mat mat)
    {
        var gray = new Mat();
        Cv2.CvtColor(mat, gray, ColorConversionCodes.BGR2GRAY);
        return gray;
    }

    private static VisualTargetCandidate Candidate(VisualTargetKind kind, Mat mat, Rect box, double confidence, string note)
    {
        return Candidate(
            kind,
            box.X / (double)mat.Width,
            box.Y / (double)mat.Height,
            box.Width / (double)mat.Width,
            box.Height / (double)mat.Height,
            confidence,
            note);
    }

    private static VisualTargetCandidate Candidate(VisualTargetKind kind, double x, double y, double width, double height, double confidence, string note)
    {
        // Width and height are clamped to the space left after x and y, so a box never passes the
        // frame edge.
        var cx = Math.Clamp(x, 0d, 1d);
        var cy = Math.Clamp(y, 0d, 1d);
        return new VisualTargetCandidate
        {
            Kind = kind,
            SourceProvider = Provider,
            Confidence = Math.Clamp(confidence, 0d, 0.99),
            IsHeuristic = true,
            X = cx,
            Y = cy,
            Width = Math.Clamp(width, 0d, 1d - cx),
            Height = Math.Clamp(height, 0d, 1d - cy),
            Notes = [note]
        };
    }
}
