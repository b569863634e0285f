using System;
using System.Collections.Generic;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

internal readonly struct HeroFxGraphV2BadImageAssessment
{
    public HeroFxGraphV2BadImageAssessment(bool isBadImage, bool useSafeGlintMode, bool useSafePathMode, float maxAffectedPixelsPercent, float score, string reason)
    {
        IsBadImage = isBadImage;
        UseSafeGlintMode = useSafeGlintMode;
        UseSafePathMode = useSafePathMode;
        MaxAffectedPixelsPercent = Math.Max(0.1f, maxAffectedPixelsPercent);
        Score = float.IsFinite(score) ? Math.Clamp(score, 0f, 1f) : 0f;
        Reason = reason ?? string.Empty;
    }

    public bool IsBadImage { get; }
    public bool UseSafeGlintMode { get; }
    public bool UseSafePathMode { get; }
    public float MaxAffectedPixelsPercent { get; }
    public float Score { get; }
    public string Reason { get; }
}

/// <summary>
/// Decides whether the image under a target can carry a HeroFX effect. A flat, structureless or
/// mask-prone target is a bad image: the effect then keeps to a small safe look (tiny glints for
/// UnstableLight, a tiny spark path for PowerSurge) and a smaller affected area.
/// </summary>
internal static class HeroFxGraphV2BadImageClassifier
{
    public static HeroFxGraphV2BadImageAssessment Evaluate(HeroFxGraphV2EffectFamily family, Dictionary<string, double>? values, HeroFxGraphV2SupportMapSummary maps, HeroFxGraphV2TargetScope scope)
    {
        float probeConfidence = Read01(values, "sdProbeConfidence", "visualProbeConfidence", 1f);
        bool realImage = Read01(values, "sdProbeRealImageAnalysis", "visualProbeRealImageAnalysis", 0f) >= 0.5f;
        // Badness grows with missing structure and material, with mask risk, and with a wide
        // target that the effect would have to fill.
        float score = Math.Clamp(
            (1f - maps.Structure) * 0.30f +
            (1f - maps.MaterialReaction) * 0.18f +
            maps.MaskVisibleRisk * 0.32f +
            (1f - maps.FusionConfidence) * 0.12f +
            scope.AreaEstimate * 0.08f, 0f, 1f);
        string reason = string.Empty;
        if (maps.Structure < 0.22f && maps.MaterialReaction < 0.25f) reason = "FlatTarget";
        else if (maps.MaskVisibleRisk > 0.55f) reason = "MaskVisibleRisk";
        else if (realImage && probeConfidence < 0.20f) reason = "LowProbeConfidence";
        else if (score >= 0.66f) reason = "WeakSupport";
        bool bad = reason.Length > 0;

        bool safeGlint = family == HeroFxGraphV2EffectFamily.UnstableLight && (bad || maps.MaterialReaction < 0.30f);
        bool safePath = family == HeroFxGraphV2EffectFamily.PowerSurge && (bad || maps.EnergyPath < 0.20f);
        float maxArea = HeroFxGraphV2IntentProfileCatalog.Resolve(family).MaximumAreaPercent;
        if (bad) maxArea = Math.Min(maxArea, 6f);
        return new HeroFxGraphV2BadImageAssessment(bad, safeGlint, safePath, maxArea, score, bad ? reason : "Usable");
    }

    /// <summary>
    /// The affected-area budget only ever tightens: an existing smaller budget is kept.
    /// </summary>
    public static void Write(Dictionary<string, double>? values, HeroFxGraphV2BadImageAssessment assessment)
    {
        if (values == null) return;
        values["sdHeroFxBadImage"] = assessment.IsBadImage ? 1d : 0d;
        values["sdHeroFxBadImageScore"] = assessment.Score;
        values["sdHeroFxSafeGlintMode"] = assessment.UseSafeGlintMode ? 1d : 0d;
        values["sdHeroFxSafePathMode"] = assessment.UseSafePathMode ? 1d : 0d;
        values["sdHeroFxMaxAffectedPixelsPercent"] = values.TryGetValue("sdHeroFxMaxAffectedPixelsPercent", out var existing) && double.IsFinite(existing) && existing > 0
            ? Math.Min(existing, assessment.MaxAffectedPixelsPercent)
            : assessment.MaxAffectedPixelsPercent;
    }

    private static float Read01(Dictionary<string, double>? values, string key, string fallbackKey, float fallback)
    {
        if (values != null && values.TryGetValue(key, out var value) && double.IsFinite(value)) return Math.Clamp((float)value, 0f, 1f);
        if (values != null && values.TryGetValue(fallbackKey, out var other) && double.IsFinite(other)) return Math.Clamp((float)other, 0f, 1f);
        return fallback;
    }
}
