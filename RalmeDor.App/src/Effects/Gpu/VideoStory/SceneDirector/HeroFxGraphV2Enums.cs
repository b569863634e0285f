namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// The six local HeroFX families the graph knows how to plan. Unknown is the default value.
/// </summary>
internal enum HeroFxGraphV2EffectFamily
{
    /// <summary>
    /// The numeric values are written to sdHeroFxFamily and enter the core evidence hash, so
    /// reordering or inserting members changes written values and hashes. Unknown must stay 0.
    /// </summary>
    Unknown,
    PowerSurge,
    UnstableLight,
    OminousPulse,
    RevealPulse,
    AttentionSweep,
    DustBurst
}

/// <summary>
/// Written as an integer to sdHeroFxPassRole, so the order is part of the parameter contract.
/// </summary>
internal enum HeroFxGraphV2PassRole
{
    Anchor,
    Flow,
    CoreEnergy,
    MaterialReaction,
    DepthContact,
    Atmosphere,
    FinalUnifier
}

internal enum HeroFxGraphV2PassEvidenceKind
{
    /// <summary>
    /// MissingReason builds "Missing" plus the member name, so renaming a member changes the reason
    /// text.
    /// </summary>
    TargetScope,
    EnergyRoute,
    ActiveArc,
    MaterialCluster,
    ActiveGlint,
    DepthGraph,
    RevealStructure,
    GazePath,
    ContactEmitter
}

internal enum HeroFxGraphV2PassOutputKind
{
    AnchorField,
    EnergyArcField,
    MaterialGlintField,
    DepthContactField,
    PressureWaveField,
    ContactDustEmitterField,
    GazeGuideField,
    RevealFrontField,
    AtmosphereField,
    FinalComposite,
    TinySpark,
    TinyGlint
}

/// <summary>
/// None is 0, which the multi-pass validation reads as a broken output.
/// </summary>
internal enum HeroFxGraphV2MultiPassSurfaceKind
{
    None,
    AnchorField,
    EnergyArcField,
    CoreEnergyField,
    MaterialGlintField,
    DepthContactField,
    PressureWaveField,
    ContactDustEmitterField,
    GazeGuideField,
    RevealFrontField,
    AtmosphereField,
    FinalComposite,
    TinySpark,
    TinyGlint,
    SafeFallbackEnergyField,
    SafeFallbackReactionField
}

internal enum HeroFxGraphV2SupportEvidenceKind
{
    Structure,
    EnergyRoute,
    MaterialCluster,
    ContactEmitter,
    GazeWaypoint,
    Depth
}

internal enum HeroFxGraphV2EnergyRouteQuality
{
    None,
    Broken,
    Failed,
    Weak,
    Acceptable,
    Strong
}

internal enum HeroFxGraphV2EnergyPathFailureReason
{
    None,
    MissingMaps,
    NoStructure,
    FamilyPolicy
}

internal enum HeroFxGraphV2MaterialClass
{
    Unknown,
    Metal,
    Glass,
    Wet,
    Skin,
    Matte
}

internal enum HeroFxGraphV2MaterialClusterQuality
{
    None,
    Failed,
    Weak,
    Usable,
    Strong
}

internal enum HeroFxGraphV2MaterialFailureReason
{
    None,
    MissingMaps,
    MissingSourceMask
}

internal enum HeroFxGraphV2DepthLayerKind
{
    Background,
    Midground,
    Foreground
}

internal enum HeroFxGraphV2DepthQuality
{
    None,
    Weak,
    Strong
}

internal enum HeroFxGraphV2DepthFailureReason
{
    None,
    MissingMaps,
    FlatImage
}

internal enum HeroFxGraphV2EffectDepthPolicy
{
    General,
    SurfaceWrapDepth,
    PressureDepth,
    LayerRevealDepth,
    FocusDepth
}

internal enum HeroFxGraphV2TemporalQuality
{
    None,
    Weak,
    Stable,
    Strong,
    SingleFrameStable
}

internal enum HeroFxGraphV2TemporalFailureReason
{
    None,
    StaticImage,
    TargetJitter,
    RouteJitter,
    MaterialJitter,
    DepthJitter,
    EmitterJitter,
    GazeJitter,
    ReacquireRequired
}

internal enum HeroFxGraphV2TemporalFallbackMode
{
    None,
    HoldLastStable,
    Reacquire,
    FadeOut,
    TinySafeOutput
}
