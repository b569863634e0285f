/*
 * Builds a quality contract for a story effect from its id, or from a kernel suffix when the id is
 * blank, plus an optional parameter dictionary. Resolve reads the wide-influence flag and a
 * quality boost. It picks default limits by the first case-insensitive id token that matches, then
 * lets the parameters replace those ceilings. Without the wide flag, overrides can only lower the
 * defaults; with it, they may rise to fixed wider caps. IsSceneDirectorLocal is a separate token
 * check on an id or kernel name.
 */
using System;
using System.Collections.Generic;

namespace RalmeDor.App.Effects.Gpu.VideoStory.Quality;

public static class StoryEffectQualityContractResolver
{
    public static StoryEffectQualityContract Resolve(
        string? effectId,
        Dictionary<string, double>? parameters = null,
        string? kernelSuffix = null)
    {
        var id = Normalize(effectId, kernelSuffix);
        // The flag is on when either spelling is at least 1. Both spellings are tried because key
        // matching follows the dictionary's own comparer.
        var allowWide = Read(parameters, "allowWideInfluence", 0.0) >= 1.0 ||
                        Read(parameters, "AllowWideInfluence", 0.0) >= 1.0;
        // The boost, clamped to 0–0.35, raises only the default intensity ceiling.
        var qualityBoost = (float)Math.Clamp(Read(parameters, "qualityBoost", 0.0), 0.0, 0.35);

        var contract = ResolveDefaults(id, allowWide, qualityBoost);

        return ApplyOverrides(contract, parameters, allowWide);
    }

    /// <summary>
    /// True when the text contains any of the three tokens, ignoring case. Null is treated as empty
    /// and gives false.
    /// </summary>
    public static bool IsSceneDirectorLocal(string? effectIdOrKernel)
    {
        var id = effectIdOrKernel ?? string.Empty;
        return id.Contains("SD.Local", StringComparison.OrdinalIgnoreCase) ||
               id.Contains("VS.SD.", StringComparison.OrdinalIgnoreCase) ||
               id.Contains("scene.toy.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks run in order and the first match wins, so an id containing both PowerSurge and Cine
    /// gets the PowerSurge limits. The wide flag raises the radius, secondary radius and background
    /// limits of the local effects; the Cine/Family and fallback limits ignore it. Argument order
    /// is id, tier, cost, localOnly, intensity, radius, secondary radius, background, blend alpha,
    /// falloff.
    /// </summary>
    private static StoryEffectQualityContract ResolveDefaults(
        string id,
        bool allowWide,
        float qualityBoost)
    {
        if (Contains(id, "UnstableLight"))
        {
            return new StoryEffectQualityContract(
                id,
                StoryEffectQualityTier.Premium,
                StoryEffectCostClass.Medium,
                true,
                1.05f + qualityBoost,
                allowWide ? 0.46f : 0.24f,
                allowWide ? 0.42f : 0.28f,
                allowWide ? 0.18f : 0.075f,
                0.48f,
                0.58f);
        }

        if (Contains(id, "PowerSurge") || Contains(id, "power-surge"))
        {
            return new StoryEffectQualityContract(
                id,
                StoryEffectQualityTier.Signature,
                StoryEffectCostClass.Heavy,
                true,
                1.24f + qualityBoost,
                allowWide ? 0.58f : 0.36f,
                allowWide ? 0.46f : 0.30f,
                allowWide ? 0.24f : 0.12f,
                0.56f,
                0.50f);
        }

        if (Contains(id, "DustBurst") || Contains(id, "dust-burst") || Contains(id, "ParticleCarry"))
        {
            return new StoryEffectQualityContract(
                id,
                StoryEffectQualityTier.Premium,
                StoryEffectCostClass.Heavy,
                true,
                1.10f + qualityBoost,
                allowWide ? 0.64f : 0.44f,
                allowWide ? 0.50f : 0.36f,
                allowWide ? 0.22f : 0.14f,
                0.62f,
                0.64f);
        }

        if (Contains(id, "OminousPulse") || Contains(id, "ominous-pulse"))
        {
            return new StoryEffectQualityContract(
                id,
                StoryEffectQualityTier.Premium,
                StoryEffectCostClass.Medium,
                true,
                1.06f + qualityBoost,
                allowWide ? 0.56f : 0.38f,
                allowWide ? 0.42f : 0.30f,
                allowWide ? 0.20f : 0.11f,
                0.54f,
                0.62f);
        }

        if (Contains(id, "RevealPulse") || Contains(id, "reveal-pulse"))
        {
            return new StoryEffectQualityContract(
                id,
                StoryEffectQualityTier.Premium,
                StoryEffectCostClass.Medium,
                true,
                1.12f + qualityBoost,
                allowWide ? 0.50f : 0.32f,
                allowWide ? 0.40f : 0.28f,
                allowWide ? 0.18f : 0.10f,
                0.52f,
                0.58f);
        }

        if (Contains(id, "AttentionSweep") || Contains(id, "attention-sweep"))
        {
            return new StoryEffectQualityContract(
                id,
                StoryEffectQualityTier.Premium,
                StoryEffectCostClass.Medium,
                true,
                1.08f + qualityBoost,
                allowWide ? 0.88f : 0.66f,
                allowWide ? 0.62f : 0.48f,
                allowWide ? 0.16f : 0.08f,
                0.50f,
                0.70f);
        }

        if (Contains(id, "Cine") || Contains(id, "Family"))
        {
            return new StoryEffectQualityContract(
                id,
                StoryEffectQualityTier.Standard,
                StoryEffectCostClass.Medium,
                false,
                1.35f + qualityBoost,
                0.82f,
                0.70f,
                0.26f,
                0.70f,
                0.54f);
        }

        // Any id that matches no token, including an empty one, gets these limits.
        return new StoryEffectQualityContract(
            id,
            StoryEffectQualityTier.Standard,
            StoryEffectCostClass.Medium,
            false,
            1.25f + qualityBoost,
            0.74f,
            0.62f,
            0.24f,
            0.68f,
            0.55f);
    }

    /// <summary>
    /// Each key falls back to the current ceiling when absent, so an empty dictionary rebuilds the
    /// same contract. The caps are the contract's own ceilings unless the wide flag is set, in
    /// which case fixed caps of 3.0, 1.0, 1.0, 0.55 and 0.90 apply. Example: for the fallback
    /// contract, maxRadius 0.9 gives 0.74 without the flag and 0.9 with it. Falloff, tier, cost and
    /// locality are never overridden, and the constructor clamps the results once more.
    /// </summary>
    private static StoryEffectQualityContract ApplyOverrides(
        StoryEffectQualityContract contract,
        Dictionary<string, double>? p,
        bool allowWide)
    {
        if (p is null)
            return contract;

        var max = allowWide ? 3.0 : contract.IntensityCeiling;
        var radiusMax = allowWide ? 1.0 : contract.RadiusCeiling;
        var secondaryMax = allowWide ? 1.0 : contract.SecondaryRadiusCeiling;
        var bgMax = allowWide ? 0.55 : contract.MaxBackgroundInfluence;
        var blendMax = allowWide ? 0.90 : contract.BlendAlphaCeiling;

        var intensity = (float)Math.Clamp(Read(p, "maxIntensity", contract.IntensityCeiling), 0.05, max);
        var radius = (float)Math.Clamp(Read(p, "maxRadius", contract.RadiusCeiling), 0.025, radiusMax);
        var secondary = (float)Math.Clamp(Read(p, "maxSecondaryRadius", contract.SecondaryRadiusCeiling), 0.025, secondaryMax);
        var background = (float)Math.Clamp(Read(p, "maxBackgroundInfluence", contract.MaxBackgroundInfluence), 0.0, bgMax);
        var blend = (float)Math.Clamp(Read(p, "maxBlendAlpha", contract.BlendAlphaCeiling), 0.05, blendMax);

        return new StoryEffectQualityContract(
            contract.EffectId,
            contract.QualityTier,
            contract.CostClass,
            contract.LocalOnly,
            intensity,
            radius,
            secondary,
            background,
            blend,
            contract.Falloff);
    }

    /// <summary>
    /// A whitespace-only id falls through to the suffix. The suffix is returned as given, and null
    /// becomes empty.
    /// </summary>
    private static string Normalize(string? effectId, string? kernelSuffix)
    {
        if (!string.IsNullOrWhiteSpace(effectId))
            return effectId;

        return kernelSuffix ?? string.Empty;
    }

    private static bool Contains(string value, string token)
        => value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// A missing dictionary or key gives the fallback. A stored value is returned without any range
    /// check.
    /// </summary>
    private static double Read(Dictionary<string, double>? p, string key, double fallback)
    {
        if (p is null || string.IsNullOrWhiteSpace(key))
            return fallback;

        return p.TryGetValue(key, out var value) ? value : fallback;
    }
}
