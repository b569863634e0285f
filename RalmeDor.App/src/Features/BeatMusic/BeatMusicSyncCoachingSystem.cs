/*
 * Names the choreography sync modes between dance and beat, and the edit strategies for highlight
 * cuts.
 */
using RalmeDor.App.Features.MediaEvidence.Pose;

namespace RalmeDor.App.Features.BeatMusic;

internal enum BeatMusicChoreographySyncMode
{
    MatchedSync,
    HalfTimeSync,
    LooseSync,
    Mismatch,
    Sync,
    Accent
}

internal enum BeatMusicHighlightEditStrategy
{
    CleanSequence,
    SmoothMotion,
    HitMoveMontage,
    DropImpact
}
