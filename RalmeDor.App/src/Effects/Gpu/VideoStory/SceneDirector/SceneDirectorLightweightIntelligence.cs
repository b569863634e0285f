/*
 * Builds nine analysis scores, each kept in 0..1, from a flat parameter dictionary and writes them
 * back under sdProbe keys. Estimate starts from heuristic defaults chosen by keywords in the
 * effect id and by a few motion, drift and risk parameters. It then lets any probe value already
 * in the dictionary replace each default, checking keys in a fixed order. Later defaults are built
 * from earlier resolved scores, so the order of those steps matters. WriteTo stores the scores and
 * adds the real-analysis and fallback flags only when they are absent.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Immutable set of scene scores. The constructor clamps every input into 0..1 and turns NaN or
/// infinity into 0, so readers never need their own range checks.
/// </summary>
internal readonly struct SceneDirectorLightweightIntelligenceSnapshot
{
    public const int CurrentVersion = 1;

    public SceneDirectorLightweightIntelligenceSnapshot(
        float confidence,
        float edgeEnergy,
        float brightLineScore,
        float lumaRange,
        float motionEnergy,
        float cutRisk,
        float targetStability,
        float featureSupport,
        float captionRisk)
    {
        Confidence = Clamp01(confidence);
        EdgeEnergy = Clamp01(edgeEnergy);
        BrightLineScore = Clamp01(brightLineScore);
        LumaRange = Clamp01(lumaRange);
        MotionEnergy = Clamp01(motionEnergy);
        CutRisk = Clamp01(cutRisk);
        TargetStability = Clamp01(targetStability);
        FeatureSupport = Clamp01(featureSupport);
        CaptionRisk = Clamp01(captionRisk);
    }

    /// <summary>
    /// Returned as a float so WriteTo can store it as the sdProbeVersion value.
    /// </summary>
    public float VersionCode => CurrentVersion;
    public float Confidence { get; }
    public float EdgeEnergy { get; }
    public float BrightLineScore { get; }
    public float LumaRange { get; }
    public float MotionEnergy { get; }
    public float CutRisk { get; }
    public float TargetStability { get; }
    public float FeatureSupport { get; }
    public float CaptionRisk { get; }

    /// <summary>
    /// No signal at all, except that TargetStability is 1, meaning a fully stable target.
    /// </summary>
    public static SceneDirectorLightweightIntelligenceSnapshot Empty =>
        new(0f, 0f, 0f, 0f, 0f, 0f, 1f, 0f, 0f);

    /// <summary>
    /// Non-finite input maps to 0 rather than to an end of the range, so +Infinity gives 0, not 1.
    /// </summary>
    private static float Clamp01(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return 0f;
        }

        return value < 0f ? 0f : value > 1f ? 1f : value;
    }
}

internal static class SceneDirectorLightweightIntelligenceEstimator
{
    public static SceneDirectorLightweightIntelligenceSnapshot Estimate(
        string effectId,
        Dictionary<string, double> values,
        float targetKind,
        float targetWidth,
        float targetHeight,
        float radius,
        SceneDirectorEffectSourceProfile sourceProfile)
    {
        // Target size mapped to 0..1: radius 0.3 with a 0.2 by 0.2 target takes max(0.3, 0.1) =
        // 0.3, then (0.3 - 0.18) / 0.46 ≈ 0.26. A size of 0.18 or less gives 0, and 0.64 or more
        // gives 1.
        var targetArea = Clamp01((Math.Max(radius, Math.Max(targetWidth, targetHeight) * 0.5f) - 0.18f) / 0.46f);
        var rawBoost = sourceProfile == SceneDirectorEffectSourceProfile.RawVideo ? 1f : 0f;
        // With neither key present, source motion defaults to 0.18.
        var sourceMotion = Resolve01(values, "baseMotionIntensity", Resolve01(values, "sceneDirectorBaseMotionIntensity", 0.18f));
        var drift = Math.Max(Resolve01(values, "sourceDrift", 0f), Resolve01(values, "destDrift", 0f));
        // Caption risk comes only from these two keys and skips the probe key lookup used for the
        // other scores.
        var captionRisk = Resolve01(values, "sdCaptionRisk", Resolve01(values, "captionRisk", 0f));
        // Energy is tested before Reveal, and Reveal before Dust, so an id containing both
        // "Energy" and "Reveal" gets 0.58. A null id matches nothing and gets 0.42.
        var featureDensity = IsEnergy(effectId) ? 0.58f : IsReveal(effectId) ? 0.50f : IsDust(effectId) ? 0.34f : 0.42f;
        var brightLine = IsEnergy(effectId) ? 0.48f : IsReveal(effectId) ? 0.34f : 0.20f;
        // For an energy effect this gives 0.46 + 0.58 × 0.18 ≈ 0.564.
        var lumaRange = 0.46f + featureDensity * 0.18f;
        // Raw video with the default source motion and no drift gives 0.34 + 0.18 × 0.42 ≈ 0.416.
        // Drift is weighted 1.25, so a drift of 0.8 alone saturates the result.
        var motionEnergy = Clamp01(rawBoost * 0.34f + sourceMotion * 0.42f + drift * 1.25f);
        var cutRisk = Resolve01(values, "sceneCutRisk", Resolve01(values, "cutRisk", 0f));

        // Each probe score uses the first key present, from most specific to most generic. The
        // heuristic is used only when none of the four keys exists.
        var edgeEnergy = ResolveProbe(values, featureDensity, "sdProbeEdgeEnergy", "visualProbeEdgeEnergy", "edgeEnergy", "sceneEdgeEnergy");
        var brightLineScore = ResolveProbe(values, brightLine, "sdProbeBrightLineScore", "visualProbeBrightLineScore", "brightLineScore", "sceneBrightLineScore");
        var resolvedLumaRange = ResolveProbe(values, lumaRange, "sdProbeLumaRange", "visualProbeLumaRange", "lumaRange", "sceneLumaRange");
        var resolvedMotion = ResolveProbe(values, motionEnergy, "sdProbeMotionEnergy", "visualProbeMotionEnergy", "motionEnergy", "sceneMotionEnergy");
        var resolvedCutRisk = ResolveProbe(values, cutRisk, "sdProbeCutRisk", "visualProbeCutRisk", "cutRisk", "sceneCutRisk");
        // The fallback uses the already-resolved edge, bright-line and luma values. For an energy
        // effect with no probe keys: 0.58 × 0.58 + 0.48 × 0.54 + 0.564 × 0.18 ≈ 0.697.
        var featureSupport = ResolveProbe(values, Clamp01(edgeEnergy * 0.58f + brightLineScore * 0.54f + resolvedLumaRange * 0.18f), "sdProbeFeatureSupport", "visualProbeFeatureSupport", "featureSupport", "sceneFeatureSupport");
        // Starts fully stable and subtracts for motion, cut risk and target size. It uses the
        // resolved values, so a stored sdProbeMotionEnergy affects stability.
        var targetStability = ResolveProbe(values, Clamp01(1f - resolvedMotion * 0.46f - resolvedCutRisk * 0.34f - targetArea * 0.08f), "sdProbeTargetStability", "visualProbeTargetStability", "targetStability", "sceneTargetStability");
        // Continuing the energy example on raw video with no cut risk: 0.32 + 0.12 + 0.697 × 0.28
        // ≈ 0.635.
        var confidence = ResolveProbe(values, Clamp01(0.32f + rawBoost * 0.12f + featureSupport * 0.28f - resolvedCutRisk * 0.14f), "sdProbeConfidence", "visualProbeConfidence", "analysisConfidence", "sceneAnalysisConfidence");

        return new SceneDirectorLightweightIntelligenceSnapshot(
            confidence,
            edgeEnergy,
            brightLineScore,
            resolvedLumaRange,
            resolvedMotion,
            resolvedCutRisk,
            targetStability,
            featureSupport,
            captionRisk);
    }

    public static void WriteTo(Dictionary<string, double> values, SceneDirectorLightweightIntelligenceSnapshot snapshot)
    {
        values["sdProbeVersion"] = Math.Max(Resolve01(values, "sdProbeVersion", 0f), snapshot.VersionCode);
        values["sdProbeConfidence"] = snapshot.Confidence;
        values["sdProbeEdgeEnergy"] = snapshot.EdgeEnergy;
        values["sdProbeBrightLineScore"] = snapshot.BrightLineScore;
        values["sdProbeLumaRange"] = snapshot.LumaRange;
        values["sdProbeMotionEnergy"] = snapshot.MotionEnergy;
        values["sdProbeCutRisk"] = snapshot.CutRisk;
        values["sdProbeTargetStability"] = snapshot.TargetStability;
        values["sdProbeFeatureSupport"] = snapshot.FeatureSupport;
        values["sdProbeCaptionRisk"] = snapshot.CaptionRisk;
        // Both flags are written only when missing, so flags already set by TryWriteRuntimeProbeTo
        // are kept. RealImageAnalysis must be ensured first because the next block reads it
        // through the indexer, which would throw if the key were absent.
        if (!values.ContainsKey("sdProbeRealImageAnalysis"))
        {
            values["sdProbeRealImageAnalysis"] = 0d;
        }

        if (!values.ContainsKey("sdProbeFallbackUsed"))
        {
            values["sdProbeFallbackUsed"] = values["sdProbeRealImageAnalysis"] >= 0.5 ? 0d : 1d;
        }
    }

    private static bool IsEnergy(string effectId)
    {
        return EqualsId(effectId, "VS|SD.Local.PowerSurge") || Contains(effectId, "Surge") || Contains(effectId, "Energy");
    }

    private static bool IsReveal(string effectId)
    {
        return EqualsId(effectId, "VS|SD.Local.RevealPulse") || Contains(effectId, "Reveal");
    }

    private static bool IsDust(string effectId)
    {
        return EqualsId(effectId, "VS|SD.Local.DustBurst") || Contains(effectId, "Dust");
    }

    /// <summary>
    /// With a null value the lifted comparison of a null int? with 0 is false, so null never
    /// matches.
    /// </summary>
    private static bool Contains(string? value, string token)
    {
        return value?.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool EqualsId(string? a, string? b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stops at the first key present even if its value is NaN, which then clamps to 0 rather than
    /// falling through to a later key. A null dictionary yields the clamped fallback.
    /// </summary>
    private static float ResolveProbe(Dictionary<string, double>? values, float fallback, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (values != null && values.TryGetValue(key, out var value))
            {
                return Clamp01((float)value);
            }
        }

        return Clamp01(fallback);
    }

    private static float Resolve01(Dictionary<string, double>? values, string key, float fallback)
    {
        return values != null && values.TryGetValue(key, out var value) ? Clamp01((float)value) : Clamp01(fallback);
    }

    private static float Clamp01(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return 0f;
        }

        return value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
