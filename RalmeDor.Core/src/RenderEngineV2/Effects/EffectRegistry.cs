using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Effects;

/// <summary>
/// Process-wide table of slide effects by effect key (case-insensitive), with each key's media
/// contract and capability flags. Registrars run at start-up; the render graph resolves each
/// slide's effect here. A key without its own contract uses ImageOnlySingleSource, a key without
/// flags gets a plain Visual profile.
/// </summary>
public static class EffectRegistry
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, ISlideEffect> Effects = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, EffectMediaContract> Contracts = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, EffectCapabilityProfile> Profiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A later registration of the same key replaces the earlier effect.
    /// </summary>
    public static void Register(string effectKey, ISlideEffect effect)
    {
        if (string.IsNullOrWhiteSpace(effectKey)) throw new ArgumentException("Effect key is required.", nameof(effectKey));
        if (effect == null) throw new ArgumentNullException(nameof(effect));
        lock (Sync)
            Effects[effectKey.Trim()] = effect;
    }

    public static bool TryResolve(string? effectKey, out ISlideEffect? effect)
    {
        effect = null;
        if (string.IsNullOrWhiteSpace(effectKey)) return false;
        lock (Sync)
            return Effects.TryGetValue(effectKey.Trim(), out effect);
    }

    public static ISlideEffect ResolveOrThrow(string effectKey)
    {
        if (TryResolve(effectKey, out var effect) && effect != null)
            return effect;
        throw new KeyNotFoundException($"[EFFECT_REGISTRY_MISSING] No slide effect is registered for '{effectKey}'.");
    }

    public static void SetEffectKeyContract(string effectKey, EffectMediaContract contract)
    {
        if (string.IsNullOrWhiteSpace(effectKey)) throw new ArgumentException("Effect key is required.", nameof(effectKey));
        lock (Sync)
            Contracts[effectKey.Trim()] = contract ?? throw new ArgumentNullException(nameof(contract));
    }

    public static EffectMediaContract GetEffectKeyContract(string? effectKey)
    {
        lock (Sync)
        {
            return !string.IsNullOrWhiteSpace(effectKey) && Contracts.TryGetValue(effectKey.Trim(), out var contract)
                ? contract
                : EffectMediaContract.ImageOnlySingleSource;
        }
    }

    /// <summary>
    /// Widens the key's contract to accept a video primary source, keeping its secondary-source
    /// rules.
    /// </summary>
    public static void MarkEffectKeySupportsVideo(string effectKey)
    {
        var current = GetEffectKeyContract(effectKey);
        if (current.SupportsVideoPrimary) return;
        SetEffectKeyContract(effectKey, new EffectMediaContract(
            current.Name + "+Video",
            current.SupportsImagePrimary,
            true,
            current.RequiresSecondarySource,
            current.SupportsImageSecondary,
            current.SupportsVideoSecondary));
    }

    /// <summary>
    /// Checks that the key is registered and that the slide's sources fit its media contract.
    /// </summary>
    public static bool TryValidateEffectKeyForSlide(string? effectKey, SlideRenderInfo? slide, out string reason)
    {
        if (!TryResolve(effectKey, out _))
        {
            reason = $"Effect '{effectKey}' is not registered.";
            return false;
        }
        return GetEffectKeyContract(effectKey).IsCompatible(slide, out reason);
    }

    public static void SetEffectKeyCapabilities(string effectKey, EffectCapabilityFlags flags, string source)
    {
        if (string.IsNullOrWhiteSpace(effectKey)) throw new ArgumentException("Effect key is required.", nameof(effectKey));
        string key = effectKey.Trim();
        lock (Sync)
            Profiles[key] = new EffectCapabilityProfile(key, flags, source);
    }

    public static EffectCapabilityProfile GetEffectKeyCapabilityProfile(string? effectKey)
    {
        string key = (effectKey ?? string.Empty).Trim();
        lock (Sync)
        {
            return Profiles.TryGetValue(key, out var profile)
                ? profile
                : new EffectCapabilityProfile(key, EffectCapabilityFlags.Visual, "Default");
        }
    }

    /// <summary>
    /// One profile per registered effect, ordered by key.
    /// </summary>
    public static IReadOnlyList<EffectCapabilityProfile> GetCapabilitySnapshot()
    {
        List<string> keys;
        lock (Sync)
            keys = Effects.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        return keys.Select(GetEffectKeyCapabilityProfile).ToList();
    }
}
