/*
 * Holds the mutable settings for one paintable mood: id, display text, accent colour, hint,
 * suggested behaviour and fallback toy ids, a default intensity of 0.6, and a free-form tag map.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.SceneDirector;

public sealed class SceneDirectorMoodDefinition
{
    public string MoodId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AccentHex { get; set; } = "#86E8C1";
    public string InspectorHint { get; set; } = string.Empty;
    public string SuggestedBehaviorId { get; set; } = string.Empty;
    public string FallbackToyId { get; set; } = string.Empty;
    public double DefaultIntensity { get; set; } = 0.6d;
    public Dictionary<string, string> Tags { get; set; } = new();
}
