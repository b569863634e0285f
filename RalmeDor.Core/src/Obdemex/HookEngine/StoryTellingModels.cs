/*
 * Declares the value sets that describe story timing: a scene's arc and phases, narration events,
 * sentence roles and pauses, timing units and their confidence, and transition profiles and
 * purposes. Each enum counts from zero in declaration order, so its first member is the value an
 * unset field holds.
 */
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.HookEngine
{
    /// <summary>
    /// The overall arc a scene follows.
    /// </summary>
    public enum SceneArcType
    {
        Unknown,
        Transformation,
        Emergence,
        Approach,
        Corruption,
        Revelation,
        Domination,
        Possession,
        Collapse,
        Ascension,
        Awakening,
        Sacrifice,
        Convergence,
        ThresholdCrossing,
        PredatorReveal,
        CosmicEscalation,
        Mystery,
        WitnessEscalation
    }

    /// <summary>
    /// Phases of a scene from before the hook to the final resolve, in order.
    /// </summary>
    public enum ScenePhaseRole
    {
        Unknown,
        PreHook,
        Hook,
        AnchorRead,
        Build1,
        Build2,
        Handoff,
        Peak,
        Payoff,
        LockResolve,
        /// <summary>
        /// Seed and the members below it come after LockResolve numerically, so a comparison by
        /// value places them after the resolve phase.
        /// </summary>
        Seed,
        Approach,
        Tease,
        Build,
        Pressure,
        EscalationTwist
    }

    public enum NarrationEventType
    {
        Unknown,
        HookClaim,
        Disturbance,
        Escalation,
        Reveal,
        Payoff,
        PauseBeforeImpact,
        CallToAction,
        /// <summary>
        /// HookSubject and the marker members are separate values from HookClaim, Reveal, Payoff
        /// and CallToAction, so a check for one does not match the other.
        /// </summary>
        HookSubject,
        RevealMarker,
        PayoffMarker,
        CtaMarker
    }

    public enum NarrationSentenceRole
    {
        Unknown,
        Hook,
        Setup,
        Build,
        Escalation,
        Reveal,
        Payoff,
        CTA,
        Body,
        Story
    }

    /// <summary>
    /// Pause lengths between narration sentences, listed from shortest to longest by their names.
    /// </summary>
    public enum NarrationPauseType
    {
        /// <summary>
        /// MicroPause is zero and is therefore the pause an unset value holds.
        /// </summary>
        MicroPause,
        BreathPause,
        DramaticPause,
        HardBreak,
        DramaGap,
        BeatWindow,
        SoftBreath,
        TightBreath
    }

    public enum StoryTimingUnitRole
    {
        Unknown,
        Hook,
        Setup,
        Build,
        Escalation,
        Reveal,
        Payoff,
        Aftermath,
        Cta,
        /// <summary>
        /// None (9) and Unknown (0) are distinct values, and only Unknown is the default.
        /// </summary>
        None
    }

    public enum TimingConfidenceLevel
    {
        /// <summary>
        /// An unset confidence reads as Low, since Low is zero.
        /// </summary>
        Low,
        Medium,
        High
    }

    /// <summary>
    /// The transition style used between stages.
    /// </summary>
    public enum TransitionProfileKind
    {
        Unknown,
        ForwardBridge,
        PressureBridge,
        ThreeStageHandoff,
        DominanceGate,
        DominanceLock,
        ResolveLock
    }

    public enum TransitionHandoffPurposeKind
    {
        Unknown,
        AttentionTransfer,
        PressureCarry,
        DominanceShift,
        RevealShield,
        PeakToPayoff,
        PayoffSettle
    }
}
