/*
 * A flat, display-only row for one timing warning, filled by the panel builder's MapIssue with
 * fallback text already applied. AccentBrush defaults to the same value that the Advisory severity
 * maps to.
 */
namespace RalmeDor.App.Features.Story.Diagnostics;

public sealed class StoryDiagnosticIssueItem
{
    public string Title { get; set; } = string.Empty;
    public string SeverityText { get; set; } = string.Empty;
    public string CategoryText { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string RiskSummary { get; set; } = string.Empty;
    public string WhyItMatters { get; set; } = string.Empty;
    public string SuggestedFix { get; set; } = string.Empty;
    public string EvidenceText { get; set; } = string.Empty;
    public string TimeText { get; set; } = string.Empty;
    public string AccentBrush { get; set; } = "#FF7FD7FF";
    public bool BlocksRender { get; set; }
}
