/*
 * Holds a snapshot of recipe settings as they were before a change: a preset key, per-beat effect
 * and transition timings and ids, director flags, narration and caption options, base-motion
 * settings and metadata values. Every property uses init, so a snapshot cannot be reassigned after
 * it is constructed.
 */
using System.Collections.Generic;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.CreatorRecipes;

public sealed class CreatorRecipeUndoState
{
    public string PreviousPresetKey { get; init; } = string.Empty;
    public string RecipeTitle { get; init; } = string.Empty;

    /// <summary>
    /// Effect duration and fade-out exist for beats 1 to 3, while the transition fields below exist
    /// only for beats 1 and 2.
    /// </summary>
    public double PreviousBeat1EffectDurationSeconds { get; init; }
    public double PreviousBeat2EffectDurationSeconds { get; init; }
    public double PreviousBeat3EffectDurationSeconds { get; init; }
    public double PreviousBeat1FadeOutSeconds { get; init; }
    public double PreviousBeat2FadeOutSeconds { get; init; }
    public double PreviousBeat3FadeOutSeconds { get; init; }
    public double PreviousBeat1TransitionDurationSec { get; init; }
    public double PreviousBeat2TransitionDurationSec { get; init; }
    public double PreviousBeat1TransitionFadeOutSec { get; init; }
    public double PreviousBeat2TransitionFadeOutSec { get; init; }
    public double PreviousBeat1TransitionIntensity { get; init; }
    public double PreviousBeat2TransitionIntensity { get; init; }
    public bool PreviousDirectorRandomnessEnabled { get; init; }
    public bool PreviousDirectorSeedLocked { get; init; }

    public string PreviousNarrationPresetKey { get; init; } = string.Empty;
    /// <summary>
    /// These caption defaults differ from the type defaults: a snapshot built without them has
    /// burn-in, sidecars and the safe-zone guard on, style "clean_white" and a -120 ms offset.
    /// </summary>
    public bool PreviousCaptionBurnInEnabled { get; init; } = true;
    public bool PreviousCaptionExportSidecars { get; init; } = true;
    public string PreviousCaptionStyleKey { get; init; } = "clean_white";
    public int PreviousCaptionTimingOffsetMilliseconds { get; init; } = -120;
    public bool PreviousCaptionSafeZoneGuardEnabled { get; init; } = true;

    public SceneDirectorBaseMotionMode PreviousBaseMotionMode { get; init; } = SceneDirectorBaseMotionMode.Smooth;
    public bool PreviousFinalBaseMotionEnabled { get; init; } = true;
    public string PreviousBeat1EffectId { get; init; } = string.Empty;
    public string PreviousBeat2EffectId { get; init; } = string.Empty;
    public string PreviousBeat3EffectId { get; init; } = string.Empty;
    public string PreviousBeat1TransitionEffectId { get; init; } = string.Empty;
    public string PreviousBeat2TransitionEffectId { get; init; } = string.Empty;

    /// <summary>
    /// Starts as an empty dictionary, so it needs no null check unless an initializer sets null;
    /// init fixes the reference, but entries can still be added or removed.
    /// </summary>
    public Dictionary<string, string> PreviousMetadataValues { get; init; } = new();
}
