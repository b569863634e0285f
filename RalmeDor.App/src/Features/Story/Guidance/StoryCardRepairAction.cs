namespace RalmeDor.App.Features.Story.Guidance;

/// <summary>
/// One repair button of a readiness panel; ActionKey names the command the card runs.
/// </summary>
public sealed class StoryCardRepairAction
{
    public string Glyph { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string ActionKey { get; set; } = string.Empty;
    public bool IsPrimary { get; set; }
}
