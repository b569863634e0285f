namespace RalmeDor.Core.Obdemex.MicroAnimation;

/// <summary>
/// Zero is the default for an unset field, so Unknown means no target kind was chosen. The names
/// keep their implicit values, so reordering or inserting entries shifts every later number.
/// </summary>
public enum GmadTargetKind
{
    Unknown = 0,
    Face,
    Eyes,
    Mouth,
    Head,
    Body,
    Hand,
    Hair,
    Cloth,
    Skin,
    Reflection,
    Creature,
    Appendage,
    Aura,
    LightSource,
    Fire,
    SmokeOrFog,
    ElectricOrMagic,
    DoorOrWindow,
    ScreenOrSymbol,
    WaterSurface,
    DustOrDebris,
    CrackSurface,
    HornsOrSpikes,
    VeinsOrRoots,
    EnvironmentSurface,
    None = Unknown
}

/// <summary>
/// Unknown is zero, which is what an unset field holds. The later members number implicitly, so
/// append new profiles at the end.
/// </summary>
public enum GmadThemeProfile
{
    Unknown = 0,
    HorrorMirror,
    MaritimeGhost,
    UnderwaterRuins,
    KrakenDeepSea,
    OceanBioluminescence,
    CosmicSolar,
    FantasyMagic,
    SciFiDiscovery,
    AncientTemple,
    Apocalypse,
    HistoricalDisaster,
    StormWeather,
    CreatureWildlife,
    HauntedObject,
    DetectiveMystery,
    MilitaryWreck,
    UrbanAbandoned,
    MythologyGods,
    AnimeTransformation,
    CartoonAbsurd
}
