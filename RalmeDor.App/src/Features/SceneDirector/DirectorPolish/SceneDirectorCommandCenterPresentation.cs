/*
 * Immutable records carrying a selection's title and detail, three action labels and two chip
 * lists, where each chip pairs a label with a tone.
 */
namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

public sealed record SceneDirectorCommandCenterSummary(
    string SelectionTitle,
    string SelectionDetail,
    string PrimaryAction,
    string SecondaryAction,
    string TertiaryAction,
    IReadOnlyList<SceneDirectorCommandChip> SafetyChips,
    IReadOnlyList<SceneDirectorCommandChip> ActiveLayers)
{
    /// <summary>
    /// Shared default whose chip lists are empty arrays, not null, so callers can enumerate them
    /// without checks.
    /// </summary>
    public static SceneDirectorCommandCenterSummary Empty { get; } = new(
        "Nothing selected",
        "Pick a target, look or transition. The command center will show only the next useful actions.",
        "Add focus area",
        "Try a look",
        "Preview shot",
        Array.Empty<SceneDirectorCommandChip>(),
        Array.Empty<SceneDirectorCommandChip>());
}

public sealed record SceneDirectorCommandChip(string Label, SceneDirectorCommandChipTone Tone)
{
    /// <summary>
    /// Shared placeholder chip with a dash label and neutral tone.
    /// </summary>
    public static SceneDirectorCommandChip Empty { get; } = new("—", SceneDirectorCommandChipTone.Neutral);
}
