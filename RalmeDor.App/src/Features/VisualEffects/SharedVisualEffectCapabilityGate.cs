using RalmeDor.Core.RenderEngineV2.Effects;

namespace RalmeDor.App.Features.VisualEffects;

/// <summary>
/// Reads effect capabilities from the render engine's registry, so target evidence, recipes and
/// the renderer share one profile per effect id.
/// </summary>
internal static class SharedVisualEffectCapabilityGate
{
    public static EffectCapabilityProfile ResolveProfile(string? effectId)
        => EffectRegistry.GetEffectKeyCapabilityProfile(effectId);

    /// <summary>
    /// Audio timing needs both the caller's request and an effect that declares audio timing.
    /// </summary>
    public static bool AllowsAudioTiming(string? effectId, bool requested)
        => requested && ResolveProfile(effectId).AllowsAudioTiming;
}
