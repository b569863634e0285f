/*
 * Estimates a coarse depth and parallax profile from an RGBA image by reading luma on the inner
 * 62x62 cells of a 64x64 grid and turning the gathered sums into clamped scores. Estimate makes a
 * single pass that accumulates a weighted centroid, edge statistics, three horizontal bands and
 * left/right/top/bottom balances. It then derives confidence, a ghost-risk score, motion budgets
 * and a parallax direction, and packs them into an immutable GpuImageMotionDepthProfile. Luma
 * supplies pixel brightness and EdgeFactor supplies distance from the centre. Invalid input
 * returns the shared Empty profile, whose property defaults then serve as the result.
 */
using System;
using Serilog;
using RalmeDor.Core.RenderEngineV2.Gpu;

namespace RalmeDor.App.Effects.Gpu.VideoStory;

// Source-image heuristic only. No subject segmentation claim; this gives the deep motion recipe
// a stable broad foreground/background estimate and a guarded 2.5D parallax direction.
internal sealed class GpuImageMotionDepthProfile
{
    /// <summary>
    /// Every property is init-only, and the defaults below are what Empty carries; there IsUsable
    /// is false and Confidence and ParallaxX are zero.
    /// </summary>
    public bool IsUsable { get; init; }
    public float Confidence { get; init; }
    public float SubjectX { get; init; } = 0.5f;
    public float SubjectY { get; init; } = 0.48f;
    public float SubjectRadius { get; init; } = 0.22f;
    public float SecondaryX { get; init; } = 0.54f;
    public float SecondaryY { get; init; } = 0.52f;
    public float SecondaryRadius { get; init; } = 0.16f;
    public float LayerSeparation { get; init; } = 0.62f;
    public float SubjectLock { get; init; } = 0.58f;
    public float ForegroundDepth { get; init; } = 0.48f;
    public float BackgroundDepth { get; init; } = 0.64f;
    public float AtmosphereDepth { get; init; } = 0.35f;
    public float ParallaxX { get; init; }
    public float ParallaxY { get; init; } = -0.18f;
    public float HorizonBias { get; init; } = 0.50f;
    public float EdgeDensity { get; init; } = 0.35f;
    public float CenterConfidence { get; init; } = 0.50f;
    public float ForegroundWeight { get; init; } = 0.42f;
    public float BackgroundWeight { get; init; } = 0.58f;
    public float ParallaxDirectionConfidence { get; init; } = 0.42f;
    public float HeroLockStrength { get; init; } = 0.58f;
    public float LayerConfidence { get; init; } = 0.52f;
    public float RawParallaxMagnitude { get; init; } = 0f;
    public float GhostRisk { get; init; } = 0.42f;
    public float RecommendedParallaxScale { get; init; } = 0.70f;
    public float RecommendedLayerBlendScale { get; init; } = 0.72f;
    public float RecommendedCameraPushScale { get; init; } = 0.78f;
    public float RecommendedMotionBlurScale { get; init; } = 0.76f;
    public float EdgeGuardStrength { get; init; } = 0.70f;
    /// <summary>
    /// Estimate always sets one of four ghost-risk labels, so "None" remains only on profiles not
    /// built by Estimate, such as Empty.
    /// </summary>
    public string AutoTameReason { get; init; } = "None";
    /// <summary>
    /// Clamps whatever Confidence was initialised with to 0..1; Estimate itself already keeps
    /// Confidence within 0.16..0.96.
    /// </summary>
    public float SafeConfidence => Math.Clamp(Confidence, 0f, 1f);
    /// <summary>
    /// One shared instance; because every property is init-only it cannot change after
    /// construction, so it can be handed out for each rejected input.
    /// </summary>
    public static readonly GpuImageMotionDepthProfile Empty = new();
}

internal static class GpuImageMotionDepthProfileEstimator
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(GpuImageMotionDepthProfileEstimator));

    /// <summary>
    /// Expects tightly packed 4-byte pixels in row-major order, with red, green and blue at byte
    /// offsets 0, 1 and 2; the fourth byte is never read, and source only labels the log line.
    /// </summary>
    public static GpuImageMotionDepthProfile Estimate(byte[] rgba, int width, int height, string source)
    {
        // The checked multiply throws OverflowException rather than wrapping when width*height*4
        // exceeds int range; a null or short buffer or a non-positive size returns Empty.
        if (rgba == null || width <= 0 || height <= 0 || rgba.Length < checked(width * height * 4))
        {
            return GpuImageMotionDepthProfile.Empty;
        }

        // weightedX/Y and weightedXX/YY give the weighted mean and second moment of sample
        // position, from which the subject centre and spread follow; the protected sums gather
        // border-leaning weight for the balance and ghost-risk terms.
        var weightSum = 0d;
        var weightedX = 0d;
        var weightedY = 0d;
        var weightedXX = 0d;
        var weightedYY = 0d;
        var edgeSum = 0d;
        var edgeEnergySq = 0d;
        var brightnessSum = 0d;
        var middleSum = 0d;
        var protectedSum = 0d;
        var bottomBackground = 0d;
        var topBackground = 0d;
        var middleBand = 0d;
        var leftProtected = 0d;
        var rightProtected = 0d;
        var topProtected = 0d;
        var bottomProtected = 0d;
        var verticalEdgeY = 0d;
        var verticalEdgeSum = 0d;

        // Rows and columns 0 and 63 are skipped, so 62 x 62 = 3844 cells are visited, which is the
        // pixelArea divisor used after the loop.
        const int sampleGrid = 64;
        for (var sy = 1; sy < sampleGrid - 1; sy++)
        {
            // The clamp to 1..height-2 keeps samples off the border when the image is tall enough,
            // and the neighbour reads below are clamped to the image. For example,
            // with height 1080 and sy 1, (1.5*1080)/64 is 25.3, which rounds to row 25.
            var y = Math.Min(Math.Clamp((int)Math.Round((sy + 0.5) * height / sampleGrid), 1, Math.Max(1, height - 2)), height - 1);
            for (var sx = 1; sx < sampleGrid - 1; sx++)
            {
                // Same mapping as the rows; with width 1 the clamp yields 1 and the Min pulls it
                // back to column 0.
                var x = Math.Min(Math.Clamp((int)Math.Round((sx + 0.5) * width / sampleGrid), 1, Math.Max(1, width - 2)), width - 1);
                var center = Luma(rgba, width, x, y);
                var left = Luma(rgba, width, Math.Max(0, x - 1), y);
                var right = Luma(rgba, width, Math.Min(width - 1, x + 1), y);
                var up = Luma(rgba, width, x, Math.Max(0, y - 1));
                var down = Luma(rgba, width, x, Math.Min(height - 1, y + 1));
                // Central differences across the two neighbours, each in 0..1, so edge ranges from
                // 0 to 2.
                var edgeX = Math.Abs(right - left);
                var edgeY = Math.Abs(down - up);
                var edge = edgeX + edgeY;

                // Normalised grid position sx/63, from 1/63 to 62/63; every region test and centre
                // bias below uses this rather than pixel coordinates.
                var nx = sx / (double)(sampleGrid - 1);
                var ny = sy / (double)(sampleGrid - 1);
                // centerBias peaks at (0.5, 0.47), falls faster horizontally than vertically and
                // is floored at 0.18; horizontalCenter also peaks at the middle column but
                // penalises only rows below 0.72, floored at 0.30.
                var centerBias = 1d - Math.Min(0.82, Math.Abs(nx - 0.5) * 0.84 + Math.Abs(ny - 0.47) * 0.56);
                var horizontalCenter = 1d - Math.Min(0.70, Math.Abs(nx - 0.5) * 0.92 + Math.Max(0, ny - 0.72) * 0.54);
                // Rewards luma far from mid-grey, with extra for bright (above 0.64) and dark
                // (below 0.34) pixels; luma 0.9 gives 0.4*0.70 + 0.26*0.28 = 0.353, while luma 0.5
                // gives 0.
                var brightnessWeight = Math.Abs(center - 0.5) * 0.70 + Math.Max(0, center - 0.64) * 0.28 + Math.Max(0, 0.34 - center) * 0.22;
                // The 0.014 term keeps flat cells contributing, so weightSum stays positive on
                // blank images, and the 0.20 floor keeps border cells from dropping out of the
                // centroid.
                var weight = (edge * 2.20 + brightnessWeight * 0.58 + 0.014) * Math.Max(0.20, centerBias * 0.66 + horizontalCenter * 0.34);
                // Leans the other way: the position factor rises from 0.45 at the centre to 1.20
                // at the border through EdgeFactor.
                var protectedWeight = (edge * 1.48 + brightnessWeight * 0.36 + 0.010) * (0.45 + EdgeFactor(nx, ny) * 0.75);

                weightSum += weight;
                weightedX += nx * weight;
                weightedY += ny * weight;
                weightedXX += nx * nx * weight;
                weightedYY += ny * ny * weight;
                edgeSum += edge;
                edgeEnergySq += edge * edge;
                brightnessSum += brightnessWeight;
                if (Math.Abs(nx - 0.5) < 0.22 && ny > 0.12 && ny < 0.82)
                {
                    middleSum += weight;
                }
                // Only cells outside the central square of half-width 0.25 add to protectedSum.
                if (EdgeFactor(nx, ny) > 0.50)
                {
                    protectedSum += protectedWeight;
                }

                // The bottom band (ny above 0.58) counts mostly centre-biased weight and becomes
                // foregroundWeight, the top band (ny below 0.36) counts mostly border-leaning
                // weight and becomes backgroundWeight, and the middle band only enlarges their
                // shared denominator.
                if (ny > 0.58)
                {
                    bottomBackground += weight + protectedWeight * 0.25;
                }
                else if (ny < 0.36)
                {
                    topBackground += protectedWeight + weight * 0.12;
                }
                else
                {
                    middleBand += weight + protectedWeight * 0.18;
                }

                // Cells whose left-right change beats the up-down change by 16% feed an
                // edgeX-weighted mean row, which becomes horizonBias (0.42 when no cell
                // qualifies).
                if (edgeX > edgeY * 1.16)
                {
                    verticalEdgeY += ny * edgeX;
                    verticalEdgeSum += edgeX;
                }

                if (nx < 0.5)
                {
                    leftProtected += protectedWeight;
                }
                else
                {
                    rightProtected += protectedWeight;
                }

                if (ny < 0.5)
                {
                    topProtected += protectedWeight;
                }
                else
                {
                    bottomProtected += protectedWeight;
                }
            }
        }

        if (weightSum <= 1e-6)
        {
            return GpuImageMotionDepthProfile.Empty;
        }

        const double pixelArea = 3844d; // 62x62 sample cells
        var rawSubjectX = Clamp01((float)(weightedX / weightSum));
        var rawSubjectY = Clamp01((float)(weightedY / weightSum));
        // Weighted variance E[x²] - E[x]² per axis, each floored at 0.0001 so the root is never
        // taken of a negative; the radius is 0.76 times the combined standard deviation, clamped
        // to 0.12..0.33.
        var variance = Math.Max(0.0001, weightedXX / weightSum - rawSubjectX * rawSubjectX) +
                       Math.Max(0.0001, weightedYY / weightSum - rawSubjectY * rawSubjectY);
        var subjectRadius = Math.Clamp((float)Math.Sqrt(variance) * 0.76f, 0.12f, 0.33f);
        var edgeDensity = Clamp01((float)(edgeSum / pixelArea));
        var edgeStd = (float)Math.Sqrt(Math.Max(0, edgeEnergySq / pixelArea - edgeDensity * edgeDensity));
        edgeStd = Math.Clamp(edgeStd * 2.3f, 0f, 1f);
        var brightnessDensity = Clamp01((float)(brightnessSum / pixelArea));
        var middleDensity = Clamp01((float)(middleSum / Math.Max(1, weightSum)));
        // Share of border-leaning weight in the combined total; it stays below 1 because weightSum
        // is also in the denominator.
        var protectedDensity = Clamp01((float)(protectedSum / Math.Max(1, protectedSum + weightSum)));
        var horizonBias = verticalEdgeSum > 0.0001 ? Clamp01((float)(verticalEdgeY / verticalEdgeSum)) : 0.42f;
        var bandSum = bottomBackground + middleBand + topBackground;
        var foregroundWeight = Clamp01((float)(bottomBackground / Math.Max(1, bandSum)));
        var backgroundWeight = Clamp01((float)(topBackground / Math.Max(1, bandSum)));
        // Signed imbalance in -1..1, positive when the right half (and, on the next line, the
        // bottom half) holds more protected weight; left 30 and right 50 give 20/80 = 0.25.
        var horizontalBalance = Math.Clamp((float)((rightProtected - leftProtected) / Math.Max(1, leftProtected + rightProtected)), -1f, 1f);
        var verticalBalance = Math.Clamp((float)((bottomProtected - topProtected) / Math.Max(1, topProtected + bottomProtected)), -1f, 1f);
        // Length of the balance vector, 0 for a symmetric image and at most about 1.41; it is
        // returned as RawParallaxMagnitude and decides below whether the fallback direction is
        // used.
        var gradientVector = (float)Math.Sqrt(horizontalBalance * horizontalBalance + verticalBalance * verticalBalance);
        var subjectMagnitude = Clamp01(gradientVector * 1.35f + protectedDensity * 0.24f + edgeStd * 0.18f);
        // The sum starts at 0.26, so confidence lies in 0.26..0.96, and isUsable needs only 0.02
        // more from edges, brightness or centre content.
        var confidence = Math.Clamp(0.26f + edgeDensity * 0.76f + edgeStd * 0.38f + brightnessDensity * 0.28f + middleDensity * 0.30f, 0.16f, 0.96f);
        var directionConfidence = Clamp01(0.34f + edgeStd * 0.28f + protectedDensity * 0.22f + Math.Abs(foregroundWeight - backgroundWeight) * 0.30f);
        var rawParallaxMagnitude = Clamp01(gradientVector * 1.65f);
        // Ghost-risk score: dense border detail, uneven edges and a balance vector shorter than
        // 0.42 all raise it, and each budget below shrinks linearly as it rises while the edge
        // guard grows.
        var peopleOrObjectCrowding = Clamp01(protectedDensity * 0.32f + edgeStd * 0.25f + edgeDensity * 0.18f + Math.Max(0f, 0.42f - gradientVector) * 0.45f + directionConfidence * 0.12f);
        var parallaxBudget = Math.Clamp(0.82f - peopleOrObjectCrowding * 0.56f + rawParallaxMagnitude * 0.16f, 0.24f, 0.88f);
        var layerBudget = Math.Clamp(0.78f - peopleOrObjectCrowding * 0.48f, 0.30f, 0.84f);
        var cameraBudget = Math.Clamp(0.86f - peopleOrObjectCrowding * 0.36f, 0.42f, 0.92f);
        var blurBudget = Math.Clamp(0.76f - peopleOrObjectCrowding * 0.42f, 0.22f, 0.82f);
        var edgeGuard = Math.Clamp(0.52f + peopleOrObjectCrowding * 0.42f + protectedDensity * 0.18f, 0.5f, 0.96f);
        // Thresholds pick the label; a risk of 0.70 gives "HighGhostRisk:ParallaxLayerTamed" and
        // 0.40 gives "LowGhostRisk".
        var reason = peopleOrObjectCrowding > 0.82f
            ? "HighGhostRisk:FallbackCleanCamera"
            : peopleOrObjectCrowding > 0.65f
                ? "HighGhostRisk:ParallaxLayerTamed"
                : peopleOrObjectCrowding > 0.48f
                    ? "MediumGhostRisk:SoftBudget"
                    : "LowGhostRisk";
        // layerBudget multiplies the whole separation term before the 0.34..0.92 clamp, so a
        // higher ghost risk lowers separation.
        var layerSeparation = Math.Clamp((0.46f + edgeDensity * 0.48f + edgeStd * 0.26f + directionConfidence * 0.24f) * layerBudget, 0.34f, 0.92f);
        var subjectLock = Math.Clamp(0.44f + middleDensity * 0.22f + confidence * 0.14f - subjectRadius * 0.12f, 0.42f, 0.78f);
        var foregroundDepth = Math.Clamp(0.34f + foregroundWeight * 0.42f + middleDensity * 0.18f, 0.30f, 0.92f);
        var backgroundDepth = Math.Clamp(0.56f + backgroundWeight * 0.34f + protectedDensity * 0.24f + directionConfidence * 0.10f, 0.50f, 0.98f);
        var atmosphereDepth = Math.Clamp(0.18f + protectedDensity * 0.30f + Math.Max(0f, 0.50f - horizonBias) * 0.24f + brightnessDensity * 0.12f, 0.16f, 0.78f);

        // The secondary point is the subject centre shifted 0.12 along horizontalBalance plus a
        // fixed 0.032, and vertically along verticalBalance with a step whose sign depends on
        // horizonBias.
        var secondaryX = Clamp01(rawSubjectX + horizontalBalance * 0.12f + 0.032f);
        var secondaryY = Clamp01(rawSubjectY + verticalBalance * 0.10f + (horizonBias < 0.42f ? -0.018f : 0.028f));

        // Keep source-image parallax orderly. A tiny directional fallback prevents center-ghost
        // when the deterministic image heuristic has low edge-gradient confidence.
        var rawX = (rawSubjectX >= 0.5f ? -1f : 1f) * Math.Clamp(0.032f + protectedDensity * 0.02f + directionConfidence * 0.014f, 0.026f, 0.074f);
        // rawX points away from the subject's side (a subject at x 0.5 or more gives a negative
        // value) with magnitude 0.032..0.074; rawY is always negative, within -0.086..-0.026.
        var rawY = Math.Clamp(-0.045f - backgroundDepth * 0.018f + (horizonBias - 0.5f) * 0.02f, -0.086f, -0.026f);
        var parallaxX = Math.Clamp(horizontalBalance * (0.34f + subjectMagnitude * 0.28f) * parallaxBudget, -0.34f, 0.34f);
        var parallaxY = Math.Clamp((verticalBalance * 0.25f - 0.035f) * (0.58f + subjectMagnitude * 0.22f) * parallaxBudget, -0.34f, 0.34f);
        // Near-symmetric images use the fallback direction outright; subject x 0.6,
        // protectedDensity 0.3 and directionConfidence 0.5 give rawX = -(0.032 + 0.006 + 0.007) =
        // -0.045, and a budget of 0.6 gives parallaxX = -0.027.
        if (gradientVector < 0.055f)
        {
            parallaxX = rawX * parallaxBudget;
            parallaxY = rawY * parallaxBudget;
        }
        else
        {
            // Otherwise a component smaller than 48% of the fallback is replaced by 48% of the
            // fallback times the budget, taking the fallback's sign.
            if (Math.Abs(parallaxX) < Math.Abs(rawX) * 0.48f) parallaxX = rawX * 0.48f * parallaxBudget;
            if (Math.Abs(parallaxY) < Math.Abs(rawY) * 0.48f) parallaxY = rawY * 0.48f * parallaxBudget;
        }

        // Recomputed after the parallax is settled, so it changes only the returned
        // ParallaxDirectionConfidence, not the parallax above.
        subjectMagnitude = Math.Clamp(subjectMagnitude * 0.78f + rawParallaxMagnitude * 0.22f, 0.12f, 0.82f);
        var isUsable = confidence > 0.28f;
        GpuResourceRuntimeCounters.ImageMotionDepthProfileEstimated(isUsable, confidence);

        // The IsEnabled check skips building and boxing the argument list when Debug is off; the
        // log labels follow the same value-to-name pairing as the returned properties.
        if (Log.IsEnabled(Serilog.Events.LogEventLevel.Debug))
        {
            Log.Debug(
                "[DEEP_MOTION_PROFILE_V3_CLEAN_CAMERA] Source={Source} Usable={Usable} Confidence={Confidence:F3} CenterConfidence={CenterConfidence:F3} Subject=({X:F3},{Y:F3}) Radius={Radius:F3} LayerConfidence={LayerConfidence:F3} EdgeDensity={EdgeDensity:F3} HorizonBias={HorizonBias:F3} Parallax=({PX:F3},{PY:F3}) ParallaxConfidence={ParallaxConfidence:F3} RawParallax={RawParallax:F3} GhostRisk={GhostRisk:F3} ParallaxBudget={ParallaxBudget:F3} LayerBudget={LayerBudget:F3} EdgeGuard={EdgeGuard:F3} AutoTame={AutoTameReason} HeroLock={HeroLock:F3} FG={FG:F3} BG={BG:F3}",
                source ?? "<none>",
                isUsable,
                confidence,
                middleDensity,
                rawSubjectX,
                rawSubjectY,
                subjectRadius,
                directionConfidence,
                protectedDensity,
                horizonBias,
                parallaxX,
                parallaxY,
                subjectMagnitude,
                gradientVector,
                peopleOrObjectCrowding,
                parallaxBudget,
                layerBudget,
                edgeGuard,
                reason,
                subjectLock,
                foregroundDepth,
                backgroundDepth);
        }

        // Several properties take differently named values: EdgeDensity gets protectedDensity,
        // CenterConfidence middleDensity, LayerConfidence directionConfidence,
        // ParallaxDirectionConfidence subjectMagnitude and RawParallaxMagnitude gradientVector;
        // HeroLockStrength repeats SubjectLock.
        return new GpuImageMotionDepthProfile
        {
            IsUsable = isUsable,
            Confidence = confidence,
            SubjectX = rawSubjectX,
            SubjectY = rawSubjectY,
            SubjectRadius = subjectRadius,
            SecondaryX = secondaryX,
            SecondaryY = secondaryY,
            SecondaryRadius = Math.Clamp(subjectRadius * 0.70f, 0.085f, 0.235f),
            LayerSeparation = layerSeparation,
            SubjectLock = subjectLock,
            ForegroundDepth = foregroundDepth,
            BackgroundDepth = backgroundDepth,
            AtmosphereDepth = atmosphereDepth,
            ParallaxX = parallaxX,
            ParallaxY = parallaxY,
            HorizonBias = horizonBias,
            EdgeDensity = protectedDensity,
            CenterConfidence = middleDensity,
            ForegroundWeight = foregroundWeight,
            BackgroundWeight = backgroundWeight,
            ParallaxDirectionConfidence = subjectMagnitude,
            HeroLockStrength = subjectLock,
            LayerConfidence = directionConfidence,
            RawParallaxMagnitude = gradientVector,
            GhostRisk = peopleOrObjectCrowding,
            RecommendedParallaxScale = parallaxBudget,
            RecommendedLayerBlendScale = layerBudget,
            RecommendedCameraPushScale = cameraBudget,
            RecommendedMotionBlurScale = blurBudget,
            EdgeGuardStrength = edgeGuard,
            AutoTameReason = reason
        };
    }

    /// <summary>
    /// Rec. 709 luma in 0..1 from the pixel's RGB bytes; x and y must already lie inside the image,
    /// which the callers' clamps ensure.
    /// </summary>
    private static double Luma(byte[] rgba, int width, int x, int y)
    {
        var offset = (y * width + x) * 4;
        var r = rgba[offset];
        var g = rgba[offset + 1];
        var b = rgba[offset + 2];
        return (r * 0.2126 + g * 0.7152 + b * 0.0722) / 255.0;
    }

    /// <summary>
    /// Chebyshev distance from the centre scaled to 0..1: 0 at (0.5, 0.5) and 1 on any border; nx
    /// 0.9 with ny 0.5 gives max(0.8, 0) = 0.8.
    /// </summary>
    private static double EdgeFactor(double nx, double ny)
    {
        var gx = Math.Abs(nx - 0.5) * 2.0;
        var gy = Math.Abs(ny - 0.5) * 2.0;
        return Math.Min(1.0, Math.Max(gx, gy));
    }

    /// <summary>
    /// A NaN input passes through unchanged because both comparisons are false.
    /// </summary>
    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
