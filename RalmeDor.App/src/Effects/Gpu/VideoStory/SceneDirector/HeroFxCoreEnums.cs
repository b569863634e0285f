namespace RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector;

/// <summary>
/// What a HeroFX anchor is bound to. None is the default value and never counts as a bound kind.
/// </summary>
internal enum HeroFxAnchorKindV2
{
    None,
    Core,
    Head,
    LeftHand,
    RightHand,
    Feet,
    LeftFoot,
    RightFoot,
    WholeBody,
    Background,
    Object,
    TapPoint,
    DrawArea
}

/// <summary>
/// Where the anchor position came from, from weakest to strongest evidence.
/// </summary>
internal enum HeroFxAnchorSourceV2
{
    None,
    Fallback,
    SceneDirectorTarget,
    UserSelection,
    BeatDanceTarget,
    MotionAnchor,
    PoseTrack
}

/// <summary>
/// Beat HeroFX consumer families. The numeric values are the HeroFxConsumerFamilyId stamped on an
/// event (1 electric energy, 2 trail, 3 pose glow, ...), so the order is part of the stored data.
/// </summary>
internal enum HeroFxBeatAdoptionFamilyV1
{
    None,
    Energy,
    Trail,
    Glow,
    Spark,
    Impact,
    Shockwave,
    BeatZoom,
    ColorPulse,
    Vignette
}

/// <summary>
/// The passes of the core HeroFX surface graph, in execution order.
/// </summary>
internal enum HeroFxPassKindV1
{
    Field,
    Mask,
    Displace,
    Refract,
    Light,
    Particle,
    Grade,
    Composite,
    Debug
}

/// <summary>
/// Material looks of the HeroFX atlas. The value is used as the consumer kind when no consumer
/// family is stamped (1 electric, 2 trail, 3 pose glow), so the order is part of the stored data.
/// SoapyGlass is the unresolved look the material gate scores down.
/// </summary>
internal enum HeroFxMaterialFamilyV1
{
    SoapyGlass,
    Electric,
    Trail,
    PoseGlow,
    Spark,
    Impact
}
