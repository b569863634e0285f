/*
 * Settable result bag that the readiness evaluator fills and the UI reads; the string, list and
 * truth-score defaults are non-null, so a fresh instance needs no null checks.
 */
using System.Collections.Generic;

namespace RalmeDor.App.Features.Story.Diagnostics;

public sealed class GmadReadinessSnapshot
{
    public bool HasStory { get; set; }
    public bool HasSnapshot { get; set; }
    public bool IsActionable { get; set; }
    /// <summary>
    /// Starts false here; the evaluator sets it true up front and later makes it the inverse of
    /// IsActionable.
    /// </summary>
    public bool IsReadOnly { get; set; }
    public bool IsAmbientOnly { get; set; }
    public bool BlocksRender { get; set; }
    public string BadgeText { get; set; } = string.Empty;
    /// <summary>
    /// Matches the brush the evaluator uses for Waiting and Read-only, so a result whose brush is
    /// never set looks the same.
    /// </summary>
    public string AccentBrush { get; set; } = "#FFFFD27A";
    public string UiStateText { get; set; } = string.Empty;
    public string SummaryText { get; set; } = string.Empty;
    public string DetailText { get; set; } = string.Empty;
    public string NextActionText { get; set; } = string.Empty;
    public string RenderProofText { get; set; } = string.Empty;
    public string ParitySummaryText { get; set; } = string.Empty;
    public string FallbackSummaryText { get; set; } = string.Empty;
    public string YouTubeSummaryText { get; set; } = string.Empty;
    public string ValidationSummaryText { get; set; } = string.Empty;
    public string ReleaseGateCategoryText { get; set; } = string.Empty;
    public string ReleaseGateSummaryText { get; set; } = string.Empty;
    public GmadTruthScoreSnapshot TruthScore { get; set; } = new();
    public List<string> DiagnosticLines { get; set; } = new();
}
