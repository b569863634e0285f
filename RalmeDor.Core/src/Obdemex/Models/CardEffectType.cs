/*
 * Card effect choices: six obsolete members at 0–5, then None (6) and EpicZoomS (7).
 */
using System;
using System.Text.Json.Serialization;
using RalmeDor.Core.Obdemex.Models.Ranking;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.RenderEngineV2.Jobs;

namespace RalmeDor.Core.Obdemex.Models;

public enum CardEffectType
{
    /// <summary>
    /// Because Parallax3D is 0, an unset CardEffectType field holds this obsolete value rather than
    /// None; referencing any Obsolete member raises a compile warning.
    /// </summary>
    [Obsolete("Legacy effect. Runtime migration maps this value to None. Do not use for new code.")]
    Parallax3D,

    [Obsolete("Legacy visual-only effect. Runtime migration maps this value to None. Do not use for new code.")]
    PanIn,

    [Obsolete("Legacy visual-only effect. Runtime migration maps this value to None. Do not use for new code.")]
    GlowShift,

    [Obsolete("Legacy visual-only effect. Runtime migration maps this value to None. Do not use for new code.")]
    FlashCut,

    [Obsolete("Legacy visual-only effect. Runtime migration maps this value to None. Do not use for new code.")]
    CinematicFade,

    [Obsolete("Deprecated alias. Runtime migration maps this value to EpicZoomS. Do not use for new code.")]
    EpicZoomFocusEnhance,

    /// <summary>
    /// None takes 6 from its position, so adding or removing a member above it shifts its number.
    /// </summary>
    None,
    EpicZoomS
}
