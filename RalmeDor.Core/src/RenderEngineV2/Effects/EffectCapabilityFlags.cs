using System;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.RenderEngineV2.Effects;

/// <summary>
/// Each capability is a single bit, so combine them with |. The highest bit used is 1 &lt;&lt; 29,
/// so a new flag starts at 1 &lt;&lt; 30.
/// </summary>
[Flags]
public enum EffectCapabilityFlags
{
    None = 0,
    Visual = 1 << 0,
    VideoMotion = 1 << 1,
    SupportTextures = 1 << 2,
    Targets = 1 << 3,
    QualityPolicy = 1 << 4,
    AtmosphereVolume = 1 << 5,
    SourcePreserving = 1 << 6,
    AudioTiming = 1 << 7,
    DualSourceTransition = 1 << 8,
    MobileSafe = 1 << 9,
    TabletSafe = 1 << 10,
    ShaderDataContext = 1 << 11,
    ProtectionTexture = 1 << 12,
    Motion = 1 << 13,
    Bounded = 1 << 14,
    VisualOnly = 1 << 15,
    Volumetric = 1 << 16,
    Atmosphere = 1 << 17,
    Protection = 1 << 18,
    SupportsTransitionPair = 1 << 19,
    SupportsBadgeText = 1 << 20,
    SupportsDecorativeOverlay = 1 << 21,
    SupportsDynamicParams = 1 << 22,
    SupportsImageOnlyFallback = 1 << 23,
    SupportsGpuRendering = 1 << 24,
    SupportsMediaSafeSingleSource = 1 << 25,
    SupportsAmbientMotion = 1 << 26,
    SupportsSecondaryAmbientMotion = 1 << 27,
    SupportsPremiumHeroMotion = 1 << 28,
    SupportsBeatMotion = 1 << 29
}
