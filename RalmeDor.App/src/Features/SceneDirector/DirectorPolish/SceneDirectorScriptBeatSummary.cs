/*
 * Immutable record describing script beat zones, the active one if any, and the panel's text;
 * Empty covers the case with no narration lines.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.SceneDirector.DirectorPolish;

public sealed record SceneDirectorScriptBeatSummary(
    string Title,
    string Detail,
    string ActionHint,
    SceneDirectorScriptBeatZone? ActiveZone,
    IReadOnlyList<SceneDirectorScriptBeatZone> Zones)
{
    public static SceneDirectorScriptBeatSummary Empty { get; } = new(
        "Script beats unavailable",
        "No usable narration lines were found yet.",
        "Add or generate narration first.",
        null,
        System.Array.Empty<SceneDirectorScriptBeatZone>());
}
