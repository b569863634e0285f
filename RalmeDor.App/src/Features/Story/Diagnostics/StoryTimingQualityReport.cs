/*
 * The result of a timing evaluation: warnings ordered by rank, a 0–100 quality score, counts and
 * display text. Find returns the first warning whose code matches, ignoring case, or null when
 * none does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Features.Story.Diagnostics;

public sealed class StoryTimingQualityReport
{
    public List<StoryTimingWarning> Warnings { get; set; } = new();
    public double TimingQualityScore { get; set; }
    public bool HasBlockingIssues { get; set; }
    public bool BlocksRender { get; set; }
    public int BlockingCount { get; set; }
    public int WarningCount { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string RenderReadinessText { get; set; } = string.Empty;
    public string NextBestAction { get; set; } = string.Empty;

    public StoryTimingWarning? Find(string code)
    {
        return Warnings.FirstOrDefault(w => string.Equals(w.Code, code, StringComparison.OrdinalIgnoreCase));
    }
}
