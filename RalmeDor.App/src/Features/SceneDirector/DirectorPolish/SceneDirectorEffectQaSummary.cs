/*
 * Immutable record holding the title, detail, action hint and status chips for the integrated
 * effects QA panel; Empty is the placeholder shown before any target or look exists, with four
 * neutral chips.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

public sealed record SceneDirectorEffectQaSummary(
    string Title,
    string Detail,
    string ActionHint,
    IReadOnlyList<SceneDirectorCommandChip> Chips)
{
    /// <summary>
    /// A static get-only property initialized once, so every read returns the same shared instance.
    /// </summary>
    public static SceneDirectorEffectQaSummary Empty { get; } = new(
        "Integrated FX QA: waiting",
        "Add or select a Scene Director look to check integration, preview truth and render readiness.",
        "Real checks appear after a target/look exists.",
        new[]
        {
            new SceneDirectorCommandChip("No local FX", SceneDirectorCommandChipTone.Neutral),
            new SceneDirectorCommandChip("Preview unknown", SceneDirectorCommandChipTone.Neutral),
            new SceneDirectorCommandChip("Render not armed", SceneDirectorCommandChipTone.Neutral),
            new SceneDirectorCommandChip("QA waiting", SceneDirectorCommandChipTone.Neutral)
        });
}
