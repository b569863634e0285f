using System;
using RalmeDor.App.Publishing.Models;

namespace RalmeDor.App.Publishing.Scheduling.Models;

/// <summary>
/// A suggested release time and why it was chosen.
/// </summary>
public sealed class PublishSuggestion
{
    public DateTime PublishAtUtc { get; set; }
    public string DisplayTimeLabel { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public RecommendationSource Source { get; set; } = RecommendationSource.Heuristic;
}
