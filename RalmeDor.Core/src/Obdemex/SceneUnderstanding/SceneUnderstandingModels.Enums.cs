/*
 * Scene understanding labels: theme, driver mode, region role, semantic intent, arc and theme
 * kind. Each has Unknown at 0 and numbers the rest by position, so an unset field reads as Unknown
 * and inserting a member renumbers the ones after it.
 */
using System;
using System.Text.Json.Serialization;
using RalmeDor.Core.Obdemex.HookEngine.Filmic;

namespace RalmeDor.Core.Obdemex.SceneUnderstanding;

public enum SceneUnderstandingTheme
{
    Unknown = 0,
    OceanThreat,
    InfernalFire,
    CreatureDominance,
    ArcaneRitual,
    SacredCosmic,
    TechWake,
    CorridorWatcher,
    ReflectionBreach,
    DustWasteland
}

public enum SceneDriverMode
{
    Unknown = 0,
    EnvironmentLed,
    SubjectLed,
    Hybrid,
    ProtagonistLed,
    Mixed
}

public enum SceneRegionRoleKind
{
    Unknown = 0,
    Subject,
    Threat,
    Reveal,
    Payoff,
    Foreground,
    Background,
    Threshold,
    Reflection,
    WaterSurface,
    LightSource,
    Eyes,
    Mouth,
    Horizon,
    Environment
}

public enum SceneSemanticIntentKind
{
    Unknown = 0,
    ActivationReveal,
    GlowingArtifactFocus,
    PersonObjectInteraction,
    EnergySource,
    DarkThreat,
    CalmExplanation,
    ActionBattle,
    AncientTechnology,
    DiscoveryReveal,
    MagicalObjectFocus,
    ScienceSpace,
    CreatureThreat,
    SacredPower,
    TechnologyWake,
    TransitionFocus,
    CalmAtmosphere,
    CheckoutSuccess,
    DeliverableReveal,
    EmotionalRunnerInnocence,
    GameEffectCandidate,
    GlassTransparency,
    LedScreenActive,
    PetVideoCallback,
    SubjectHighlight,
    VideoEditorPreview,
    CleanPromo,
    FacePreserved,
    SafeText,
    TextZone,
    UpperFaceProtected
}

/// <summary>
/// Shares the names ReflectionBreach and CorridorWatcher with SceneUnderstandingTheme but not their
/// numbers: ReflectionBreach is 4 here and 8 there, so casting between the two maps by number and
/// lands on different members.
/// </summary>
public enum SceneArcKind
{
    Unknown = 0,
    OceanThreatRise,
    InfernalTransformation,
    SystemWake,
    ReflectionBreach,
    CorridorWatcher,
    MonsterReveal,
    SacredAwakening
}

public enum SceneThemeKind
{
    Unknown = 0,
    Ocean,
    Fire,
    Monster,
    Tech,
    Reflection,
    Corridor,
    Arcane,
    Sacred,
    Corruption
}
