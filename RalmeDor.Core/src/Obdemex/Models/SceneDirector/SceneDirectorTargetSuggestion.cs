/*
 * A proposed target from a named provider, carrying display text, an accent colour, a confidence
 * and a full binding. Clone copies the binding through the binding's own Clone, so its keyframes
 * are copied too. Both SuggestionId and the binding's TargetId stay the same in the copy.
 */
using System;

namespace RalmeDor.Core.Obdemex.Models.SceneDirector;

public sealed class SceneDirectorTargetSuggestion
{
    public Guid SuggestionId { get; set; } = Guid.NewGuid();

    public string ProviderName { get; set; } = string.Empty;

    public string DisplayLabel { get; set; } = "Suggestion";

    public string Summary { get; set; } = string.Empty;

    public string AccentHex { get; set; } = "#86E8C1";

    public string SourceZone { get; set; } = string.Empty;

    public double Confidence { get; set; }

    public bool IsHeuristic { get; set; }

    /// <summary>
    /// Defaults to a new binding, which gets its own new TargetId.
    /// </summary>
    public SceneDirectorTargetBinding TargetBinding { get; set; } = new();

    public SceneDirectorTargetSuggestion Clone()
    {
        return new SceneDirectorTargetSuggestion
        {
            SuggestionId = SuggestionId,
            ProviderName = ProviderName,
            Confidence = Confidence,
            IsHeuristic = IsHeuristic,
            DisplayLabel = DisplayLabel,
            Summary = Summary,
            AccentHex = AccentHex,
            SourceZone = SourceZone,
            TargetBinding = TargetBinding.Clone()
        };
    }
}
