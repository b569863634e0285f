/*
 * Samples an RGBA frame on a sparse grid inside a padded target region, either an ellipse or a
 * rectangle in normalized coordinates. It turns luma gradients, brightness, darkness and
 * saturation into bounded scores, plus a dominant contour direction. AnalyzeMaskedRgba resolves
 * the region from the parameter dictionary, walks the grid and averages the per-sample measures.
 * It returns them with a lightweight snapshot, or a failed probe carrying a reason.
 * TryWriteRuntimeProbeTo copies a successful probe into the dictionary, marks it as real image
 * analysis and places a guide point offset from the target center along the contour direction.
 * AnalyzeRgba is the whole-frame form and returns only the snapshot.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Result of one masked region analysis. Scores are clamped to 0..1 and direction components to
/// -1..1. A null or whitespace reason becomes empty, and any other reason is trimmed.
/// </summary>
internal readonly struct SceneDirectorRuntimeMaskedRoiProbe
{
    public SceneDirectorRuntimeMaskedRoiProbe(
        bool success,
        SceneDirectorLightweightIntelligenceSnapshot snapshot,
        float darkPocketScore,
        float flowScore,
        float colorEnergy,
        float highlightRisk,
        float detailDensity,
        float dominantDirectionX,
        float dominantDirectionY,
        float maskCoverage,
        string fallbackReason)
    {
        Success = success;
        Snapshot = snapshot;
        DarkPocketScore = Clamp01(darkPocketScore);
        FlowScore = Clamp01(flowScore);
        ColorEnergy = Clamp01(colorEnergy);
        HighlightRisk = Clamp01(highlightRisk);
        DetailDensity = Clamp01(detailDensity);
        DominantDirectionX = ClampSigned(dominantDirectionX);
        DominantDirectionY = ClampSigned(dominantDirectionY);
        MaskCoverage = Clamp01(maskCoverage);
        FallbackReason = string.IsNullOrWhiteSpace(fallbackReason) ? string.Empty : fallbackReason.Trim();
    }

    public bool Success { get; }
    public SceneDirectorLightweightIntelligenceSnapshot Snapshot { get; }
    public float DarkPocketScore { get; }
    public float FlowScore { get; }
    public float ColorEnergy { get; }
    public float HighlightRisk { get; }
    public float DetailDensity { get; }
    public float DominantDirectionX { get; }
    public float DominantDirectionY { get; }
    public float MaskCoverage { get; }
    public string FallbackReason { get; }

    /// <summary>
    /// Failed result: the Empty snapshot, every extra score 0, and the given reason.
    /// </summary>
    public static SceneDirectorRuntimeMaskedRoiProbe Fail(string reason)
    {
        return new SceneDirectorRuntimeMaskedRoiProbe(
            false,
            SceneDirectorLightweightIntelligenceSnapshot.Empty,
            0f,
            0f,
            0f,
            0f,
            0f,
            0f,
            0f,
            0f,
            reason);
    }

    private static float Clamp01(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return 0f;
        }

        return value < 0f ? 0f : value > 1f ? 1f : value;
    }

    private static float ClampSigned(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return 0f;
        }

        return value < -1f ? -1f : value > 1f ? 1f : value;
    }
}

internal static class SceneDirectorRgbaIntelligenceProbe
{
    /// <summary>
    /// Passes no dictionary, so cut, caption and motion scores come out as 0. Any failure collapses
    /// to the Empty snapshot, with its reason discarded.
    /// </summary>
    public static SceneDirectorLightweightIntelligenceSnapshot AnalyzeRgba(byte[] rgba, int width, int height, int maxSamples = 8192)
    {
        var probe = AnalyzeMaskedRgba(rgba, width, height, null, maxSamples, forceWholeFrame: true);
        return probe.Success ? probe.Snapshot : SceneDirectorLightweightIntelligenceSnapshot.Empty;
    }

    public static SceneDirectorRuntimeMaskedRoiProbe AnalyzeMaskedRgba(
        byte[] rgba,
        int width,
        int height,
        Dictionary<string, double>? values,
        int maxSamples = 4096,
        bool forceWholeFrame = false)
    {
        // Requires at least a 2×2 frame and four bytes per pixel. Extra trailing bytes are
        // ignored.
        if (rgba == null || width <= 1 || height <= 1 || rgba.Length < width * height * 4)
        {
            return SceneDirectorRuntimeMaskedRoiProbe.Fail("MissingRgbaFrame");
        }

        var region = ResolveRegion(values, forceWholeFrame);
        if (region.Width <= 0.001f || region.Height <= 0.001f)
        {
            return SceneDirectorRuntimeMaskedRoiProbe.Fail("EmptyMaskRegion");
        }

        // Normalized bounds become pixel bounds, rounding outward. On a 100-pixel-wide frame,
        // 0.123..0.456 gives columns 12 to 46. Right is forced to at least left + 1.
        var left = ClampInt((int)Math.Floor(region.Left * width), 0, Math.Max(0, width - 1));
        var top = ClampInt((int)Math.Floor(region.Top * height), 0, Math.Max(0, height - 1));
        var right = ClampInt((int)Math.Ceiling(region.Right * width), left + 1, width);
        var bottom = ClampInt((int)Math.Ceiling(region.Bottom * height), top + 1, height);
        var regionWidth = Math.Max(1, right - left);
        var regionHeight = Math.Max(1, bottom - top);
        // Sample spacing aims for roughly target samples, with a floor of 512. A whole 1920×1080
        // frame with a target of 4096 gives sqrt(2073600 / 4096) ≈ 22.5, so every 22nd pixel.
        var target = Math.Max(512, maxSamples);
        var step = Math.Max(1, (int)Math.Sqrt((regionWidth * regionHeight) / Math.Max(1d, target)));
        var minLuma = 1f;
        var maxLuma = 0f;
        var sum = 0f;
        var sumSq = 0f;
        var edge = 0f;
        var bright = 0f;
        var dark = 0f;
        var motion = 0f;
        var highlight = 0f;
        var detail = 0f;
        var flowX = 0f;
        var flowY = 0f;
        var flowWeight = 0f;
        var count = 0;
        // The grid is inset one step from each region edge, so the ±step neighbour reads mostly
        // stay inside the region. With left 0 and step 22, x runs from 22 to below 1898 on a
        // 1920-wide frame.
        var yStart = Math.Min(bottom - 1, top + step);
        var xStart = Math.Min(right - 1, left + step);
        var yEnd = Math.Max(yStart + 1, bottom - step);
        var xEnd = Math.Max(xStart + 1, right - step);

        for (var y = yStart; y < yEnd; y += step)
        {
            for (var x = xStart; x < xEnd; x += step)
            {
                // The grid covers the bounding box, so samples outside the ellipse or rectangle
                // shape are skipped here.
                if (!Contains(region, x / (float)Math.Max(1, width), y / (float)Math.Max(1, height)))
                {
                    continue;
                }

                var luma = Luma(rgba, width, x, y);
                // Central differences spanning 2 × step pixels, with neighbour coordinates clamped
                // to the frame.
                var horizontal = Luma(rgba, width, Math.Max(0, x - step), y);
                var horizontalNext = Luma(rgba, width, Math.Min(width - 1, x + step), y);
                var vertical = Luma(rgba, width, x, Math.Max(0, y - step));
                var verticalNext = Luma(rgba, width, x, Math.Min(height - 1, y + step));
                var gx = horizontalNext - horizontal;
                var gy = verticalNext - vertical;
                // A combined luma difference of about 0.345 already saturates the edge score.
                var edgeSample = Clamp01((Math.Abs(gx) + Math.Abs(gy)) * 2.9f);
                // Counts only where luma is above 0.58, scaled by edge strength, so flat bright
                // areas add nothing.
                var brightSample = Clamp01((luma - 0.58f) * 2.75f) * edgeSample;
                // Rises below luma 0.38 and is weighted from 0.55 on flat areas up to 1 on strong
                // edges.
                var darkSample = Clamp01((0.38f - luma) * 2.35f) * (0.55f + edgeSample * 0.45f);
                // Starts at luma 0.78. Pure white reaches only (1 - 0.78) × 3.25 = 0.715.
                var highlightSample = Clamp01((luma - 0.78f) * 3.25f);
                // The saturation sample is accumulated in motion and later becomes colorRaw.
                var colorSample = ColorEnergy(rgba, width, x, y);
                // Compares luma with sum / (count + 1) of the samples taken so far. For the first
                // sample sum is 0, so the whole luma counts.
                var detailSample = Clamp01(edgeSample * 0.82f + Math.Abs(luma - sum / Math.Max(1, count + 1)) * 0.45f);
                var flowStrength = Math.Max(edgeSample, brightSample);

                minLuma = Math.Min(minLuma, luma);
                maxLuma = Math.Max(maxLuma, luma);
                sum += luma;
                sumSq += luma * luma;
                edge += edgeSample;
                bright += brightSample;
                dark += darkSample;
                motion += colorSample;
                highlight += highlightSample;
                detail += detailSample;

                // Only samples with enough edge or bright-line strength vote on direction, each
                // weighted by that strength.
                if (flowStrength > 0.025f)
                {
                    var len = (float)Math.Sqrt(gx * gx + gy * gy);
                    if (len > 0.0001f)
                    {
                        // Edge direction is strongest along the contour. For cinematic sweeps, ride the contour
                        // by rotating the gradient so the effect does not always push the same way over the face.
                        flowX += (-gy / len) * flowStrength;
                        flowY += (gx / len) * flowStrength;
                        flowWeight += flowStrength;
                    }
                }

                count++;
            }
        }

        // Fewer than 9 samples inside the shape, for example a tiny region, fails instead of
        // producing noisy averages.
        if (count <= 8)
        {
            return SceneDirectorRuntimeMaskedRoiProbe.Fail("EmptyMaskedSampleSet");
        }

        var inv = 1f / count;
        var mean = sum * inv;
        // Variance is computed from the sum of squares and held non-negative against float
        // rounding.
        var variance = Math.Max(0f, sumSq * inv - mean * mean);
        var normalizedEdge = Clamp01(edge * inv * 1.86f + (float)Math.Sqrt(variance) * 0.22f);
        var brightLine = Clamp01(bright * inv * 2.45f + Math.Max(0f, mean - 0.56f) * 0.18f);
        var lumaRange = Clamp01(maxLuma - minLuma);
        var darkPocket = Clamp01(dark * inv * 2.10f + Math.Max(0f, 0.48f - mean) * 0.16f);
        var colorRaw = Clamp01(motion * inv * 1.28f);
        var highlightRisk = Clamp01(highlight * inv * 1.72f + Math.Max(0f, mean - 0.74f) * 0.84f);
        var detailDensity = Clamp01(detail * inv * 1.44f + normalizedEdge * 0.18f);
        var flowScore = Clamp01(flowWeight / Math.Max(1f, count) * 1.72f + brightLine * 0.22f + normalizedEdge * 0.16f);
        var dirX = 0f;
        // With no usable flow, the direction defaults to slightly upward, since y grows downward.
        var dirY = -0.22f;
        if (flowWeight > 0.0001f)
        {
            var len = (float)Math.Sqrt(flowX * flowX + flowY * flowY);
            if (len > 0.0001f)
            {
                // The weighted flow sum is normalized to a unit vector, so its components measure
                // direction only, not strength.
                dirX = ClampSigned(flowX / len);
                dirY = ClampSigned(flowY / len);
            }
        }

        // The image-based confidence becomes FeatureSupport in the snapshot and is also folded
        // into the snapshot's own Confidence.
        var confidence = Clamp01(normalizedEdge * 0.34f + brightLine * 0.34f + flowScore * 0.14f + colorRaw * 0.07f + lumaRange * 0.11f);
        // These three scores are not measured from pixels. They are read from the dictionary,
        // probe keys first, and default to 0.
        var cutRisk = Read01(values, "sdProbeCutRisk", Read01(values, "cutRisk", 0f));
        var captionRisk = Read01(values, "sdProbeCaptionRisk", Read01(values, "captionRisk", 0f));
        var motionEnergy = Read01(values, "sdProbeMotionEnergy", Read01(values, "motionEnergy", 0f));
        // Confidence starts at 0.44 and gains up to 0.15 from the sample count, which caps at 900
        // samples (900 / 6000).
        var snapshot = new SceneDirectorLightweightIntelligenceSnapshot(
            Clamp01(0.44f + confidence * 0.36f + Math.Min(0.15f, count / 6000f) - highlightRisk * 0.05f),
            normalizedEdge,
            brightLine,
            lumaRange,
            motionEnergy,
            cutRisk,
            Clamp01(0.86f - highlightRisk * 0.20f + detailDensity * 0.05f - flowScore * 0.04f),
            confidence,
            captionRisk);

        // Mask coverage is the padded region's width × height before clipping, so a circle reports
        // its bounding box area.
        return new SceneDirectorRuntimeMaskedRoiProbe(
            true,
            snapshot,
            darkPocket,
            flowScore,
            colorRaw,
            highlightRisk,
            detailDensity,
            dirX,
            dirY,
            Clamp01(region.Width * region.Height),
            string.Empty);
    }

    /// <summary>
    /// Returns false and writes nothing for a null dictionary or a failed probe. On success it
    /// overwrites any earlier probe keys and sets version 3 with flags marking real analysis and no
    /// fallback.
    /// </summary>
    public static bool TryWriteRuntimeProbeTo(Dictionary<string, double> values, SceneDirectorRuntimeMaskedRoiProbe probe)
    {
        if (values == null || !probe.Success)
        {
            return false;
        }

        values["sdProbeVersion"] = 3d;
        values["sdProbeRealImageAnalysis"] = 1d;
        values["sdProbeFallbackUsed"] = 0d;
        values["sdProbeRuntimeMaskedRgba"] = 1d;
        values["sdProbeConfidence"] = probe.Snapshot.Confidence;
        values["sdProbeEdgeEnergy"] = probe.Snapshot.EdgeEnergy;
        values["sdProbeBrightLineScore"] = probe.Snapshot.BrightLineScore;
        values["sdProbeLumaRange"] = probe.Snapshot.LumaRange;
        values["sdProbeMotionEnergy"] = probe.Snapshot.MotionEnergy;
        values["sdProbeCutRisk"] = probe.Snapshot.CutRisk;
        values["sdProbeTargetStability"] = probe.Snapshot.TargetStability;
        values["sdProbeFeatureSupport"] = probe.Snapshot.FeatureSupport;
        values["sdProbeCaptionRisk"] = probe.Snapshot.CaptionRisk;
        values["sdProbeDarkPocketScore"] = probe.DarkPocketScore;
        values["sdProbeFlowScore"] = probe.FlowScore;
        values["sdProbeColorEnergy"] = probe.ColorEnergy;
        values["sdProbeHighlightRisk"] = probe.HighlightRisk;
        values["sdProbeDetailDensity"] = probe.DetailDensity;
        values["sdProbeDominantDirectionX"] = probe.DominantDirectionX;
        values["sdProbeDominantDirectionY"] = probe.DominantDirectionY;
        values["sdProbeMaskCoverage"] = probe.MaskCoverage;
        VisualProbeParamWriter.WriteUniversalProbeTo(values, probe);

        // Give procedural effects a real product direction from image edges. Keep the mask center authoritative,
        // but refine the secondary/guide vector so PowerSurge follows contour flow instead of arbitrary force paths.
        var centerX = Read01(values, "centerX", Read01(values, "sceneDirectorTargetX", 0.5f));
        var centerY = Read01(values, "centerY", Read01(values, "sceneDirectorTargetY", 0.5f));
        var radius = Math.Clamp(Math.Max(0.06d, Read01(values, "radius", Read01(values, "sceneDirectorTargetRadius", 0.16f))) * (0.62d + probe.FlowScore * 0.48d + probe.Snapshot.BrightLineScore * 0.28d), 0.055d, 0.36d);
        // The guide point is the center pushed along the dominant direction and kept 0.02 inside
        // the frame. Center 0.5 with direction (0, -1) and length 0.156 gives guideY ≈ 0.344.
        var guideX = Math.Clamp(centerX + probe.DominantDirectionX * radius, 0.02d, 0.98d);
        var guideY = Math.Clamp(centerY + probe.DominantDirectionY * radius, 0.02d, 0.98d);
        values["sdFeatureLineSecondaryX"] = guideX;
        values["sdFeatureLineSecondaryY"] = guideY;
        // The same guide is also written under the generic secondary keys, replacing any existing
        // secondaryX and secondaryY.
        values["secondaryX"] = guideX;
        values["secondaryY"] = guideY;
        values["sdRuntimeRoiProbeApplied"] = 1d;
        return true;
    }

    /// <summary>
    /// Normalized sample area: Kind 2 is a rectangle and Kind 1 an ellipse. Left to Bottom are
    /// clipped to the frame, while the center and size are kept as given and used for the shape
    /// test.
    /// </summary>
    private readonly struct ProbeRegion
    {
        private ProbeRegion(int kind, float centerX, float centerY, float width, float height)
        {
            Kind = kind;
            CenterX = Clamp01(centerX);
            CenterY = Clamp01(centerY);
            Width = Math.Clamp(width, 0.001f, 1f);
            Height = Math.Clamp(height, 0.001f, 1f);
            Left = Math.Clamp(CenterX - Width * 0.5f, 0f, 1f);
            Top = Math.Clamp(CenterY - Height * 0.5f, 0f, 1f);
            Right = Math.Clamp(CenterX + Width * 0.5f, 0f, 1f);
            Bottom = Math.Clamp(CenterY + Height * 0.5f, 0f, 1f);
        }

        public int Kind { get; }
        public float CenterX { get; }
        public float CenterY { get; }
        public float Width { get; }
        public float Height { get; }
        public float Left { get; }
        public float Top { get; }
        public float Right { get; }
        public float Bottom { get; }

        public static ProbeRegion WholeFrame => new(2, 0.5f, 0.5f, 1f, 1f);

        /// <summary>
        /// Padding is added on both sides, so a 0.2-wide rectangle with pad 0.03 becomes 0.26 wide.
        /// </summary>
        public static ProbeRegion Rect(float centerX, float centerY, float width, float height, float pad)
            => new(2, centerX, centerY, width + pad * 2f, height + pad * 2f);

        /// <summary>
        /// With radius 0.14, the pad is max(0.018, 0.14 × 0.22) = 0.0308, giving an ellipse 0.3416
        /// across.
        /// </summary>
        public static ProbeRegion Circle(float centerX, float centerY, float radius, float pad)
            => new(1, centerX, centerY, (radius + pad) * 2f, (radius + pad) * 2f);
    }

    /// <summary>
    /// Without a dictionary, or when forced, the region is the whole frame. Otherwise center, size
    /// and shape come from the direct keys, falling back to the sceneDirector keys.
    /// </summary>
    private static ProbeRegion ResolveRegion(Dictionary<string, double>? values, bool forceWholeFrame)
    {
        if (forceWholeFrame || values == null)
        {
            return ProbeRegion.WholeFrame;
        }

        // These values are normalized scene coordinates. 0,0 is top-left.
        var targetKind = values.TryGetValue("targetKind", out var kind) ? (float)kind : values.TryGetValue("sceneDirectorTargetKind", out var directorKind) ? (float)directorKind : 0f;
        var centerX = Read01(values, "centerX", Read01(values, "sceneDirectorTargetX", 0.5f));
        var centerY = Read01(values, "centerY", Read01(values, "sceneDirectorTargetY", 0.5f));
        // Radius is held to 0.035..0.58 before it sets the default size and the padding.
        var radius = Math.Clamp(Read01(values, "radius", Read01(values, "sceneDirectorTargetRadius", 0.14f)), 0.035f, 0.58f);
        var width = Math.Clamp(Read01(values, "targetWidth", Read01(values, "sceneDirectorTargetWidth", radius * 2f)), 0f, 1f);
        var height = Math.Clamp(Read01(values, "targetHeight", Read01(values, "sceneDirectorTargetHeight", radius * 2f)), 0f, 1f);
        var pad = Math.Clamp(Math.Max(0.018f, radius * 0.22f), 0.018f, 0.12f);
        // Kind 1.5 or more selects a rectangle. A width or height of 0.001 or less falls back to
        // the diameter, and each side is at least 0.04.
        if (targetKind >= 1.5f)
        {
            var rectWidth = Math.Clamp(width > 0.001f ? width : radius * 2f, 0.04f, 1f);
            var rectHeight = Math.Clamp(height > 0.001f ? height : radius * 2f, 0.04f, 1f);
            return ProbeRegion.Rect(centerX, centerY, rectWidth, rectHeight, pad);
        }

        // Kinds from 0.5 to below 1.5 use the radius as given.
        if (targetKind >= 0.5f)
        {
            return ProbeRegion.Circle(centerX, centerY, radius, pad);
        }

        // Below kind 0.5 (including when no kind key exists) the circle is at least 0.07 in
        // radius.
        return ProbeRegion.Circle(centerX, centerY, Math.Max(0.07f, radius), pad);
    }

    /// <summary>
    /// Tests in normalized coordinates, so on a non-square frame a "circle" covers an ellipse of
    /// pixels, wider on a 16:9 frame.
    /// </summary>
    private static bool Contains(ProbeRegion region, float x, float y)
    {
        if (region.Kind == 2)
        {
            return x >= region.CenterX - region.Width * 0.5f
                && x <= region.CenterX + region.Width * 0.5f
                && y >= region.CenterY - region.Height * 0.5f
                && y <= region.CenterY + region.Height * 0.5f;
        }

        var rx = Math.Max(0.001f, region.Width * 0.5f);
        var ry = Math.Max(0.001f, region.Height * 0.5f);
        var nx = (x - region.CenterX) / rx;
        var ny = (y - region.CenterY) / ry;
        return nx * nx + ny * ny <= 1f;
    }

    /// <summary>
    /// Rec. 709 luma from the first three bytes. Alpha is ignored.
    /// </summary>
    private static float Luma(byte[] rgba, int width, int x, int y)
    {
        var index = (y * width + x) * 4;
        var r = rgba[index] / 255f;
        var g = rgba[index + 1] / 255f;
        var b = rgba[index + 2] / 255f;
        return Clamp01((r * 0.2126f + g * 0.7152f + b * 0.0722f) / 1f);
    }

    /// <summary>
    /// HSV-style saturation, (max - min) / max. Black returns 0 to avoid dividing by zero.
    /// </summary>
    private static float ColorEnergy(byte[] rgba, int width, int x, int y)
    {
        var index = (y * width + x) * 4;
        var r = rgba[index] / 255f;
        var g = rgba[index + 1] / 255f;
        var b = rgba[index + 2] / 255f;
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        return max <= 0.0001f ? 0f : Clamp01((max - min) / max);
    }

    private static float Read01(Dictionary<string, double>? values, string key, float fallback)
    {
        return values != null && values.TryGetValue(key, out var value) ? Clamp01((float)value) : Clamp01(fallback);
    }

    /// <summary>
    /// If max is below min, max is raised to min, so the result is min.
    /// </summary>
    private static int ClampInt(int value, int min, int max)
    {
        if (max < min)
        {
            max = min;
        }

        return value < min ? min : value > max ? max : value;
    }

    private static float Clamp01(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return 0f;
        }

        return value < 0f ? 0f : value > 1f ? 1f : value;
    }

    private static float ClampSigned(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return 0f;
        }

        return value < -1f ? -1f : value > 1f ? 1f : value;
    }
}
