/*
 * Immutable records describe transition suggestions at image boundaries: each slot holds one
 * boundary's timing, suggested effect and whether a transition already exists, and a summary
 * groups the slots under display text.
 */
namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

public sealed record SceneDirectorTransitionBrainSlot(
    int Index,
    string BoundaryLabel,
    string TimeLabel,
    string RecommendationLabel,
    string EffectId,
    string DirectionHint,
    string DurationLabel,
    string StrengthLabel,
    double BoundaryTimeSeconds,
    double StartSeconds,
    double EndSeconds,
    bool HasTransition,
    bool IsClosest)
{
    /// <summary>
    /// Index is zero-based, so slot 0 with recommendation "Fade" and time "0:04" displays "1. Fade
    /// 0:04".
    /// </summary>
    public string ButtonLabel => $"{Index + 1}. {RecommendationLabel} {TimeLabel}";
    public string Tooltip => HasTransition
        ? $"Transition already exists at {BoundaryLabel}. Jump there to preview or replace it."
        : $"Jump to {BoundaryLabel}, then draw the transition gesture on the stage.";
}

public sealed record SceneDirectorTransitionBrainSummary(
    string Title,
    string Detail,
    string ActionHint,
    IReadOnlyList<SceneDirectorTransitionBrainSlot> Slots)
{
    /// <summary>
    /// A single shared instance whose Slots list is empty rather than null.
    /// </summary>
    public static SceneDirectorTransitionBrainSummary Empty { get; } = new(
        "Transition brain unavailable",
        "No image boundary map was found yet.",
        "Create or refresh the base preview before authoring transitions.",
        Array.Empty<SceneDirectorTransitionBrainSlot>());
}
