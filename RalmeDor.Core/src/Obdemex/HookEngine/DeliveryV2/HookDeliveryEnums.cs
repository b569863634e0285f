/*
 * Holds the value sets for hook delivery: the build stage, the delivery class, the pack and
 * whether a plan can run. Each is an int-backed enum numbered from zero in declaration order, so
 * inserting a member renumbers every member after it.
 */
namespace RalmeDor.Core.Obdemex.HookEngine.DeliveryV2
{
    /// <summary>
    /// Build stages of hook delivery, in playback order.
    /// </summary>
    public enum HookDeliveryBuildStage
    {
        None,
        HookHold,
        Build1,
        Build2,
        Build3,
        Handoff,
        Payoff,
        PrimaryBeat,
        PayoffStrike
    }

    public enum HookDeliveryClass
    {
        Unknown,
        HookHold,
        SuspenseHold,
        PressureBuild,
        ThreatApproach,
        ScaleReveal,
        DreadPulse,
        ThresholdPull,
        PresenceDrift,
        ImpactHandoff,
        PayoffStrike,
        /// <summary>
        /// None (11) is a separate value from Unknown (0), and a default-initialised field reads as
        /// Unknown, not None.
        /// </summary>
        None,
        PressureThenPayoff,
        StageElevatorMedium,
        PressureStrike,
        DepthPressure,
        ReflectionVow,
        ShadowCollapse,
        MinmumCreatureCorruption
    }

    public enum HookDeliveryPackId
    {
        Unknown,
        OceanThreatPack,
        GiantRevealPack,
        UncannyCorridorPack,
        ReflectionDreadPack,
        PredatorApproachPack,
        AbyssPressurePack,
        PresenceShockPack,
        ThresholdEntityPack,
        None,
        B_EngagementSchedule,
        StageReveals,
        SealedPressure,
        MirrorRevealVow,
        SilentOutlineRescue
    }

    /// <summary>
    /// Whether a delivery plan can run as it is, needs remapping, or is rejected.
    /// </summary>
    public enum HookDeliveryTruthState
    {
        /// <summary>
        /// Executable is zero, so an unassigned truth state reads as Executable rather than
        /// Unknown.
        /// </summary>
        Executable,
        RemapRequired,
        Rejected,
        Missing,
        FallbackUsed,
        Unknown
    }
}
