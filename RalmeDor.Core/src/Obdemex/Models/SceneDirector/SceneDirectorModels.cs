/*
 * Scene director vocabulary: who owns an item, how an event is locked, what shape and role a
 * target has, what is selected, the kind and source of an event, and the playback, overlay and
 * preview modes. Most members are numbered by position after an explicit 0, so inserting one
 * renumbers those after it.
 */
namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public enum SceneDirectorOwnershipState
{
    None = 0,
    AutoSuggested,
    AutoAccepted,
    UserCreated,
    UserModifiedAuto,
    UserLocked,
    AutoDisabledByUser,
    HookOwned,
    AutoOwned,
    DirectorOwned,
    UserOwned,
    Projection,
    AutoApplied,
    HeroPack,
    ManualMaterialised,
    Suggested,
    UserEdited,
    UserHold,
    UserHoldEditing,
    AutoCreated,
    Manual,
    ManualOverride,
    CoupledWithAudio,
    Regenerable,
    Suppressed,
    Disabled,
    AcceptedSuggestion,
    AiAdoptedManual,
    AiConfirmedSuggestion,
    ImportedLegacyOverride,
    UsableManual,
    UserCreatedManual,
    UserLockedManual,
    OverlapOwned,
    UserAuthored,
    UserCustomized,
    KeptAcceptedSuggestion,
    Locked,
    Pinned,
    ProtectedManual,
    Accepted,
    ConfirmedByUser,
    Deleted,
    Edited,
    CustomLocked,
    FineTunedFromGenerated,
    LocalUntilApplied,
    ProjectedUntilConflict,
    SourceProtected,
    /// <summary>
    /// Unspecified and Unknown both equal None (0); they add names, not values, and Enum.ToString
    /// for 0 may return any of the three.
    /// </summary>
    Unspecified = None,
    Unknown = None
}

/// <summary>
/// None is 0 and means no lock; Unlocked is the same value. Locked, SystemProtected and UserLocked are separate values, not
/// flags, so they cannot be combined.
/// </summary>
public enum SceneDirectorEventLockState
{
    None = 0,
    Locked,
    SystemProtected,
    UserLocked,
    AutoEditable,
    Suggested,
    Editable,
    Finalized,
    Protected,
    DesignLocked,
    Unlocked = None
}

/// <summary>
/// Point (0) is the target kind an unset field holds.
/// </summary>
public enum SceneDirectorTargetKind
{
    Point = 0,
    Circle,
    Rect,
    Circle2D,
    Rect2D,
    Person,
    Background,
    Camera,
    Item,
    Range,
    Rectangle,
    Ellipse,
    External,
    Particles,
    Radial,
    Region,
    SinglePoint,
    NormalizedRect,
    Focus,
    Ring,
    HueZone,
    Joint,
    Radius,
    Tracking
}

/// <summary>
/// None (0) is what an unset selection kind holds.
/// </summary>
public enum SceneDirectorSelectionKind
{
    None = 0,
    Target,
    Event,
    Group,
    MoodField,
    AttentionField
}

public enum SceneDirectorTargetRole
{
    SearchScope = 0,
    SeedPoint,
    ConstraintRegion,
    VisibleEmitterRegion,
    GazeTarget,
    ContactRegion,
    Focus,
    Anchor
}

/// <summary>
/// FromSupportOnly (0) is the policy an unset field holds.
/// </summary>
public enum SceneDirectorVisibleInfluencePolicy
{
    FromSupportOnly = 0,
    AllowContainedFallback,
    ExplicitVisibleEmitter,
    PersonLimbScoped,
    RegionAutoSnap
}

public enum SceneDirectorEventKind
{
    Unknown = 0,
    LocalEffect,
    Transition,
    Behavior,
    Audio,
    Video,
    ScriptBeat,
    VideoSource,
    AudioDispatch,
    ModifierAttachment
}

public enum SceneDirectorTransitionPlacement
{
    Unknown = 0,
    MediaBoundary,
    IntraScene,
    Outro,
    Boundary
}

/// <summary>
/// Unknown is 0 and the rest run by position from Hook (1) to Timeline (32).
/// </summary>
public enum SceneDirectorEventSource
{
    Unknown = 0,
    Hook,
    User,
    Hybrid,
    BeatAnalyzer,
    DirectorAuto,
    UserDefined,
    BuiltIn,
    BeatExplicitDynamicEffect,
    AuditionPreview,
    AutoSuggestion,
    UserHold,
    WaveAuto,
    Generated,
    Director,
    UserAuthored,
    Obdemex,
    HookSuggestion,
    Manual,
    Override,
    ToyListen,
    HookCandidate,
    Suggested,
    System,
    Suggestion,
    ImportedHook,
    Authored,
    UserAccepted,
    Preset,
    RuleRecommended,
    UserManual,
    Ai,
    Timeline
}

/// <summary>
/// CurrentAndSelected (0) is the mode an unset field holds.
/// </summary>
public enum SceneDirectorOverlayVisibilityMode
{
    CurrentAndSelected = 0,
    CurrentOnly,
    SelectedOnly,
    All,
    CurrentPlusSelected,
    Everything
}

/// <summary>
/// An unset playback state reads as Idle (0).
/// </summary>
public enum SceneDirectorPlaybackState
{
    Idle = 0,
    Scrubbing,
    Playing,
    LoopPreview,
    Holding,
    LoopPlaying,
    Paused
}

/// <summary>
/// An unset hint reads as Ghost (0), the first member.
/// </summary>
public enum SceneDirectorPreviewQualityHint
{
    Ghost = 0,
    Proxy,
    Refined,
    FinalVerification,
    Lite,
    SimplifiedLive,
    Exact,
    Auto,
    Degraded,
    Simplified,
    SimplifiedLocalPreview,
    SceneDirectorPreview,
    UseSimplifiedLivePreview,
    Full,
    Fast,
    Quality
}

/// <summary>
/// Severity rises with number, Info 0 to Error 2, so numeric comparison orders it.
/// </summary>
public enum SceneDirectorValidationSeverity
{
    Info = 0,
    Warning,
    Error
}
