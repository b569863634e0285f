/*
 * Story media source types and base motion modes, every member with an explicit value.
 */
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.Obdemex.Models.VideoStory;

public enum StoryMediaSourceType
{
    Unknown = 0,
    StillImage = 1,
    VideoClip = 2,
    PassThroughVideo = 3
}

/// <summary>
/// Off is 0, so an unset mode reads as Off; values run without gaps to Return at 11.
/// </summary>
public enum SceneDirectorBaseMotionMode
{
    Off = 0,
    Smooth = 1,
    Cinematic = 2,
    MaxImpact = 3,
    DeepMotion = 4,
    OriginalVideo = 5,
    MotionLab = 6,
    CompiledPlan = 7,
    Director = 8,
    Global = 9,
    Scene = 10,
    Return = 11
}
