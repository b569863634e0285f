/*
 * Card kinds, and card phases from Draft (0) to Done (4).
 */
namespace RalmeDor.Core.Obdemex.Models;

public enum ObdemexCardKind
{
    Standard = 0,
    Ranking = 1,
    VideoStory = 2,
    BeatMusic = 3,
    /// <summary>
    /// Values 4–6 are unassigned, so Enum.IsDefined rejects them.
    /// </summary>
    Text = 7,
    RankingBox = 8,
    ProgressBar = 9,
    AudioVolume = 10,
    VideoVolume = 11,
    Slide = 12,
    Sd = 13,
    SilentPlayer = 14
}

public enum ObdemexCardPhase
{
    Draft = 0,
    Editing = 1,
    Ready = 2,
    Rendering = 3,
    Done = 4
}
