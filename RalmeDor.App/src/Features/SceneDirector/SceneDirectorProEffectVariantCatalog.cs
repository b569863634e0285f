namespace RalmeDor.App.Features.SceneDirector;

/// <summary>
/// A motion variant for a placed effect. Code is the number the shaders read from
/// "sdVariantCode"; the multipliers scale the shader's pulse, width, motion, glow, particle,
/// shadow and distortion amounts (1 leaves an amount unchanged).
/// </summary>
public sealed record SceneDirectorProEffectVariantDefinition(
    string Id,
    string Label,
    int Code,
    double Pulse = 1d,
    double Width = 1d,
    double Motion = 1d,
    double Glow = 1d,
    double Particles = 1d,
    double Shadow = 1d,
    double Distortion = 1d)
{
    public bool IsDefault => Code == 0;
}

public static class SceneDirectorProEffectVariantCatalog
{
    public static SceneDirectorProEffectVariantDefinition Default { get; } = new("story", "Story motion", 0);

    private static readonly SceneDirectorProEffectVariantDefinition Balanced = new("balanced-material", "Balanced", 1, Pulse: 0.96d, Width: 0.96d, Motion: 0.96d, Glow: 0.96d);
    private static readonly SceneDirectorProEffectVariantDefinition Strong = new("strong-material", "Strong", 2, Pulse: 1.14d, Width: 1.08d, Motion: 1.12d, Glow: 1.10d, Particles: 1.10d, Shadow: 1.06d, Distortion: 1.10d);
    private static readonly SceneDirectorProEffectVariantDefinition SoftDepth = new("soft-depth", "Soft depth", 3, Pulse: 0.90d, Width: 1.04d, Motion: 0.88d, Glow: 0.94d, Particles: 0.86d, Shadow: 0.92d, Distortion: 0.90d);
    private static readonly SceneDirectorProEffectVariantDefinition DenseDepth = new("dense-depth", "Dense depth", 4, Pulse: 1.06d, Width: 1.10d, Motion: 1.02d, Glow: 1.04d, Particles: 1.22d, Shadow: 1.08d, Distortion: 1.06d);
    private static readonly SceneDirectorProEffectVariantDefinition ThinShimmer = new("thin-shimmer", "Thin shimmer", 5, Pulse: 0.92d, Width: 0.88d, Motion: 0.94d, Distortion: 0.86d);
    private static readonly SceneDirectorProEffectVariantDefinition HotFlow = new("hot-flow", "Hot flow", 6, Pulse: 1.10d, Width: 1.06d, Motion: 1.14d, Glow: 1.08d, Distortion: 1.18d);
    private static readonly SceneDirectorProEffectVariantDefinition ColdBreath = new("cold-breath", "Cold breath", 7, Pulse: 0.90d, Width: 1.02d, Motion: 0.86d, Glow: 0.96d, Particles: 0.92d);
    private static readonly SceneDirectorProEffectVariantDefinition CrystalEdge = new("crystal-edge", "Crystal edge", 8, Pulse: 1.04d, Width: 0.96d, Motion: 1.00d, Glow: 1.12d, Particles: 1.08d);
    private static readonly SceneDirectorProEffectVariantDefinition AirLines = new("air-lines", "Air lines", 9, Pulse: 0.94d, Width: 0.92d, Motion: 1.04d, Particles: 1.06d);
    private static readonly SceneDirectorProEffectVariantDefinition StreakPush = new("streak-push", "Streak push", 10, Pulse: 1.08d, Width: 1.06d, Motion: 1.18d, Particles: 1.12d, Distortion: 1.08d);

    /// <summary>
    /// The story default first, then the variants that fit the effect: dust, heat, frost and wind
    /// effects get their own pair, every other effect the balanced and strong material.
    /// </summary>
    public static IReadOnlyList<SceneDirectorProEffectVariantDefinition> ResolveAll(string? effectId)
    {
        string id = effectId ?? string.Empty;
        if (Contains(id, "Dust"))
        {
            return [Default, SoftDepth, DenseDepth];
        }

        if (Contains(id, "Heat"))
        {
            return [Default, ThinShimmer, HotFlow];
        }

        if (Contains(id, "Frost"))
        {
            return [Default, ColdBreath, CrystalEdge];
        }

        if (Contains(id, "Wind"))
        {
            return [Default, AirLines, StreakPush];
        }

        return [Default, Balanced, Strong];
    }

    /// <summary>
    /// Looks the id up among the effect's variants, ignoring case; an unknown or blank id gives
    /// the story default.
    /// </summary>
    public static SceneDirectorProEffectVariantDefinition ResolveById(string? effectId, string? variantId)
    {
        if (string.IsNullOrWhiteSpace(variantId))
        {
            return Default;
        }

        string id = variantId.Trim();
        return ResolveAll(effectId).FirstOrDefault(variant => string.Equals(variant.Id, id, StringComparison.OrdinalIgnoreCase)) ?? Default;
    }

    private static bool Contains(string value, string part)
        => value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
}
