/*
 * Lists the card kinds, actions and edit routes for reviewing a finished render.
 */
namespace RalmeDor.App.Features.Output.ResultReview;

public enum RenderResultReviewCardKind
{
    Unknown,
    StoryCard,
    BeatCard,
    RankingCard,
    StandardCard
}

public enum RenderResultReviewAction
{
    None,
    Publish,
    ContinueEditing,
    OpenFinalFolder,
    RenderAgain,
    Close,
    BuildCreatorPack,
    ExportShowcaseClip,
    OpenThumbnailBoard
}

public enum RenderResultReviewEditRouteKind
{
    None,
    StoryEditEffects,
    StoryChangeBaseMotion,
    StoryCaptionsPublish,
    /// <summary>
    /// Story routes take 1 to 3, beat routes 10 to 12 and the generic route 90, so the number range
    /// shows the card family.
    /// </summary>
    BeatOpenFourVariants = 10,
    BeatOpenBeatLab = 11,
    BeatChangeSegment = 12,
    GenericFocusCard = 90
}
