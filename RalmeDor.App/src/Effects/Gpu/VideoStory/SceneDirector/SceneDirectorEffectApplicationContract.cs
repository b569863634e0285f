/*
 * Bundles a scene-direction effect's five enum choices with nine weights, each forced into the
 * 0..1 range when the struct is built, and exposes the enums and the version constant again as
 * float codes. Only the constructor sets values, so every instance already holds clamped weights
 * and needs no later checks.
 */
namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

internal readonly struct SceneDirectorEffectApplicationContract
{
    /// <summary>
    /// Every instance reports this same value through VersionCode, so changing it changes the
    /// version code of all contracts at once.
    /// </summary>
    public const int CurrentVersion = 1;

    public SceneDirectorEffectApplicationContract(
        SceneDirectorEffectApplicationIntent intent,
        SceneDirectorEffectAnchorMode anchorMode,
        SceneDirectorEffectIntegrationProfile integrationProfile,
        SceneDirectorEffectSourceProfile sourceProfile,
        SceneDirectorEffectRiskProfile riskProfile,
        float featureResponse,
        float lightInfluence,
        float shadowInfluence,
        float atmosphereInfluence,
        float distortionInfluence,
        float highlightTame,
        float captionAvoidance,
        float localityLimit,
        float temporalStability)
    {
        Intent = intent;
        AnchorMode = anchorMode;
        IntegrationProfile = integrationProfile;
        SourceProfile = sourceProfile;
        RiskProfile = riskProfile;
        // Only the float weights pass through Clamp01; the enum arguments are stored as given,
        // even if they hold a value outside their declared members.
        FeatureResponse = Clamp01(featureResponse);
        LightInfluence = Clamp01(lightInfluence);
        ShadowInfluence = Clamp01(shadowInfluence);
        AtmosphereInfluence = Clamp01(atmosphereInfluence);
        DistortionInfluence = Clamp01(distortionInfluence);
        HighlightTame = Clamp01(highlightTame);
        CaptionAvoidance = Clamp01(captionAvoidance);
        LocalityLimit = Clamp01(localityLimit);
        TemporalStability = Clamp01(temporalStability);
    }

    public SceneDirectorEffectApplicationIntent Intent { get; }
    public SceneDirectorEffectAnchorMode AnchorMode { get; }
    public SceneDirectorEffectIntegrationProfile IntegrationProfile { get; }
    public SceneDirectorEffectSourceProfile SourceProfile { get; }
    public SceneDirectorEffectRiskProfile RiskProfile { get; }
    public float FeatureResponse { get; }
    public float LightInfluence { get; }
    public float ShadowInfluence { get; }
    public float AtmosphereInfluence { get; }
    public float DistortionInfluence { get; }
    public float HighlightTame { get; }
    public float CaptionAvoidance { get; }
    public float LocalityLimit { get; }
    public float TemporalStability { get; }

    /// <summary>
    /// The code properties cast through int and then widen to float, so an enum member with value 3
    /// reads as 3f.
    /// </summary>
    public float VersionCode => CurrentVersion;
    public float IntentCode => (int)Intent;
    public float AnchorModeCode => (int)AnchorMode;
    public float IntegrationProfileCode => (int)IntegrationProfile;
    public float SourceProfileCode => (int)SourceProfile;
    public float RiskProfileCode => (int)RiskProfile;

    private static float Clamp01(float value)
    {
        // NaN and both infinities become 0, so +Infinity ends at 0 while 5 ends at 1; without this
        // line NaN would fail both comparisons below and be stored as NaN.
        if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
        if (value < 0f) return 0f;
        if (value > 1f) return 1f;
        return value;
    }
}
