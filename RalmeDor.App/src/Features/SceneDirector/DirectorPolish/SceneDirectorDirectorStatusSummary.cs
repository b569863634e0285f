/*
 * Holds the text lines, flags and nested sub-summaries that together describe the scene director's
 * current status, with a shared empty default for when nothing is selected or placed yet.
 */
using System.Windows;

namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

/// <summary>
/// As a positional record, two summaries count as equal when each of the seventeen members compares
/// equal by its own equality.
/// </summary>
public sealed record SceneDirectorDirectorStatusSummary(
    string Headline,
    string Detail,
    string SelectionLabel,
    string LayerStatus,
    string ManualLooks,
    string RecipeMoves,
    string Transitions,
    string TargetStatus,
    string ShortcutHint,
    bool HasSelection,
    bool HasTimelineContent,
    SceneDirectorDirectorGuidance Guidance,
    SceneDirectorCoreBrainSummary CoreBrain,
    SceneDirectorCommandCenterSummary CommandCenter,
    SceneDirectorScriptBeatSummary ScriptBeats,
    SceneDirectorTransitionBrainSummary TransitionBrain,
    SceneDirectorEffectQaSummary EffectQa)
{
    /// <summary>
    /// Built once and returned as the same instance on every access; every count reads 0, both
    /// flags are false and each nested summary uses its own Empty.
    /// </summary>
    public static SceneDirectorDirectorStatusSummary Empty { get; } = new(
        Headline: "No shot selected yet",
        Detail: "Pick a target, timeline item, or look to start shaping this shot.",
        SelectionLabel: "Selection: none",
        LayerStatus: "Layers: none yet",
        ManualLooks: "Manual looks: 0",
        RecipeMoves: "Recipe moves: 0",
        Transitions: "Transitions: 0",
        TargetStatus: "Targets: 0",
        ShortcutHint: "Tab jumps targets · Space previews · Esc clears preview",
        HasSelection: false,
        HasTimelineContent: false,
        Guidance: SceneDirectorDirectorGuidance.Empty,
        CoreBrain: SceneDirectorCoreBrainSummary.Empty,
        CommandCenter: SceneDirectorCommandCenterSummary.Empty,
        ScriptBeats: SceneDirectorScriptBeatSummary.Empty,
        TransitionBrain: SceneDirectorTransitionBrainSummary.Empty,
        EffectQa: SceneDirectorEffectQaSummary.Empty);
}
