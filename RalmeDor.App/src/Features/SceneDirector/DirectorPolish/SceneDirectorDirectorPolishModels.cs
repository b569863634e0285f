/*
 * Defines the tones, script beat roles and shot health levels used by the scene director's polish
 * guidance.
 */
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

public enum SceneDirectorCommandChipTone
{
    Neutral,
    Good,
    Warning,
    Strong
}

public enum SceneDirectorDirectorGuidanceTone
{
    Neutral,
    Ready,
    Try,
    Warning
}

public enum SceneDirectorScriptBeatRole
{
    /// <summary>
    /// Unknown is 0; the roles from Hook to Cta take 1 to 7 in the listed order.
    /// </summary>
    Unknown,
    Hook,
    Setup,
    Build,
    Escalation,
    Reveal,
    Payoff,
    Cta
}

public enum SceneDirectorShotHealthLevel
{
    Empty,
    NeedsFocus,
    NeedsImpact,
    CaptionRisk,
    Busy,
    Ready
}
