/*
 * Assembles the diagnostic panel snapshot shown for a story. Two fixed snapshots cover the unbound
 * case and the not-yet-eligible case, and Build combines a timing report with the session's GMAD
 * truth data. Build gets action cards from the planner and orders and maps warnings into issue
 * rows. It then derives badge, accent, title and next-action text from both sources and hands the
 * result, with a separate GMAD readiness snapshot, to GmadDiagnosticPanelMerger. Only Build throws
 * on null input; the other two fall back to default detail text.
 */
using System;
using System.Linq;
using RalmeDor.App.Features.Story.Integration;

namespace RalmeDor.App.Features.Story.Diagnostics;

public sealed class StoryDiagnosticPanelBuilder
{
    /// <summary>
    /// The planner has no fields, so one instance can serve every Build call.
    /// </summary>
    private readonly StoryDiagnosticActionPlanner _actionPlanner = new();

    /// <summary>
    /// Issues and Actions keep their empty defaults and BlocksRender is false, so an unbound view
    /// never gates rendering.
    /// </summary>
    public StoryDiagnosticPanelSnapshot BuildUnavailable(string detail)
    {
        return new StoryDiagnosticPanelSnapshot
        {
            ReadinessTitle = "Diagnostic panel unavailable",
            ReadinessDetail = string.IsNullOrWhiteSpace(detail)
                ? "No story is bound to this view yet."
                : detail,
            ReadinessBadgeText = "Unavailable",
            ReadinessAccentBrush = "#FFFFD27A",
            NextBestActionTitle = "What to do first",
            NextBestActionText = "Bind a VideoStory card so NLRS can calculate timing warnings and creator actions.",
            CountsText = "0 issues • 0 actions",
            BlocksRender = false
        };
    }

    /// <summary>
    /// Called when NLRS hasn't produced a full story plan yet. This is intentionally
    /// informational; it should not look like a render-blocking timing failure until
    /// the story has both real timeline data and assigned reveal images.
    /// </summary>
    public StoryDiagnosticPanelSnapshot BuildIneligible(string detail)
    {
        return new StoryDiagnosticPanelSnapshot
        {
            ReadinessTitle = "Timing diagnostics are waiting for valid NLRS inputs",
            ReadinessDetail = string.IsNullOrWhiteSpace(detail)
                ? "Beat Markers, Metamorphosis, narration duration, and valid start/mid images are still required."
                : detail,
            ReadinessBadgeText = "Setup needed",
            ReadinessAccentBrush = "#FFFFD27A",
            NextBestActionTitle = "What to do first",
            NextBestActionText = "Turn Beat Markers on, keep Metamorphosis enabled, generate narration, then re-open the preview inspector.",
            CountsText = "Setup gate • no timing verdict yet",
            BlocksRender = false
        };
    }

    public StoryDiagnosticPanelSnapshot Build(
        StoryRevealSessionState session,
        StoryTimingQualityReport report,
        double currentSeconds)
    {
        if (session is null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        if (report is null)
        {
            throw new ArgumentNullException(nameof(report));
        }

        var actions = _actionPlanner.BuildActions(report);

        // Ordered like the action cards except for the final tie-break, which prefers warnings
        // closest to currentSeconds. A warning without AtSeconds measures 0 from currentSeconds
        // and so leads its tier. Example: at currentSeconds 5, equal warnings at 4s and 9s sort 4s
        // first (distance 1 before 4).
        var issues = report.Warnings
            .OrderByDescending(w => w.BlocksRender)
            .ThenByDescending(w => w.SeverityScore)
            .ThenBy(w => Math.Abs((w.AtSeconds ?? currentSeconds) - currentSeconds))
            .Select(MapIssue)
            .ToList();

        // The planner always returns at least one card, so this is either the top-ranked card or
        // the ready placeholder.
        var primaryAction = actions.FirstOrDefault();
        int blockingCount = report.BlockingCount;
        int warningCount = report.WarningCount;
        // A score of 0 or less means no truth data, which turns off both truth gates below.
        var hasGmadTruth = session.GmadCreatorTruthScore > 0;
        // The score counts as guarded when it is under 80 or any hard-cap reason is present.
        // Example: score 65 with no reason is guarded but not blocked, giving the badge "Truth
        // guarded" unless the report itself blocks.
        var gmadCappedScore = hasGmadTruth && (session.GmadCreatorTruthScore < 80d || !string.IsNullOrWhiteSpace(session.GmadTruthHardCapReason));
        // Truth blocks render when the score is under 50 or the reason mentions executor, target
        // or parity in any case. Either condition also makes the score guarded, so truth blocking
        // always implies guarded.
        var truthBlocksRender = hasGmadTruth && (session.GmadCreatorTruthScore < 50d || session.GmadTruthHardCapReason.IndexOf("executor", StringComparison.OrdinalIgnoreCase) >= 0
            || session.GmadTruthHardCapReason.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0
            || session.GmadTruthHardCapReason.IndexOf("parity", StringComparison.OrdinalIgnoreCase) >= 0);

        // Precedence runs report block, then truth block, guarded, any warning, and finally ready.
        // Example: a clean report with score 45 shows "Truth blocked".
        var readinessBadgeText = report.BlocksRender
            ? "Render blocked"
            : truthBlocksRender
                ? "Truth blocked"
                : gmadCappedScore
                    ? "Truth guarded"
                    : warningCount > 0
                        ? "Render warned"
                        : "Render ready";

        // Both kinds of block share one accent, the same string the Blocking severity maps to in
        // MapIssue.
        var readinessAccentBrush = report.BlocksRender || truthBlocksRender
            ? "#FFFF8A8A"
            : (gmadCappedScore || warningCount > 0 ? "#FFFFD27A" : "#FF7FE0B4");

        // Because truth blocking implies guarded, a truth-blocked but timing-clean story gets the
        // guarded title. When guarded, the detail appends the GMAD truth summary and the next
        // action prefers the hard-cap reason over the top card. CountsText includes the
        // placeholder card, so zero warnings reads "1 action card(s)".
        var snapshot = new StoryDiagnosticPanelSnapshot
        {
            ReadinessTitle = report.BlocksRender
                ? report.RenderReadinessText
                : gmadCappedScore
                    ? "Timing may be clean, but creator truth is still guarded"
                    : report.RenderReadinessText,
            ReadinessDetail = gmadCappedScore
                ? $"{report.Summary} GMAD truth: {session.GmadTruthSummary}"
                : (string.IsNullOrWhiteSpace(report.Summary) ? session.ActivationSummary : report.Summary),
            ReadinessBadgeText = readinessBadgeText,
            ReadinessAccentBrush = readinessAccentBrush,
            NextBestActionTitle = "Next best action",
            NextBestActionText = !gmadCappedScore
                ? (primaryAction?.ActionText ?? "No urgent timing action is pending.")
                : (!string.IsNullOrWhiteSpace(session.GmadTruthHardCapReason)
                    ? session.GmadTruthHardCapReason
                    : primaryAction?.ActionText ?? "Resolve the weakest GMAD capability gate before calling the plan ready."),
            CountsText = $"{blockingCount} blocking • {warningCount} warnings • {actions.Count} action card(s) • Truth {session.GmadCreatorTruthScore:0.0}",
            BlocksRender = report.BlocksRender || truthBlocksRender,
            Issues = issues,
            Actions = actions
        };

        // IsReadOnly is the exact negation of IsActionable, so a null or unrecognized UI state
        // reads as read-only. The null-conditional IndexOf checks make a null state or summary
        // count as neither ambient nor blocked. This snapshot reuses the readiness accent computed
        // above.
        var gmadSnapshot = new GmadReadinessSnapshot
        {
            HasStory = true,
            HasSnapshot = session.GmadPlanSnapshot is not null,
            IsActionable = string.Equals(session.GmadUiState, "Actionable", StringComparison.OrdinalIgnoreCase),
            IsReadOnly = !string.Equals(session.GmadUiState, "Actionable", StringComparison.OrdinalIgnoreCase),
            IsAmbientOnly = session.GmadUiState?.IndexOf("ambient", StringComparison.OrdinalIgnoreCase) >= 0,
            BlocksRender = session.GmadUiState?.IndexOf("blocked", StringComparison.OrdinalIgnoreCase) >= 0
                || session.GmadReadinessSummary?.IndexOf("Timing veto", StringComparison.OrdinalIgnoreCase) >= 0,
            BadgeText = string.IsNullOrWhiteSpace(session.GmadUiState) ? "Waiting" : session.GmadUiState,
            AccentBrush = readinessAccentBrush,
            SummaryText = session.GmadSummary,
            DetailText = session.GmadReadinessSummary,
            NextActionText = primaryAction?.ActionText ?? "Inspect the GMAD note and correct the most visible mismatch first.",
            RenderProofText = session.GmadRenderProofSummary,
            TruthScore = new GmadTruthScoreSnapshot
            {
                FinalScore = session.GmadCreatorTruthScore,
                Summary = session.GmadTruthSummary,
                HardCapReason = session.GmadTruthHardCapReason,
                CapabilitySummary = session.GmadCapabilitySummary,
                IsHardCapped = !string.IsNullOrWhiteSpace(session.GmadTruthHardCapReason)
            }
        };

        return GmadDiagnosticPanelMerger.Apply(snapshot, gmadSnapshot);
    }

    /// <summary>
    /// SeverityText reads "Blocking" whenever the warning blocks render, but AccentBrush follows
    /// Severity alone, so the two can disagree. TimeText uses one decimal, so 12.34 becomes
    /// "12.3s", and untimed warnings show "Timeline".
    /// </summary>
    private static StoryDiagnosticIssueItem MapIssue(StoryTimingWarning warning)
    {
        return new StoryDiagnosticIssueItem
        {
            Title = string.IsNullOrWhiteSpace(warning.Title) ? warning.Code : warning.Title,
            SeverityText = warning.BlocksRender ? "Blocking" : warning.Severity.ToString(),
            CategoryText = string.IsNullOrWhiteSpace(warning.Category) ? "Timing" : warning.Category,
            Message = warning.Message,
            RiskSummary = string.IsNullOrWhiteSpace(warning.RiskSummary) ? warning.Message : warning.RiskSummary,
            WhyItMatters = string.IsNullOrWhiteSpace(warning.WhyItMatters) ? warning.Message : warning.WhyItMatters,
            SuggestedFix = string.IsNullOrWhiteSpace(warning.SuggestedFix) ? "Inspect the reveal plan and adjust the nearest transition." : warning.SuggestedFix,
            EvidenceText = string.IsNullOrWhiteSpace(warning.EvidenceText) ? "No extra evidence recorded." : warning.EvidenceText,
            TimeText = warning.AtSeconds.HasValue ? $"{warning.AtSeconds.Value:0.0}s" : "Timeline",
            AccentBrush = warning.Severity switch
            {
                StoryDiagnosticSeverity.Blocking => "#FFFF8A8A",
                StoryDiagnosticSeverity.Warning => "#FFFFD27A",
                StoryDiagnosticSeverity.Advisory => "#FF7FD7FF",
                _ => "#FF7FE0B4"
            },
            BlocksRender = warning.BlocksRender
        };
    }
}
