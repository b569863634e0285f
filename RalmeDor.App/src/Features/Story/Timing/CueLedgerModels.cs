/*
 * Holds two enums for story timing, one typing cues by meaning and one naming story zones.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Timing;

/// <summary>
/// Unknown is the default value.
/// </summary>
public enum CueSemanticType
{
    Unknown,
    HookSubject,
    CuriosityGap,
    Escalation,
    RevealMarker,
    PayoffMarker,
    CtaMarker,
    TwistLanguage
}

/// <summary>
/// Unknown is the default value here too, and the other zones are declared from Hook to Cta.
/// </summary>
public enum StoryZoneType
{
    Unknown,
    Hook,
    Build,
    Reveal,
    Payoff,
    Cta
}
