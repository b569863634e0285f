/*
 * Turns one recipe effect moment into a material plan by matching substrings of the effect id,
 * recipe key and effect family against fixed lists. It also builds a text key from the recipe,
 * effect, material, start time and position, and hashes that key into a seed. Resolve runs the
 * material step first because the atlas and texture set are derived from the material id, and
 * builds the key before the seed because the seed comes from it. No state is kept between calls,
 * so equal inputs always give an equal plan.
 */
using System;
using System.Security.Cryptography;
using RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

namespace RalmeDor.App.Features.CreatorRecipes.SceneDirectorLook;

internal sealed class RecipeMaterialPlan
{
    public string MaterialProfileId { get; init; } = string.Empty;
    public string StylePresetId { get; init; } = string.Empty;
    public string VariantId { get; init; } = string.Empty;
    public string MaterialAtlasId { get; init; } = string.Empty;
    public string TextureSetId { get; init; } = string.Empty;
    public double MaterialSeed { get; init; }
    public string AntiRepeatKey { get; init; } = string.Empty;
}

internal static class AntiRepetitionMaterialPlanner
{
    /// <summary>
    /// The contract must be non-null because its Family is read directly; a null moment gives an
    /// empty effect id, start 0 and a centred position of 0.5, 0.5, and a null density leaves role
    /// and tier null.
    /// </summary>
    public static RecipeMaterialPlan Resolve(
        string recipeKey,
        SceneDirectorRecipeLookComposer.RecipeEffectMoment moment,
        HeroFxProProductContract contract,
        VisualDensityBudget density)
    {
        var effectId = moment?.EffectId ?? string.Empty;
        var family = contract.Family.ToString();
        var material = ResolveMaterial(effectId, family, recipeKey);
        var style = ResolveStyle(recipeKey, effectId, family);
        var variant = ResolveVariant(effectId, density?.BeatRole, density?.QualityTier);
        var signature = BuildAntiRepeatKey(recipeKey, effectId, material, moment?.StartSeconds ?? 0d, moment?.X ?? 0.5d, moment?.Y ?? 0.5d);

        return new RecipeMaterialPlan
        {
            MaterialProfileId = material,
            StylePresetId = style,
            VariantId = variant,
            MaterialAtlasId = ResolveAtlas(material),
            TextureSetId = ResolveTextureSet(material, density?.BeatRole),
            MaterialSeed = ResolveSeed(signature),
            AntiRepeatKey = signature
        };
    }

    private static string ResolveMaterial(string effectId, string family, string recipeKey)
    {
        // Ambient ids are checked first, so an ambient id ending in "Dust" gets the ambient dust
        // material; an ambient id matching none of the four words falls through to the checks
        // below, and in each list the first match wins.
        if (RalmeDor.App.Features.SceneDirector.SceneDirectorEffectIds.IsSceneDirectorAmbient(effectId))
        {
            if (effectId.EndsWith("Dust", StringComparison.OrdinalIgnoreCase)) return "material.ambient.dust.v2";
            if (effectId.IndexOf("Heat", StringComparison.OrdinalIgnoreCase) >= 0) return "material.ambient.heatflow.v2";
            if (effectId.IndexOf("Frost", StringComparison.OrdinalIgnoreCase) >= 0) return "material.ambient.frost.v2";
            if (effectId.IndexOf("Wind", StringComparison.OrdinalIgnoreCase) >= 0) return "material.ambient.windschlieren.v2";
        }

        // These matches ignore case; for example a non-ambient "DustBurst" id gets the debris
        // material, and an empty or unmatched id gets the generic one.
        if (effectId.IndexOf("PowerSurge", StringComparison.OrdinalIgnoreCase) >= 0) return "material.hero.energyfilament.v2";
        if (effectId.IndexOf("RevealPulse", StringComparison.OrdinalIgnoreCase) >= 0) return "material.hero.revealtrace.v2";
        if (effectId.IndexOf("DustBurst", StringComparison.OrdinalIgnoreCase) >= 0) return "material.impact.debris.v2";
        if (effectId.IndexOf("UnstableLight", StringComparison.OrdinalIgnoreCase) >= 0) return "material.light.flickermask.v2";
        if (effectId.IndexOf("OminousPulse", StringComparison.OrdinalIgnoreCase) >= 0) return "material.pressure.grain.v2";
        if (effectId.IndexOf("AttentionSweep", StringComparison.OrdinalIgnoreCase) >= 0) return "material.focus.sweep.v2";
        return "material.generic.lumaedge.v2";
    }

    private static string ResolveStyle(string recipeKey, string effectId, string family)
    {
        // The recipe key is lowercased so its checks ignore case, while family is matched
        // case-sensitively. Recipe words win over effect words: a key "DarkCave" with a Frost
        // family gives "frost", and "history_rome" with an id containing "Dust" gives "ash".
        var recipe = (recipeKey ?? string.Empty).ToLowerInvariant();
        if (recipe.Contains("dark") || recipe.Contains("creature")) return family.Contains("Frost") ? "frost" : family.Contains("Wind") ? "ash" : "void";
        if (recipe.Contains("history")) return effectId.IndexOf("Dust", StringComparison.OrdinalIgnoreCase) >= 0 ? "ash" : "ember";
        if (recipe.Contains("science") || recipe.Contains("space")) return effectId.IndexOf("Dust", StringComparison.OrdinalIgnoreCase) >= 0 ? "ghost" : "plasma";
        if (effectId.IndexOf("Frost", StringComparison.OrdinalIgnoreCase) >= 0) return "frost";
        if (effectId.IndexOf("Heat", StringComparison.OrdinalIgnoreCase) >= 0) return "ember";
        if (effectId.IndexOf("Wind", StringComparison.OrdinalIgnoreCase) >= 0) return "ash";
        return "electricblue";
    }

    private static string ResolveVariant(string effectId, string beatRole, string tier)
    {
        // Only a tier equal to "RecipeStrong", ignoring case, counts as strong; a null tier does
        // not. For Dust ids a role of exactly "Peak" also gives "dense-depth" without the strong
        // tier.
        var strong = string.Equals(tier, "RecipeStrong", StringComparison.OrdinalIgnoreCase);
        var role = beatRole ?? string.Empty;
        if (effectId.IndexOf("Dust", StringComparison.OrdinalIgnoreCase) >= 0) return !strong && role != "Peak" ? "soft-depth" : "dense-depth";
        if (effectId.IndexOf("Heat", StringComparison.OrdinalIgnoreCase) >= 0) return !strong ? "thin-shimmer" : "hot-flow";
        if (effectId.IndexOf("Frost", StringComparison.OrdinalIgnoreCase) >= 0) return !strong ? "cold-breath" : "crystal-edge";
        if (effectId.IndexOf("Wind", StringComparison.OrdinalIgnoreCase) >= 0) return !strong ? "air-lines" : "streak-push";
        return !strong ? "balanced-material" : "strong-material";
    }

    private static string ResolveAtlas(string materialProfileId)
    {
        // Matched case-sensitively against the lowercase ids from ResolveMaterial; the wind
        // material shares the heat-flow atlas, and materials matching none of these words fall
        // back to the master atlas.
        if (materialProfileId.Contains("frost")) return "SD.Material.FrostAtlas.v1";
        if (materialProfileId.Contains("heat")) return "SD.Material.HeatFlowAtlas.v1";
        if (materialProfileId.Contains("wind")) return "SD.Material.HeatFlowAtlas.v1";
        if (materialProfileId.Contains("energy")) return "SD.Material.EnergyFilamentAtlas.v1";
        if (materialProfileId.Contains("reveal")) return "SD.Material.RevealAtlas.v1";
        if (materialProfileId.Contains("debris") || materialProfileId.Contains("dust")) return "SD.Material.DustAtlas.v1";
        return "hero_fx_pro_master_material_atlas";
    }

    private static string ResolveTextureSet(string materialProfileId, string beatRole)
    {
        // A null beat role becomes "build", so the frost material with no density gives
        // "material.ambient.frost.v2:build".
        return $"{materialProfileId}:{(beatRole ?? "Build").ToLowerInvariant()}";
    }

    private static string BuildAntiRepeatKey(string recipeKey, string effectId, string material, double start, double x, double y)
    {
        // Start and position are rounded to two decimals, so moments that round to the same values
        // share a key; for example start 1.234 and x 0.5 appear as "1.23" and "0.50", and a null
        // recipe key appears as "recipe".
        return $"{recipeKey ?? "recipe"}|{effectId}|{material}|{Math.Round(start, 2):0.00}|{Math.Round(x, 2):0.00}|{Math.Round(y, 2):0.00}";
    }

    private static double ResolveSeed(string key)
    {
        unchecked
        {
            // The hash is a polynomial over the key's UTF-16 chars and wraps on overflow inside
            // unchecked. The remainder lies between -99999 and 99999, so the seed lies in [0,
            // 0.99999]. Key "a" gives 17*31+97 = 624, so its seed is 0.00624.
            var hash = 17;
            var value = key ?? string.Empty;
            for (var i = 0; i < value.Length; i++) hash = (hash * 31) + value[i];
            return Math.Abs(hash % 100000) / 100000d;
        }
    }
}
