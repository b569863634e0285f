/*
 * Immutable record of an effect's capability flags and where they came from. The constructor turns
 * blank ids and sources into "Unknown". Every boolean property tests one flag through Has. With
 * returns a new profile that adds flags rather than changing this one.
 */
using System;

namespace RalmeDor.Core.RenderEngineV2.Effects;

/// <summary>
/// Resolved effect traits used by StoryEngine and UI.
/// </summary>
public sealed class EffectCapabilityProfile
{
    public EffectCapabilityProfile(string effectId, EffectCapabilityFlags flags, string source)
    {
        EffectId = string.IsNullOrWhiteSpace(effectId) ? "Unknown" : effectId.Trim();
        Flags = flags;
        Source = string.IsNullOrWhiteSpace(source) ? "Unknown" : source.Trim();
    }

    public string EffectId { get; }
    public EffectCapabilityFlags Flags { get; }
    public string Source { get; }

    public bool Has(EffectCapabilityFlags flag)
    {
        // Every bit of flag must be set, so a combined value such as Targets | AudioTiming is true
        // only when both are present, and a zero flag is always true.
        return (Flags & flag) == flag;
    }

    public bool AllowsAudioTiming => Has(EffectCapabilityFlags.AudioTiming);
    public bool UsesSupportTextures => Has(EffectCapabilityFlags.SupportTextures);
    public bool UsesTargets => Has(EffectCapabilityFlags.Targets);
    public bool IsSourcePreserving => Has(EffectCapabilityFlags.SourcePreserving);
    public bool UsesShaderDataContext => Has(EffectCapabilityFlags.ShaderDataContext);
    public bool UsesProtectionTexture => Has(EffectCapabilityFlags.ProtectionTexture);

    public EffectCapabilityProfile With(EffectCapabilityFlags flags, string? source = null)
    {
        // Flags are OR-ed, so With can only add capabilities, and a null source keeps the current
        // one.
        return new EffectCapabilityProfile(
            EffectId,
            Flags | flags,
            source ?? Source);
    }

    public override string ToString()
    {
        return $"{EffectId}:{Flags} via {Source}";
    }
}
