/*
 * Classifies how a scene director effect is applied: its intent, integration profile, source
 * material, risk and anchor mode, as plain enums with no logic of their own.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// Unknown is the first member, so an unset or default intent reads as Unknown.
/// </summary>
internal enum SceneDirectorEffectApplicationIntent
{
    Unknown,
    AmplifyExistingEnergy,
    GenerateLocalEnergy,
    RevealFocus,
    AtmospherePressure,
    DustImpact,
    GuideAttention,
    UnstableLight
}

internal enum SceneDirectorEffectIntegrationProfile
{
    LocalLight,
    Energy,
    Reveal,
    Atmosphere,
    Dust,
    Attention
}

internal enum SceneDirectorEffectSourceProfile
{
    ImageStory,
    RawVideo,
    UnknownVideo
}

internal enum SceneDirectorEffectRiskProfile
{
    Normal,
    CaptionSensitive,
    HighMotion,
    MostlyOutside,
    WideArea
}

internal enum SceneDirectorEffectAnchorMode
{
    Target,
    MediaRect,
    FeatureLine,
    Boundary,
    Beat
}
