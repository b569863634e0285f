using RalmeDor.App.Features.Story.Director;
using RalmeDor.App.Services.Caption;
using RalmeDor.Core.Obdemex.Models.Animatics;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.App.Services.VisualEffects;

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

public enum StoryZoneType
{
    Unknown,
    Hook,
    Build,
    Reveal,
    Payoff,
    Cta
}
