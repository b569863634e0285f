/*
 * Data handed to the story diagnostic panel: the readiness header, next-action text, counts,
 * render gate, and the issue and action lists. Both lists start empty rather than null, and the
 * default accent matches the Advisory accent.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.Story.Diagnostics;

public sealed class StoryDiagnosticPanelSnapshot
{
    public string ReadinessTitle { get; set; } = string.Empty;
    public string ReadinessDetail { get; set; } = string.Empty;
    public string ReadinessBadgeText { get; set; } = string.Empty;
    public string ReadinessAccentBrush { get; set; } = "#FF7FD7FF";
    public string NextBestActionTitle { get; set; } = string.Empty;
    public string NextBestActionText { get; set; } = string.Empty;
    public string CountsText { get; set; } = string.Empty;
    public bool BlocksRender { get; set; }
    public List<StoryDiagnosticIssueItem> Issues { get; set; } = new();
    public List<StoryDiagnosticActionItem> Actions { get; set; } = new();
}
