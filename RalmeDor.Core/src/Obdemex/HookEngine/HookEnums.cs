/*
 * Label sets for the hook engine: hook type, mode and intensity, micro-life profiles, scene
 * families and focus, anchors, target wishes, strategies, actions, shot roles, risk flags, warning
 * codes and confidence. Most start with Unknown or None at zero. HookType, HookMode,
 * HookIntensityPreference, HookWarningCode and HookConfidenceState instead start with a real
 * member, so their default value is a meaningful choice.
 */
namespace RalmeDor.Core.Obdemex.HookEngine
{
    public enum HookType
    {
        HiddenReveal,
        UncannyFocus,
        DepthSlip,
        ReflectionLeak
    }

    public enum HookMode
    {
        Auto,
        Assisted,
        Manual
    }

    public enum HookIntensityPreference
    {
        Low,
        Medium,
        High
    }

    public enum HookMicroLifeProfile
    {
        None,
        OceanDoor,
        ChamberLeak,
        CorridorShadow,
        StatuePressure,
        ControlPanel,
        LivingPoster,
        RelicDust,
        EyePresence,
        WarmPortal
    }

    public enum HookSceneFamily
    {
        Unknown,
        OceanPortal,
        ForbiddenChamber,
        CorridorLeak,
        StatueThreat,
        ElevatorControl,
        LivingPoster,
        RelicGlow,
        EyeThreat,
        WarmPortal
    }

    public enum HookSceneFocusMode
    {
        Unknown,
        ThresholdDriven,
        LightDriven,
        FaceDriven,
        ContactDriven,
        ReflectionDriven,
        DepthDriven
    }

    public enum HookAnchorSemantic
    {
        Unknown,
        Subject,
        Light,
        Door,
        Eye,
        Face,
        Crack,
        Reflection,
        Shadow,
        Water,
        Button,
        Rune,
        Window,
        Poster,
        Portal
    }

    /// <summary>
    /// Contains pairs of similar names with different values, such as LightSource and Light,
    /// WaterSurface and Water, or ReflectionRegion and Reflection. None sits at value 10, after
    /// WaterSurface, and is distinct from Unknown.
    /// </summary>
    public enum HookTargetWishKind
    {
        Unknown,
        LightSource,
        Face,
        Eyes,
        Mouth,
        ReflectionRegion,
        DoorAperture,
        CorridorCenter,
        ShadowEdge,
        WaterSurface,
        None,
        Light,
        Reflection,
        DoorOrWindow,
        Hallway,
        Environment,
        Water
    }

    /// <summary>
    /// Unknown is zero and None is the last member, value 10; they are separate values.
    /// </summary>
    public enum HookStrategyFamily
    {
        Unknown,
        ThresholdLightTension,
        PredatorApproach,
        ReflectionMismatch,
        DoorRevealSuspense,
        PresenceBehindSubject,
        SlowTransformationDread,
        EnvironmentalOmen,
        PayoffProtection,
        RealityBreak,
        None
    }

    public enum HookActionKind
    {
        Unknown,
        ThresholdPressure,
        LightFlicker,
        StepOrLean,
        EyeBlink,
        SmileEmerge,
        MouthOpenAttempt,
        DoorWindowOpen,
        ReflectionMismatch,
        ShadowCreep,
        AuraPulse,
        PayoffHandoff
    }

    public enum HookShotRole
    {
        Unknown,
        Hook,
        Escalation,
        Payoff,
        EstablishingTrigger,
        SubjectPressure,
        PayoffAnticipation
    }

    public enum HookRiskFlagKind
    {
        Unknown,
        LowDecisiveness,
        CompetingPromises,
        WeakTargetEvidence,
        GenericReflectionBias,
        EarlyRevealRisk,
        WeakPayoffEvidence
    }

    /// <summary>
    /// Has no Unknown member, so a default value reads as EarlyReveal.
    /// </summary>
    public enum HookWarningCode
    {
        EarlyReveal,
        PreCutRisk,
        LateBeat1,
        WeakOpening,
        PayoffDelay,
        MissingStoryText,
        MissingAudio,
        LowConfidence,
        RevealCompatibilityWeak,
        LocksPreserved,
        MissingImages,
        PreviewFailed
    }

    /// <summary>
    /// Uses the same three names as HookIntensityPreference but is a separate type; both run from
    /// Low at 0 to High at 2.
    /// </summary>
    public enum HookConfidenceState
    {
        Low,
        Medium,
        High
    }
}
