namespace RalmeDor.App.Effects.Gpu.VideoStory;

/// <summary>
/// One story effect family's stack executable: its kernel, default intensity and default params
/// in the kernel's own slot order, and how the layer is composited.
/// </summary>
public sealed class FamilyShaderProfile
{
    public string EffectId { get; init; } = string.Empty;
    public string KernelSuffix { get; init; } = string.Empty;
    public float DefaultIntensity { get; init; } = 1f;
    public StoryShaderParamSet DefaultParams { get; init; }
    public StoryShaderBlendMode BlendMode { get; init; } = StoryShaderBlendMode.Replace;
    public int ContractVersion { get; init; } = 1;
    public bool PrefersSafetyWindow { get; init; }
}

/// <summary>
/// The single-kernel story families that can also run as a layer of an effect stack. Their
/// defaults are the ones the families' own effects use when a slide carries no params.
/// </summary>
public static class FamilyShaderProfileCatalog
{
    private static readonly IReadOnlyDictionary<string, FamilyShaderProfile> Profiles =
        new Dictionary<string, FamilyShaderProfile>(StringComparer.OrdinalIgnoreCase)
        {
            ["VS|FocusSubject"] = new()
            {
                EffectId = "VS|FocusSubject",
                KernelSuffix = "VS.FocusSubject.ps",
                DefaultIntensity = 1f,
                DefaultParams = new StoryShaderParamSet(1.08f, 0.96f, 0.10f, 0f, 0f, 0.50f, 0.46f, 0.16f, 0.50f, 0.46f, 0.12f, 0f, 0f, 0f, 0f, 0f),
                BlendMode = StoryShaderBlendMode.Replace
            },
            ["VS|Payoff.PresenceShock"] = new()
            {
                EffectId = "VS|Payoff.PresenceShock",
                KernelSuffix = "VS.PayoffPresenceShock.ps",
                DefaultIntensity = 1.12f,
                DefaultParams = new StoryShaderParamSet(0.012f, 0.028f, 0.12f, 0.16f, 0.50f, 0.44f, 0.18f, 0.018f, 0.24f, 0.16f, 0.22f, 0.032f, 0f, -0.06f, 0.18f, 0.10f),
                BlendMode = StoryShaderBlendMode.Replace
            }
        };

    public static bool TryGet(string? effectId, out FamilyShaderProfile? profile)
    {
        profile = null;
        return !string.IsNullOrWhiteSpace(effectId) && Profiles.TryGetValue(effectId.Trim(), out profile);
    }
}
