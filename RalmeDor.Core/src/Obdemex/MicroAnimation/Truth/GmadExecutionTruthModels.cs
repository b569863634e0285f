/*
 * Five state enums describing family availability, executor availability, visual target certainty,
 * preview visibility and render trust. Each has Unknown at 0, the value an unset field holds.
 */
namespace RalmeDor.Core.Obdemex.MicroAnimation.Truth;

public enum GmadFamilyAvailabilityState
{
    Unknown = 0,
    NotSelected,
    Selected,
    SelectedThroughFallback,
    AmbientOnly,
    Unavailable,
    Blocked,
    FallbackOnly,
    NoInputSignal,
    PlannedOnly,
    VisibleSelected,
    AdvisoryUnavailable,
    AmbientFallbackOnly,
    CloseFamilyVariant,
    ExactSelectedFamily,
    FallbackFamilyPreserved
}

public enum GmadExecutorAvailabilityState
{
    Unknown = 0,
    NoVisibleExecutor,
    AmbientOnlyExecutor,
    GenericSharedExecutor,
    DedicatedVisibleExecutor,
    AvailableAmbientOnly,
    AvailableDedicatedVisible,
    AvailableGenericVisible,
    Unavailable,
    NoExecutor,
    Available,
    FallbackOnly,
    Full,
    Reduced,
    FamilyNotImplemented,
    DegradedExecutor,
    SharedVisibleExecutor,
    AnchorFallback,
    BasicMotionOnly,
    GentleFallbackOnly,
    StrongestSafeMotion,
    AmbientOnly,
    DedicatedAvailable,
    DedicatedVisibleExecutorActive,
    MetadataOnlyExecutorMissing,
    GuardedFallbackOnly,
    /// <summary>
    /// None is an alias of Unknown (0), not a new member; for a shared value Enum.ToString may
    /// return either name, so compare values rather than names.
    /// </summary>
    None = Unknown
}

/// <summary>
/// Here None (1) and Unknown (0) are separate values, unlike the executor states where None equals
/// 0.
/// </summary>
public enum GmadVisualTargetCertaintyState
{
    Unknown = 0,
    None,
    HeuristicFallback,
    Plausible,
    Strong,
    FallbackTarget,
    NoTarget,
    SoftTarget,
    StrongVisualTarget,
    Ambiguous,
    TimingBackedHeuristic,
    TrustworthyDetectionBacked,
    AnchorDerived,
    HeuristicDerived,
    BoundsFallback,
    LowConfidenceHeuristic,
    High,
    Medium,
    BoundedResolved
}

public enum GmadPreviewVisibilityState
{
    Unknown = 0,
    WindowMissing,
    OutsidePreviewWindow,
    VisibleInPreviewWindow,
    FullWindowCovered,
    InsidePreviewHead,
    OutsidePreviewHead,
    PartiallyPreviewed,
    TimingRejected,
    Blocked,
    NotVisibleInPreview,
    FallbackOnly,
    StrongActionWindow,
    WeakActionWindow,
    HookOnly,
    Bounded,
    InPreviewWindow,
    FallbackVisible,
    /// <summary>
    /// Same aliasing as the executor states: None equals Unknown (0).
    /// </summary>
    None = Unknown
}

public enum GmadRenderTrustState
{
    Unknown = 0,
    MissingParity,
    Mismatch,
    ParityAligned,
    Broken,
    Trusted,
    BlockedParityMismatch,
    ParityUnproven,
    ParityMismatch,
    ProvenParity,
    Blocked,
    Degraded,
    RenderBacked,
    FallbackBlocked,
    FullParity,
    GuardedPreview
}
