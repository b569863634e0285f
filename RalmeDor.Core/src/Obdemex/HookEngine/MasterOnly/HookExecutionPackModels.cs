/*
 * Label sets for hook execution segments, motion, transitions, local augments, accents, the
 * authority owner and the executability requirement. Segment roles are declared from PreHook
 * through TailHold, with reveal roles between the scene A, B and C roles.
 */
using RalmeDor.Core.Obdemex.HookEngine.DeliveryV2;

namespace RalmeDor.Core.Obdemex.HookEngine.MasterOnly
{
    public enum HookExecutionSegmentRole
    {
        Unknown,
        PreHook,
        SceneAHold,
        RevealAB,
        SceneBBuild1,
        SceneBBuild2,
        SceneBBuild3,
        RevealBC,
        SceneCPayoff,
        TailHold
    }

    public enum HookMotionClass
    {
        None,
        HookPulse,
        AnchorFlow,
        PressureBuild,
        ThreatApproach,
        ScaleRevealPrep,
        PayoffLock
    }

    public enum HookTransitionClass
    {
        None,
        GateReveal,
        PressureGate,
        PayoffGate
    }

    public enum HookLocalAugmentClass
    {
        None,
        WaterSurfaceRipple,
        CreaturePressure,
        SmokeFogCarry,
        EmberAuraCarry,
        LightPulse,
        PortraitEmote,
        ReverseTiltHeadForCuriosity,
        ReverseTiltHeadForUncertainty,
        ClosedEyesInterruptionPresence,
        ForwardLeanResponse
    }

    public enum HookAccentClass
    {
        None,
        LowTension,
        PressureAccent,
        RevealAccent,
        PayoffAccent
    }

    /// <summary>
    /// Has only two members, so an unset owner reads as Unknown.
    /// </summary>
    public enum HookAuthorityOwner
    {
        Unknown,
        HookAuthorityV2
    }

    /// <summary>
    /// Declared from least to most strict; the zero default is Optional.
    /// </summary>
    public enum HookExecutabilityRequirement
    {
        Optional,
        Required,
        MustRejectIfMissing
    }
}
