/*
 * Labels media evidence: how good it is, what kind of source produced it, which target region or
 * moment it points at, what produced that target, and how confident it is. Every enum here has
 * Unknown at 0, so an unset field of any of them reads as Unknown.
 */
namespace RalmeDor.Core.Media.Evidence;

/// <summary>
/// Full is 3; LocalSemanticOrVisualReal and PartialReal follow implicitly as 4 and 5, so
/// numerically they sort after Full.
/// </summary>
public enum MediaEvidenceQuality
{
    Unknown = 0,
    Fallback = 1,
    Partial = 2,
    Full = 3,
    LocalSemanticOrVisualReal,
    PartialReal
}

/// <summary>
/// ImageAnimated and RealVideo take 4 and 5 implicitly, after the explicit Audio = 3.
/// </summary>
public enum MediaEvidenceSourceKind
{
    Unknown = 0,
    Image = 1,
    Video = 2,
    Audio = 3,
    ImageAnimated,
    RealVideo
}

/// <summary>
/// Only Unknown is numbered; every other member takes its position, so inserting one mid-list
/// changes the number of every member after it, e.g. adding one before Subject turns Subject from 1
/// into 2.
/// </summary>
public enum MediaTargetEvidenceKind
{
    Unknown = 0,
    Subject,
    Face,
    Head,
    Eyes,
    Mouth,
    Core,
    Hips,
    UpperBody,
    Hands,
    Arms,
    LowerBody,
    Feet,
    Foreground,
    Background,
    LightSource,
    Surface,
    Reflection,
    DoorOrWindow,
    SafeNegativeSpace,
    HighlightRisk,
    MotionPeak,
    AudioBeat,
    AudioDrop,
    Clap,
    Stomp,
    UserTap,
    UserArea,
    ActionImpact,
    AutoAesthetic,
    BackgroundMotion,
    BackgroundRegion,
    BackgroundSafe,
    BeatDance,
    BeatDrop,
    BeatPulse,
    Body,
    Character,
    CharacterRegion,
    ChoreographyEnergy,
    ClapTiming,
    ClothingRegion,
    CoreArea,
    DrawArea,
    ExpressiveHand,
    FaceEyes,
    FaceMouth,
    FeatureLine,
    Fingertips,
    FishBowl,
    Floor,
    FloorArea,
    Footprints,
    FullBody,
    FullFrame,
    GestureMotion,
    Ground,
    GroundLine,
    HeadFace,
    Horizon,
    Jump,
    KeyFrame,
    Light,
    LowFrequencyEnergy,
    LyricProductionArea,
    Monitor,
    MotionCenter,
    MouthCenter,
    NoseTip,
    Orb,
    Performer,
    PerformerDynamics,
    Person,
    Product,
    ProductRegion,
    PublicFocus,
    Region,
    SafeNegative,
    Saliency,
    Screen,
    Shoulders,
    Silhouette,
    SubjectBody,
    SubjectCore,
    Tap,
    TextMark,
    Torso,
    UpperBodyArea,
    Window,
    Wrist
}

public enum MediaTargetEvidenceSourceKind
{
    Unknown = 0,
    SharedVisual,
    StoryVisualTarget,
    BeatDance,
    BeatMotionPeak,
    VideoActionPeak,
    AudioBeat,
    AudioDrop,
    User,
    HeuristicFallback,
    PoseKeypoint,
    Audio,
    AudioEvidence,
    Audit,
    BeatDanceMoment,
    FaceCandidate,
    Fallback,
    KeyframeFallback,
    Motion,
    MotionPeaks,
    ObservedRuntime,
    PersonBodyDetection,
    ProductDetection,
    Saliency,
    SceneNarrativeFallback,
    UserManual,
    UserTag,
    UserTarget,
    VideoAction,
    VisualRegion,
    VisualStyle
}

/// <summary>
/// Bands rise with number from Low 1 to High 3, so a numeric comparison orders them by confidence.
/// </summary>
public enum MediaTargetEvidenceConfidenceBand
{
    Unknown = 0,
    Low = 1,
    Medium = 2,
    High = 3
}
