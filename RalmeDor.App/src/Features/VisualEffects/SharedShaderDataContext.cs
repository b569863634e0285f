using RalmeDor.Core.RenderEngineV2.Effects;

namespace RalmeDor.App.Features.VisualEffects;

/// <summary>
/// Runtime shader data one effect consumer resolved for one frame: the effect's capability
/// profile, how confident the support data is, whether the source and protection maps are ready,
/// and the audio timing gate's verdict. ContextId identifies the context in material bindings
/// and logs.
/// </summary>
public sealed class SharedShaderDataContext
{
    public string ContextId { get; init; } = Guid.NewGuid().ToString("N");
    public string EffectId { get; init; } = "Unknown";
    public string Consumer { get; init; } = "Unknown";
    public EffectCapabilityProfile CapabilityProfile { get; init; } = new("Unknown", EffectCapabilityFlags.Visual, "Default");
    public SharedShaderQualityPolicy QualityPolicy { get; init; } = new();
    public SharedShaderSupportTextures SupportTextures { get; init; } = new();
    public double DataConfidence { get; init; }
    public bool Ready { get; init; }
    public bool SourcePreserving { get; init; }
    public bool ProtectionReady { get; init; }
    public bool AudioTimingRequested { get; init; }
    public bool AudioTimingAllowed { get; init; }

    /// <summary>
    /// A request the capability gate refused.
    /// </summary>
    public bool AudioTimingBlocked => AudioTimingRequested && !AudioTimingAllowed;
}

public sealed class SharedShaderQualityPolicy
{
    public string PolicyId { get; init; } = string.Empty;
}

public sealed class SharedShaderSupportTextures
{
    public bool Ready { get; init; }
}

/// <summary>
/// Evidence one effect consumer had for its visual decision, before any shader data exists.
/// </summary>
public sealed class SharedVisualEffectContext
{
    public string EffectId { get; init; } = "Unknown";
    public string Consumer { get; init; } = "Unknown";
    public bool HasVisualEvidence { get; init; }
    public bool HasVideoMotionEvidence { get; init; }
    public bool HasTargetEvidence { get; init; }
    public bool AudioTimingRequested { get; init; }
    public bool AudioTimingAllowed { get; init; }
    public bool AudioTimingBlocked => AudioTimingRequested && !AudioTimingAllowed;
}
