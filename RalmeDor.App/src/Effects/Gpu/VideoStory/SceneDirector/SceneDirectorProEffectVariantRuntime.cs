using RalmeDor.App.Features.SceneDirector;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Shader side of the placed-effect variants: resolves the variant that the params carry
/// ("sdVariantFinalCode", else "sdVariantCode") among the effect's variants, writes the resolved
/// code back so every reader sees the same one, and packs the code into a seed lane.
/// </summary>
internal static class SceneDirectorProEffectVariantRuntime
{
    public static SceneDirectorProEffectVariantDefinition EnsureForShader(Dictionary<string, double>? values, string effectId)
    {
        var variant = Resolve(values, effectId);
        if (values != null)
        {
            values["sdVariantCode"] = variant.Code;
            values["sdVariantFinalCode"] = variant.Code;
        }

        return variant;
    }

    /// <summary>
    /// The whole part of the lane is the variant code, the fraction the seed (held below 1), so
    /// the story default leaves the seed as it is.
    /// </summary>
    public static float PackVariantSeedLane(Dictionary<string, double>? values, string effectId, float seed)
    {
        var variant = EnsureForShader(values, effectId);
        return variant.Code + SceneDirectorProEffectSeedLane.Fraction(seed);
    }

    private static SceneDirectorProEffectVariantDefinition Resolve(Dictionary<string, double>? values, string effectId)
    {
        int code = SceneDirectorProEffectSeedLane.ReadCode(values, "sdVariantFinalCode", "sdVariantCode");
        return SceneDirectorProEffectVariantCatalog.ResolveAll(effectId).FirstOrDefault(v => v.Code == code)
               ?? SceneDirectorProEffectVariantCatalog.Default;
    }
}

/// <summary>
/// Shader side of the placed-effect color styles: the style code the params carry
/// ("sdStyleFinalPresetCode", else "sdStylePresetCode") is packed with the profile seed.
/// </summary>
internal static class SceneDirectorProEffectStyleRuntime
{
    public static float PackProfileSeedLane(Dictionary<string, double>? values, string effectId, float profileSeed)
    {
        int code = SceneDirectorProEffectSeedLane.ReadCode(values, "sdStyleFinalPresetCode", "sdStylePresetCode");
        var preset = SceneDirectorProEffectStyleCatalog.All.FirstOrDefault(p => p.Code == code) ?? SceneDirectorProEffectStyleCatalog.Default;
        return preset.Code + SceneDirectorProEffectSeedLane.Fraction(profileSeed);
    }
}

internal static class SceneDirectorProEffectSeedLane
{
    public static float Fraction(float seed)
        => float.IsFinite(seed) ? Math.Clamp(seed, 0f, 0.999f) : 0f;

    public static int ReadCode(Dictionary<string, double>? values, string finalKey, string key)
    {
        if (values == null)
        {
            return 0;
        }

        if (values.TryGetValue(finalKey, out double finalCode) && double.IsFinite(finalCode))
        {
            return (int)Math.Round(finalCode);
        }

        return values.TryGetValue(key, out double code) && double.IsFinite(code) ? (int)Math.Round(code) : 0;
    }
}
