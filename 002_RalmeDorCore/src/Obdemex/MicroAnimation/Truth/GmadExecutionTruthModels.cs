namespace RalmeDor.Core.Obdemex.MicroAnimation.Truth;

/// <summary>
/// Unknown is zero, kept apart from NotSelected so that "never evaluated" is not read as "evaluated
/// and not chosen".
/// </summary>
public enum GmadFamilyAvailabilityState
{
    Unknown = 0,
    NotSelected,
    Selected,
    SelectedThroughFallback,
    AmbientOnly,
    Unavailable
}

/// <summary>
/// Unknown is zero. The remaining values step up from no visible executor to a dedicated visible
/// one.
/// </summary>
public enum GmadExecutorAvailabilityState
{
    Unknown = 0,
    NoVisibleExecutor,
    AmbientOnlyExecutor,
    GenericSharedExecutor,
    DedicatedVisibleExecutor
}

/// <summary>
/// Unknown, meaning not assessed, is kept apart from None, meaning assessed and no target found.
/// The values then rise in certainty up to Strong.
/// </summary>
public enum GmadVisualTargetCertaintyState
{
    Unknown = 0,
    None,
    HeuristicFallback,
    Plausible,
    Strong
}

/// <summary>
/// Unknown is zero, so an unset value is not taken as any visibility outcome.
/// </summary>
public enum GmadPreviewVisibilityState
{
    Unknown = 0,
    WindowMissing,
    OutsidePreviewWindow,
    VisibleInPreviewWindow,
    FullWindowCovered
}

/// <summary>
/// Unknown is zero and means parity was not checked. MissingParity means there was nothing to
/// compare.
/// </summary>
public enum GmadRenderTrustState
{
    Unknown = 0,
    MissingParity,
    Mismatch,
    ParityAligned
}
