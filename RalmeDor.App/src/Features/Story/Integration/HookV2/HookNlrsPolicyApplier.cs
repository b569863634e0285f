/*
 * Adjusts a story's narration timeline, its image reveal tracks and its timing quality report to
 * follow a hook contract snapshot, changing each object in place. Every public method returns
 * without changes when an argument is null or the snapshot is not available. ApplyTimelineHints
 * works out the build, reveal and payoff boundaries and writes them back to the timeline and its
 * zones. ApplyRevealHints reads the timeline's PayoffStartSeconds, so calling it after
 * ApplyTimelineHints makes it use the adjusted payoff start. ApplyQualityHints appends hook
 * warnings, score deductions, summary text and a next action to the report.
 */
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.App.Features.Story.Timing;

namespace RalmeDor.App.Features.Story.Integration.HookV2;

public static class HookNlrsPolicyApplier
{
    public static void ApplyTimelineHints(StoryNarrationTimeline timeline, HookNlrsContractSnapshot snapshot, double totalDurationSeconds)
    {
        if (timeline is null || snapshot is null || !snapshot.IsAvailable)
        {
            return;
        }

        // The local revealStart becomes the start of the Build zone. The value passed to
        // ResolveZoneEnd is min(total, max(1.65, 18% of total)): for a 20 s story that is 3.6, and
        // for a 5 s story it is 1.65.
        double revealStart = timeline.ResolveZoneEnd(StoryZoneType.Hook, Math.Min(totalDurationSeconds, Math.Max(1.65, totalDurationSeconds * 0.18)));

        // The immediate-impact rules use Math.Min, so they can only move revealStart earlier. With
        // a valid impact window the candidate is the impact end, but never below 0.72, so an
        // impact ending at 0.5 gives 0.72.
        if (snapshot.RequireImmediateHookImpact)
        {
            if (snapshot.HookImpactEndSeconds > snapshot.HookImpactStartSeconds)
            {
                revealStart = Math.Min(revealStart, Math.Max(0.72, snapshot.HookImpactEndSeconds));
            }
            else
            {
                // Without a usable impact window the candidate is 10% of the total with a floor of
                // 0.95, so 20 s gives 2.0.
                revealStart = Math.Min(revealStart, Math.Max(0.95, totalDurationSeconds * 0.10));
            }
        }

        if (snapshot.OceanThreatTheme)
        {
            // The ocean theme also only moves revealStart earlier: for 20 s the candidate is
            // max(1.45, 2.8) = 2.8.
            revealStart = Math.Min(revealStart, Math.Max(1.45, totalDurationSeconds * 0.14));
        }

        // revealEnd is what gets written to timeline.RevealStartSeconds, and it ends the Build
        // zone. Defaults for 20 s with no existing value: revealEnd = max(revealStart + 0.6, 11.6)
        // = 11.6 and payoffStart = max(12.55, 16) = 16.
        double revealEnd = timeline.RevealStartSeconds ?? Math.Max(revealStart + 0.6, totalDurationSeconds * 0.58);
        double payoffStart = timeline.PayoffStartSeconds ?? Math.Max(revealEnd + 0.95, totalDurationSeconds * 0.80);

        // The infernal and ocean branches search the same two kinds; any other story searches the
        // flicker, door/window, step and threshold kinds.
        HookNlrsEventHint? primary = snapshot.InfernalTransformationTheme
            ? snapshot.FindPrimary(HookNlrsEventKind.ThresholdPressure, HookNlrsEventKind.PayoffHandoff)
            : snapshot.OceanThreatTheme
                ? snapshot.FindPrimary(HookNlrsEventKind.ThresholdPressure, HookNlrsEventKind.PayoffHandoff)
                : snapshot.FindPrimary(HookNlrsEventKind.LightFlicker, HookNlrsEventKind.DoorWindowOpen, HookNlrsEventKind.StepOrLean, HookNlrsEventKind.ThresholdPressure);
        if (primary is not null)
        {
            // The reveal is placed a lead time before the event: 0.42 s for a door or window, 0.70
            // s otherwise. It is kept between revealStart + 0.35 and max(revealStart + 0.65,
            // payoffStart - 0.55). Example: a flicker at 8 with revealStart 3.6 and payoff 16
            // gives 7.3, which lies inside [3.95, 15.45].
            double earlyRevealFloor = Clamp(primary.StartSeconds - (primary.Kind == HookNlrsEventKind.DoorWindowOpen ? 0.42 : 0.70), revealStart + 0.35, Math.Max(revealStart + 0.65, payoffStart - 0.55));
            // The primary event can only pull the reveal earlier, never push it later.
            revealEnd = Math.Min(revealEnd, earlyRevealFloor);
        }

        HookNlrsEventHint? final = snapshot.FindPrimary(HookNlrsEventKind.PayoffHandoff);
        if (final is not null)
        {
            // The handoff start is kept at least 0.7 s after revealEnd and no later than total -
            // 0.2, unless that upper bound falls below revealEnd + 0.9.
            double finalFloor = Clamp(final.StartSeconds, revealEnd + 0.7, Math.Max(revealEnd + 0.9, totalDurationSeconds - 0.20));
            // Both branches only move payoffStart later and cap it near the end of the story.
            // Example: handoff at 17 in a 20 s story gives 17, or 17.1 under risk.
            if (snapshot.EarlyRevealRisk || snapshot.ProtectPayoffAggressively)
            {
                payoffStart = Math.Max(payoffStart, Math.Min(totalDurationSeconds - 0.12, finalFloor + 0.10));
            }
            else
            {
                payoffStart = Math.Max(payoffStart, Math.Min(finalFloor, totalDurationSeconds - 0.12));
            }
        }

        // The ignition rule needs a non-empty pre-payoff window and keeps the payoff at least 0.12
        // s after that window ends, capped at total - 0.10.
        if (snapshot.RequirePrePayoffIgnition && snapshot.PrePayoffEndSeconds > snapshot.PrePayoffStartSeconds)
        {
            payoffStart = Math.Max(payoffStart, Math.Min(totalDurationSeconds - 0.10, snapshot.PrePayoffEndSeconds + 0.12));
        }

        // This step keeps a 0.45 s gap before the payoff. The gap holds only while payoffStart -
        // 0.45 is at least revealStart + 0.35, because revealEnd is never pulled below that floor.
        if (revealEnd > payoffStart - 0.45)
        {
            revealEnd = Math.Max(revealStart + 0.35, payoffStart - 0.45);
        }

        timeline.RevealStartSeconds = revealEnd;
        timeline.PayoffStartSeconds = payoffStart;
        // A CTA that starts before the payoff is moved to the payoff start, so the Payoff zone
        // below never ends before it begins.
        if (timeline.CtaStartSeconds.HasValue && timeline.CtaStartSeconds.Value < payoffStart)
        {
            timeline.CtaStartSeconds = payoffStart;
        }

        // The zones are chained so each one ends where the next begins: Build, then Reveal, then
        // Payoff up to the CTA or the story end. The Hook zone is left as it is.
        SyncZoneWindow(timeline, StoryZoneType.Build, revealStart, revealEnd);
        SyncZoneWindow(timeline, StoryZoneType.Reveal, revealEnd, payoffStart);
        SyncZoneWindow(timeline, StoryZoneType.Payoff, payoffStart, timeline.CtaStartSeconds ?? totalDurationSeconds);
        if (timeline.CtaStartSeconds.HasValue)
        {
            SyncZoneWindow(timeline, StoryZoneType.Cta, timeline.CtaStartSeconds.Value, totalDurationSeconds);
        }
    }

    public static void ApplyRevealHints(RevealPlan plan, StoryNarrationTimeline timeline, HookNlrsContractSnapshot snapshot, double totalDurationSeconds)
    {
        if (plan is null || timeline is null || snapshot is null || !snapshot.IsAvailable)
        {
            return;
        }

        // Track 1 gets the dominance extension and the forward-only pass; track 2 gets the payoff
        // clamps. Either one may be missing.
        ImageRevealTrack? trackA = plan.GetTrack(1);
        ImageRevealTrack? trackB = plan.GetTrack(2);

        if (trackA is null && trackB is null)
        {
            return;
        }

        // This uses the same event selection as ApplyTimelineHints, so both methods react to the
        // same primary event.
        HookNlrsEventHint? actionEvent = snapshot.InfernalTransformationTheme
            ? snapshot.FindPrimary(HookNlrsEventKind.ThresholdPressure, HookNlrsEventKind.PayoffHandoff)
            : snapshot.OceanThreatTheme
                ? snapshot.FindPrimary(HookNlrsEventKind.ThresholdPressure, HookNlrsEventKind.PayoffHandoff)
                : snapshot.FindPrimary(HookNlrsEventKind.LightFlicker, HookNlrsEventKind.DoorWindowOpen, HookNlrsEventKind.StepOrLean, HookNlrsEventKind.ThresholdPressure);

        // When the timeline has no payoff start, the default is max(78% of total, total - 0.8).
        // For 20 s that gives max(15.6, 19.2) = 19.2.
        double payoffProtectFrom = timeline.PayoffStartSeconds ?? Math.Max(totalDurationSeconds * 0.78, totalDurationSeconds - 0.80);
        if (actionEvent is not null)
        {
            // The action end can move the protection boundary earlier by at most 0.25 s and never
            // later. Example: a boundary of 17 with the action ending at 8 gives max(8, 16.75) =
            // 16.75.
            payoffProtectFrom = Math.Max(Math.Min(payoffProtectFrom, actionEvent.EndSeconds), payoffProtectFrom - 0.25);
        }

        if (trackA is not null)
        {
            if (actionEvent is not null)
            {
                ExtendMiddleDominance(trackA, actionEvent.EndSeconds);
            }

            if (snapshot.RequireMidEscalationLadder)
            {
                // The later of the pre-payoff start and the second escalation end is used. The
                // 0.05 guard skips the extension when both are zero or unset.
                double stage3Tail = snapshot.PrePayoffStartSeconds > snapshot.MidEscalation2EndSeconds
                    ? snapshot.PrePayoffStartSeconds
                    : snapshot.MidEscalation2EndSeconds;
                if (stage3Tail > 0.05)
                {
                    ExtendMiddleDominance(trackA, stage3Tail);
                }
            }

            if (snapshot.RequireMonotonicReveal)
            {
                EnforceForwardOnlyVisibility(trackA);
            }
        }

        if (trackB is not null)
        {
            // Only windows that start before payoffProtectFrom are changed.
            ClampPayoffWindows(trackB, snapshot, payoffProtectFrom);
        }
    }

    public static void ApplyQualityHints(StoryTimingQualityReport report, HookNlrsContractSnapshot snapshot)
    {
        if (report is null || snapshot is null || !snapshot.IsAvailable)
        {
            return;
        }

        // When authority is locked, the report only gets the summary and a recount. No warnings
        // are added and no score is deducted.
        if (snapshot.HookAuthorityLocked)
        {
            string authoritySummary = snapshot.BuildSummary();
            report.Summary = string.IsNullOrWhiteSpace(report.Summary)
                ? authoritySummary
                : report.Summary + " | " + authoritySummary;

            // The next action is overwritten only when it is empty or contains the generic phrase
            // or "read-only", ignoring case. Any other advice is kept.
            if (string.IsNullOrWhiteSpace(report.NextBestAction)
                || report.NextBestAction.IndexOf("No urgent timing correction is required", StringComparison.OrdinalIgnoreCase) >= 0
                || report.NextBestAction.IndexOf("read-only", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                report.NextBestAction = "Hook Authority is locked. NLRS followed Hook-owned timing and reveal guidance without reinterpretation.";
            }

            // With a null warning list both counts become 0, so the report cannot block.
            report.WarningCount = report.Warnings?.Count(w => !w.BlocksRender) ?? 0;
            report.BlockingCount = report.Warnings?.Count(w => w.BlocksRender) ?? 0;
            report.HasBlockingIssues = report.BlockingCount > 0;
            report.BlocksRender = report.HasBlockingIssues;
            return;
        }

        // AddWarning appends to this list, so it must exist before the first flag check.
        report.Warnings ??= new List<StoryTimingWarning>();
        if (snapshot.LowDecisiveness)
        {
            AddWarning(report,
                "NLRS_HOOK_LOW_DECISIVENESS",
                "Hook V2 is not decisive yet.",
                "The hook analysis found competing readings. NLRS stayed conservative to avoid overcommitting early reveal ownership.",
                "Refine the hook text or let the creator confirm the intended reading before expecting aggressive auto-timing.",
                StoryDiagnosticSeverity.Advisory,
                0.18);
            // Each flag lowers the score with a floor of 0. The deduction also runs when
            // AddWarning skips a code already present, so a repeated call lowers the score again.
            // Example: all six flags from 100 give 100 - 4 - 5 - 6 - 2 - 6 - 2 = 75.
            report.TimingQualityScore = Math.Max(0, report.TimingQualityScore - 4);
        }

        if (snapshot.HasCompetingPromises)
        {
            AddWarning(report,
                "NLRS_HOOK_COMPETING_PROMISES",
                "Hook V2 found competing promises.",
                "The story hints at multiple visual promises. NLRS is protecting payoff timing instead of picking a random reveal winner.",
                "Reduce conflicting story signals or lock the intended action family once the hook reading is correct.",
                StoryDiagnosticSeverity.Warning,
                0.26);
            report.TimingQualityScore = Math.Max(0, report.TimingQualityScore - 5);
        }

        if (snapshot.EarlyRevealRisk || snapshot.ProtectPayoffAggressively)
        {
            AddWarning(report,
                "NLRS_HOOK_EARLY_REVEAL_RISK",
                "Hook V2 predicts early reveal risk.",
                "The hook contract indicates that payoff should stay protected longer. NLRS tightened payoff unlock behavior.",
                "Keep the middle image dominant until the narrative event actually lands.",
                StoryDiagnosticSeverity.Warning,
                0.28);
            report.TimingQualityScore = Math.Max(0, report.TimingQualityScore - 6);
        }

        if (snapshot.WeakTargetEvidence)
        {
            AddWarning(report,
                "NLRS_HOOK_WEAK_TARGET_EVIDENCE",
                "Hook V2 target evidence is weak.",
                "The story reading is plausible, but the target evidence is not strong enough to justify an aggressive reveal assumption.",
                "Improve target clarity or let GMAD stay conservative until detection can support the action.",
                StoryDiagnosticSeverity.Advisory,
                0.16);
            report.TimingQualityScore = Math.Max(0, report.TimingQualityScore - 2);
        }

        if (snapshot.OceanThreatTheme)
        {
            AddWarning(report,
                "NLRS_OCEAN_THREAT_HOOK",
                "Ocean-scale threat needs a stronger visual hook.",
                "This story reads as an ocean threat. The first seconds need a pressure/impact opener, and the reveal chain must stay forward-only once image B starts winning.",
                "Use an immediate hull-impact opener, keep image B dominant after handoff, and do not allow the reveal to slide back to image A.",
                StoryDiagnosticSeverity.Warning,
                0.30);
            report.TimingQualityScore = Math.Max(0, report.TimingQualityScore - 6);
        }

        if (snapshot.RequireMidEscalationLadder || snapshot.RequirePrePayoffIgnition)
        {
            AddWarning(report,
                "NLRS_STAGED_REVEAL_REQUIRED",
                "This story needs staged reveal windows.",
                "Hook V2 expects the middle image to escalate in steps and the final payoff to get a short ignition window before the last handoff.",
                "Split the middle ownership into readable escalation steps and reserve a short pre-payoff ignition before image C takes over.",
                StoryDiagnosticSeverity.Advisory,
                0.18);
            report.TimingQualityScore = Math.Max(0, report.TimingQualityScore - 2);
        }

        // Warnings added here never block, so BlockingCount reflects only warnings that were
        // already in the report.
        report.WarningCount = report.Warnings.Count(w => !w.BlocksRender);
        report.BlockingCount = report.Warnings.Count(w => w.BlocksRender);
        report.HasBlockingIssues = report.BlockingCount > 0;
        report.BlocksRender = report.HasBlockingIssues;

        string summary = snapshot.BuildSummary();
        report.Summary = string.IsNullOrWhiteSpace(report.Summary) ? summary : report.Summary + " | " + summary;

        // Unlike the locked branch, a "read-only" next action counts as advice and is kept here.
        bool previousNextActionWasGenericClean = string.IsNullOrWhiteSpace(report.NextBestAction)
            || report.NextBestAction.IndexOf("No urgent timing correction is required", StringComparison.OrdinalIgnoreCase) >= 0;

        // The ocean advice takes precedence, so the low-decisiveness text is used only for
        // non-ocean stories.
        if (snapshot.OceanThreatTheme)
        {
            if (previousNextActionWasGenericClean)
            {
                report.NextBestAction = "Strengthen the opening impact, stage image B in escalating readable steps, force a forward-only reveal after the first handoff, and add a short ignition window before image C takes over.";
            }
        }
        else if (snapshot.LowDecisiveness && previousNextActionWasGenericClean)
        {
            report.NextBestAction = "Confirm the intended Hook V2 reading before forcing a stronger reveal policy.";
        }
    }

    /// <summary>
    /// The method picks the earliest-starting Dominant or Partial window that ends no more than 1.5
    /// s before the action end. It only lengthens that window, never shortens it. Example: with the
    /// action ending at 8, a window ending at 7 qualifies and is stretched to 8, while one ending
    /// at 6.0 is skipped.
    /// </summary>
    private static void ExtendMiddleDominance(ImageRevealTrack trackB, double actionEndSeconds)
    {
        RevealWindow? keyWindow = trackB.Windows
            .Where(x => x.State is RevealState.Dominant or RevealState.Partial)
            .OrderBy(x => x.StartSeconds)
            .FirstOrDefault(x => x.EndSeconds >= actionEndSeconds - 1.5);

        if (keyWindow is null)
        {
            return;
        }

        if (keyWindow.EndSeconds < actionEndSeconds)
        {
            keyWindow.EndSeconds = actionEndSeconds;
            keyWindow.Note = "Hook V2 kept the middle image dominant until the local narrative action finished.";
        }
    }

    /// <summary>
    /// Windows are walked in start order. Every Partial, Dominant or Full window gets a visibility
    /// floor of 0.58. After the first of them, later Hinted windows become Partial with at least
    /// 0.58, and later Hidden windows become Partial with at least 0.52. Windows before the first
    /// visible one, and states outside these five, are left unchanged.
    /// </summary>
    private static void EnforceForwardOnlyVisibility(ImageRevealTrack track)
    {
        bool seenVisibleMiddleState = false;
        foreach (RevealWindow window in track.Windows.OrderBy(x => x.StartSeconds))
        {
            if (window.State is RevealState.Partial or RevealState.Dominant or RevealState.Full)
            {
                seenVisibleMiddleState = true;
                if (window.MaxVisibilityPercent < 0.58)
                {
                    window.MaxVisibilityPercent = 0.58;
                }
                continue;
            }

            if (!seenVisibleMiddleState)
            {
                continue;
            }

            if (window.State == RevealState.Hinted)
            {
                window.State = RevealState.Partial;
                window.MaxVisibilityPercent = Math.Max(window.MaxVisibilityPercent, 0.58);
                window.Note = "Hook V2 upgraded post-handoff hinted visibility to a forward-only partial reveal.";
            }
            else if (window.State == RevealState.Hidden)
            {
                window.State = RevealState.Partial;
                window.MaxVisibilityPercent = Math.Max(window.MaxVisibilityPercent, 0.52);
                window.Note = "Hook V2 prevented the middle image from falling back to hidden after handoff.";
            }
        }
    }

    /// <summary>
    /// Every window that starts before protectUntil is locked. The caps use Math.Min, so they only
    /// lower visibility. Full windows are downgraded to Partial at most 0.28, or 0.22 for ocean
    /// stories. Partial windows are capped at 0.34, or 0.24 under risk, with ocean capping at 0.20.
    /// Hinted windows are capped at 0.14, or 0.08 with weak payoff evidence or ocean.
    /// </summary>
    private static void ClampPayoffWindows(ImageRevealTrack trackC, HookNlrsContractSnapshot snapshot, double protectUntil)
    {
        foreach (RevealWindow window in trackC.Windows)
        {
            if (window.StartSeconds >= protectUntil)
            {
                continue;
            }

            window.NarrativeLocked = true;
            if (window.State == RevealState.Full)
            {
                window.State = RevealState.Partial;
                window.MaxVisibilityPercent = Math.Min(window.MaxVisibilityPercent, snapshot.OceanThreatTheme ? 0.22 : 0.28);
                window.Note = "Hook V2 downgraded premature payoff visibility.";
            }
            else if (window.State == RevealState.Partial)
            {
                double preStageCap = snapshot.EarlyRevealRisk || snapshot.ProtectPayoffAggressively ? 0.24 : 0.34;
                if (snapshot.OceanThreatTheme)
                {
                    preStageCap = Math.Min(preStageCap, 0.20);
                }

                window.MaxVisibilityPercent = Math.Min(window.MaxVisibilityPercent, preStageCap);
                window.Note = "Hook V2 clamped pre-payoff visibility.";
            }
            else if (window.State == RevealState.Hinted)
            {
                double hintCap = snapshot.WeakPayoffEvidence ? 0.08 : 0.14;
                if (snapshot.OceanThreatTheme)
                {
                    hintCap = Math.Min(hintCap, 0.08);
                }

                window.MaxVisibilityPercent = Math.Min(window.MaxVisibilityPercent, hintCap);
                window.Note = "Hook V2 kept the payoff as a hint only.";
            }
        }
    }

    /// <summary>
    /// A missing zone is skipped. The end is kept at least 0.05 s after the start, so a zone never
    /// has zero or negative length.
    /// </summary>
    private static void SyncZoneWindow(StoryNarrationTimeline timeline, StoryZoneType type, double start, double end)
    {
        NarrationZone? zone = timeline.FindZone(type);
        if (zone is null)
        {
            return;
        }

        zone.StartSeconds = start;
        zone.EndSeconds = Math.Max(start + 0.05, end);
    }

    /// <summary>
    /// A warning whose code the report already holds is not added again. Added warnings never block
    /// rendering, and RiskSummary repeats the message.
    /// </summary>
    private static void AddWarning(StoryTimingQualityReport report, string code, string title, string message, string fix, StoryDiagnosticSeverity severity, double severityScore)
    {
        if (report.Find(code) is not null)
        {
            return;
        }

        report.Warnings.Add(new StoryTimingWarning
        {
            Code = code,
            Title = title,
            Category = "Hook V2 / NLRS",
            Message = message,
            RiskSummary = message,
            WhyItMatters = "If Hook V2 uncertainty is ignored, NLRS can look clean while still feeding a weak reveal structure to the render chain.",
            SuggestedFix = fix,
            Owner = "NLRS",
            Severity = severity,
            SeverityScore = severityScore,
            BlocksRender = false
        });
    }

    /// <summary>
    /// Math.Clamp throws when min exceeds max. Here max collapses to min in that case, so the
    /// result is min.
    /// </summary>
    private static double Clamp(double value, double min, double max)
    {
        if (max < min)
        {
            max = min;
        }

        return Math.Clamp(value, min, max);
    }
}
