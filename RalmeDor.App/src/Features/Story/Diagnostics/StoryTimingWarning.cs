/*
 * One timing issue, as produced by the coach or the visual matcher. SeverityScore ranks warnings
 * and is clamped to 0..1 when scored. A null AtSeconds means no timeline position and sorts as 0,
 * and Severity defaults to Advisory.
 */
namespace RalmeDor.App.Features.Story.Diagnostics;

public sealed class StoryTimingWarning
{
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string RiskSummary { get; set; } = string.Empty;
    public string WhyItMatters { get; set; } = string.Empty;
    public string SuggestedFix { get; set; } = string.Empty;
    public string EvidenceText { get; set; } = string.Empty;
    public string Owner { get; set; } = string.Empty;
    public StoryDiagnosticSeverity Severity { get; set; } = StoryDiagnosticSeverity.Advisory;
    public double SeverityScore { get; set; }
    public bool BlocksRender { get; set; }
    public double? AtSeconds { get; set; }
    public double? SuggestedDelaySeconds { get; set; }
    public double? SuggestedVisibilityClampPercent { get; set; }
}
