namespace RalmeDor.App.RenderEngineV2.VideoStory;

public enum StoryEffectFamilyRole
{
    Base,
    Build,
    Accent,
    Lock
}

/// <summary>
/// Lightweight family taxonomy for the VideoStory visual grammar.
/// </summary>
public enum BaseMotionFamily
{
    None,
    Depth,
    Pressure,
    Focus,
    FireHeat = 10,
    ArcaneForce = 11,
    ShadowPresence = 12,
    ReflectionSurface = 13,
    DustBattlefield = 14,
    CreatureCorruption = 15,
    SacredCosmic = 16,
    TechWake = 17,
    Presence = 18,
    Payoff = 19
}
