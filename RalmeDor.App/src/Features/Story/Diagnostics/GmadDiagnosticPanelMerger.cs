/*
 * Folds a GMAD readiness snapshot into a story diagnostic panel and returns the same panel
 * instance, changed in place. A null panel throws. A missing readiness, or one without a story,
 * leaves the panel untouched. Otherwise the readiness detail and counts texts are appended through
 * Merge and MergeCounts, which skip text already present. The render block can be raised but not
 * cleared. Issue or action cards are then pushed to the front of their lists.
 */
namespace RalmeDor.App.Features.Story.Diagnostics;

using System;
using System.Linq;

public static class GmadDiagnosticPanelMerger
{
    public static StoryDiagnosticPanelSnapshot Apply(StoryDiagnosticPanelSnapshot panel, GmadReadinessSnapshot readiness)
    {
        if (panel is null)
            throw new ArgumentNullException(nameof(panel));

        if (readiness is null || !readiness.HasStory)
            return panel;

        // Merge checks for the addition case-insensitively, so applying the same readiness twice
        // to one panel does not repeat the detail.
        panel.ReadinessDetail = Merge(panel.ReadinessDetail, readiness.DetailText);
        // A missing truth score is formatted as 0.0, so the counts text still gets a Truth figure.
        panel.CountsText = MergeCounts(panel.CountsText, readiness.BadgeText, readiness.TruthScore?.FinalScore ?? 0d);
        // The flag is only ever set, never reset, so a block raised earlier by another source
        // survives a non-blocking readiness.
        if (readiness.BlocksRender)
            panel.BlocksRender = true;

        // The truth gate fires on a hard cap or a score under 80. A score of 79.9 raises the
        // issue, while 80.0 without a cap does not.
        if (readiness.TruthScore is not null && (readiness.TruthScore.IsHardCapped || readiness.TruthScore.FinalScore < 80d))
        {
            // The card goes to index 0. The readiness issue below is also inserted at 0
            // afterwards, so when both appear the readiness card ends up above this one.
            panel.Issues.Insert(0, new StoryDiagnosticIssueItem
            {
                Title = "Creator truth gate",
                SeverityText = readiness.BlocksRender ? "Blocking" : "Guarded",
                CategoryText = "Micro-Animation Truth",
                Message = string.IsNullOrWhiteSpace(readiness.TruthScore.Summary) ? "GMAD truth score says the visible promise is not ready to trust yet." : readiness.TruthScore.Summary,
                RiskSummary = string.IsNullOrWhiteSpace(readiness.TruthScore.HardCapReason) ? readiness.DetailText : readiness.TruthScore.HardCapReason,
                WhyItMatters = "A clean timing score is not enough if the chosen family cannot actually be shown, targeted, or previewed honestly.",
                SuggestedFix = string.IsNullOrWhiteSpace(readiness.NextActionText) ? "Resolve the weakest capability gate before claiming readiness." : readiness.NextActionText,
                EvidenceText = string.Join(" • ", readiness.TruthScore.DiagnosticLines.Where(x => !string.IsNullOrWhiteSpace(x)).Take(4)),
                TimeText = "Truth",
                AccentBrush = readiness.AccentBrush,
                BlocksRender = readiness.BlocksRender
            });
        }

        // Severity is picked in order: Blocking first, then Ambient for ambient-only readiness,
        // otherwise Setup. Evidence keeps at most three non-blank lines here, against four for the
        // truth card.
        if (!readiness.IsActionable)
        {
            panel.Issues.Insert(0, new StoryDiagnosticIssueItem
            {
                Title = "GMAD readiness",
                SeverityText = readiness.BlocksRender ? "Blocking" : readiness.IsAmbientOnly ? "Ambient" : "Setup",
                CategoryText = "Micro-Animation",
                Message = string.IsNullOrWhiteSpace(readiness.SummaryText) ? "GMAD is not fully actionable yet." : readiness.SummaryText,
                RiskSummary = string.IsNullOrWhiteSpace(readiness.DetailText) ? "GMAD parity is limited." : readiness.DetailText,
                WhyItMatters = "Preview and render should share the same visible action contract instead of drifting into guesswork.",
                SuggestedFix = string.IsNullOrWhiteSpace(readiness.NextActionText) ? "Give GMAD a clearer narrated or scripted event and a plausible visual target." : readiness.NextActionText,
                EvidenceText = string.Join(" • ", readiness.DiagnosticLines.Where(x => !string.IsNullOrWhiteSpace(x)).Take(3)),
                TimeText = "GMAD",
                AccentBrush = readiness.AccentBrush,
                BlocksRender = readiness.BlocksRender
            });
        }
        else
        {
            // An actionable readiness may carry no truth score; it then reads as 0, as in the
            // counts text.
            panel.Actions.Insert(0, new StoryDiagnosticActionItem
            {
                Kind = StoryDiagnosticActionKind.ValidateAssets,
                PriorityText = $"GMAD Ready • Truth {(readiness.TruthScore?.FinalScore ?? 0d):0.0}",
                Title = "Micro-animation contract is actionable",
                ActionText = string.IsNullOrWhiteSpace(readiness.NextActionText) ? "Preview once, then render with confidence." : readiness.NextActionText,
                WhyText = string.IsNullOrWhiteSpace(readiness.DetailText) ? "GMAD approved the cue → target → timing chain." : readiness.DetailText,
                OwnerText = "Creator",
                AccentBrush = readiness.AccentBrush,
                BlocksRender = false
            });
        }

        return panel;
    }

    /// <summary>
    /// An empty addition keeps current, and an empty current takes the addition bare with no
    /// prefix. Otherwise the addition is appended unless it is already contained. For example, "Cue
    /// ok" plus "Target weak" gives "Cue ok GMAD: Target weak".
    /// </summary>
    private static string Merge(string current, string addition)
    {
        if (string.IsNullOrWhiteSpace(addition))
            return current;
        if (string.IsNullOrWhiteSpace(current))
            return addition;
        if (current.Contains(addition, StringComparison.OrdinalIgnoreCase))
            return current;

        return current + " GMAD: " + addition;
    }

    /// <summary>
    /// With badge "Ready" and score 72.46, the addition is "GMAD Ready • Truth 72.5". Only an
    /// identical segment is skipped, so a changed score appends a second " • " segment rather than
    /// replacing the old one.
    /// </summary>
    private static string MergeCounts(string current, string badge, double truthScore)
    {
        var addition = string.IsNullOrWhiteSpace(badge)
            ? $"Truth {truthScore:0.0}"
            : $"GMAD {badge} • Truth {truthScore:0.0}";

        if (string.IsNullOrWhiteSpace(current))
            return addition;
        if (current.Contains(addition, StringComparison.OrdinalIgnoreCase))
            return current;

        return current + " • " + addition;
    }
}
