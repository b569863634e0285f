/*
 * Holds the limits one story effect works within: an id, a tier, a cost class, a locality flag,
 * ceilings for intensity, radii, background influence and blend alpha, and a falloff value. The
 * constructor clamps every limit into a fixed range. The Clamp methods then keep caller values
 * between a floor and these ceilings.
 */
namespace RalmeDor.App.Effects.Gpu.VideoStory.Quality;

public readonly struct StoryEffectQualityContract
{
    /// <summary>
    /// A null id becomes empty, and NaN or infinite limits become the range minimum.
    /// default(StoryEffectQualityContract) skips this constructor, leaving a null id and every
    /// limit at zero.
    /// </summary>
    public StoryEffectQualityContract(
        string effectId,
        StoryEffectQualityTier qualityTier,
        StoryEffectCostClass costClass,
        bool localOnly,
        float intensityCeiling,
        float radiusCeiling,
        float secondaryRadiusCeiling,
        float maxBackgroundInfluence,
        float blendAlphaCeiling,
        float falloff)
    {
        EffectId = effectId ?? string.Empty;
        QualityTier = qualityTier;
        CostClass = costClass;
        LocalOnly = localOnly;
        IntensityCeiling = Clamp(intensityCeiling, 0.05f, 4.0f);
        RadiusCeiling = Clamp(radiusCeiling, 0.025f, 1.25f);
        SecondaryRadiusCeiling = Clamp(secondaryRadiusCeiling, 0.025f, 1.25f);
        MaxBackgroundInfluence = Clamp(maxBackgroundInfluence, 0f, 1f);
        BlendAlphaCeiling = Clamp(blendAlphaCeiling, 0.05f, 1f);
        Falloff = Clamp(falloff, 0.05f, 1f);
    }

    public string EffectId { get; }
    public StoryEffectQualityTier QualityTier { get; }
    public StoryEffectCostClass CostClass { get; }
    public bool LocalOnly { get; }

    public float IntensityCeiling { get; }
    public float RadiusCeiling { get; }
    public float SecondaryRadiusCeiling { get; }
    public float MaxBackgroundInfluence { get; }
    public float BlendAlphaCeiling { get; }
    public float Falloff { get; }

    /// <summary>
    /// For any constructed value, each ceiling is at or above its floor here. Example: with
    /// IntensityCeiling 1.2, ClampIntensity(2.5) returns 1.2 and ClampIntensity(NaN) returns 0.
    /// </summary>
    public float ClampIntensity(float value) => Clamp(value, 0f, IntensityCeiling);
    public float ClampRadius(float value) => Clamp(value, 0.025f, RadiusCeiling);
    public float ClampSecondaryRadius(float value) => Clamp(value, 0.025f, SecondaryRadiusCeiling);
    public float ClampBlendAlpha(float value) => Clamp(value, 0f, BlendAlphaCeiling);

    /// <summary>
    /// Fixed two-decimal text, suitable for logging.
    /// </summary>
    public string Summary =>
        $"{EffectId}: Tier={QualityTier}; Cost={CostClass}; LocalOnly={LocalOnly}; " +
        $"IntensityMax={IntensityCeiling:F2}; RadiusMax={RadiusCeiling:F2}; " +
        $"SecondaryRadiusMax={SecondaryRadiusCeiling:F2}; BackgroundMax={MaxBackgroundInfluence:F2}; " +
        $"BlendAlphaMax={BlendAlphaCeiling:F2}; Falloff={Falloff:F2}";

    private static float Clamp(float value, float min, float max)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return min;
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
