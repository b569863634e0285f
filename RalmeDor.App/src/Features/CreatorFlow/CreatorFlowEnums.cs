/*
 * Enumerates the creator flow's steps, step states, surfaces, status chip tones and wizard modes;
 * the types carry no logic.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.CreatorFlow;

public enum CreatorFlowStepKind
{
    /// <summary>
    /// The steps are numbered 0 to 6 in the listed order, from Style to Render.
    /// </summary>
    Style,
    Story,
    Images,
    Narration,
    Hook,
    Preview,
    Render
}

public enum CreatorFlowStepState
{
    Empty,
    InProgress,
    Ready,
    Completed,
    Optional,
    Blocked
}

public enum CreatorFlowSurface
{
    StoryCard,
    AssetCommander,
    Preview,
    HookPlanner,
    BeatTiming,
    Render,
    Voice,
    Simulation
}

public enum CreatorFlowStatusChipTone
{
    Neutral,
    Success,
    Warning,
    Attention,
    Ready,
    Info
}

public enum CreatorFlowWizardMode
{
    Expert,
    Guided,
    Suggested
}
