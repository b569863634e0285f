/*
 * Story image roles and reveal states, the states numbered from Hidden at 0 up to Locked at 5.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Reveal;

public enum StoryImageRole
{
    Unknown,
    HookSetup,
    Escalation,
    Payoff
}

public enum RevealState
{
    Hidden,
    Hinted,
    Partial,
    Dominant,
    Full,
    Locked
}
