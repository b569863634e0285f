/*
 * Turns a timing report's warnings into ordered action cards for the creator. Each warning becomes
 * one card: its kind comes from the warning code, its accent from the severity, and any blank text
 * falls back to fixed defaults. Cards follow the same ordering the coach uses, so the first card
 * is the highest-ranked fix. An empty report still yields a single ready card, and the panel
 * builder relies on that card for its primary action.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalmeDor.App.Features.Story.Diagnostics;

public sealed class StoryDiagnosticActionPlanner
{
    public List<StoryDiagnosticActionItem> BuildActions(StoryTimingQualityReport report)
    {
        if (report is null)
        {
            throw new ArgumentNullException(nameof(report));
        }

        var actions = new List<StoryDiagnosticActionItem>();

        // Descending on a bool puts render-blocking warnings first, then higher SeverityScore
        // comes first. Ties go to the earlier AtSeconds, and a missing time counts as 0, so
        // untimed warnings lead their tier.
        foreach (var warning in report.Warnings
                     .OrderByDescending(w => w.BlocksRender)
                     .ThenByDescending(w => w.SeverityScore)
                     .ThenBy(w => w.AtSeconds.GetValueOrDefault()))
        {
            actions.Add(Map(warning));
        }

        // Guarantees a non-empty result: with zero warnings the list holds exactly one card, with
        // kind None.
        if (actions.Count == 0)
        {
            actions.Add(new StoryDiagnosticActionItem
            {
                Kind = StoryDiagnosticActionKind.None,
                PriorityText = "Ready",
                Title = "No urgent timing correction needed",
                ActionText = "Preview the short and validate that the payoff lands where the voice expects it.",
                WhyText = "The active NLRS plan cleared the current timing gates.",
                OwnerText = "Creator",
                AccentBrush = "#FF7FE0B4",
                BlocksRender = false
            });
        }

        return actions;
    }

    private static StoryDiagnosticActionItem Map(StoryTimingWarning warning)
    {
        // PriorityText compares the severity enum with >=, so any severity ranked at or above
        // Warning reads "Do next". BlocksRender overrides severity entirely.
        return new StoryDiagnosticActionItem
        {
            Kind = ResolveKind(warning),
            PriorityText = warning.BlocksRender ? "Do first" : warning.Severity >= StoryDiagnosticSeverity.Warning ? "Do next" : "Optional",
            Title = string.IsNullOrWhiteSpace(warning.Title) ? warning.Code : warning.Title,
            ActionText = string.IsNullOrWhiteSpace(warning.SuggestedFix) ? "Inspect the reveal plan and adjust the nearest transition." : warning.SuggestedFix,
            WhyText = string.IsNullOrWhiteSpace(warning.WhyItMatters) ? warning.Message : warning.WhyItMatters,
            OwnerText = string.IsNullOrWhiteSpace(warning.Owner) ? "Story setup" : warning.Owner,
            AccentBrush = ResolveAccent(warning),
            BlocksRender = warning.BlocksRender
        };
    }

    private static StoryDiagnosticActionKind ResolveKind(StoryTimingWarning warning)
    {
        // Codes not listed here fall through to ReduceEffectAggression, including any the visual
        // matcher emits beyond the three shown. Both visual duplicate codes map to ReplaceImage.
        return warning.Code switch
        {
            "EARLY_PAYOFF_LEAK" => StoryDiagnosticActionKind.DelayUnlock,
            "WEAK_OPENING" => StoryDiagnosticActionKind.DelayReveal,
            "COMPRESSED_MIDDLE" => StoryDiagnosticActionKind.ExtendWindow,
            "CTA_DRIFT" => StoryDiagnosticActionKind.ShortenNarration,
            "VISUAL_PAYOFF_MISSING" => StoryDiagnosticActionKind.ValidateAssets,
            "VISUAL_MID_END_DUPLICATE" => StoryDiagnosticActionKind.ReplaceImage,
            "VISUAL_HOOK_PAYOFF_DUPLICATE" => StoryDiagnosticActionKind.ReplaceImage,
            "PAYOFF_CLARITY_WEAK" => StoryDiagnosticActionKind.RewritePayoff,
            _ => StoryDiagnosticActionKind.ReduceEffectAggression
        };
    }

    private static string ResolveAccent(StoryTimingWarning warning)
    {
        // Unknown severities get the same accent as the ready placeholder card.
        return warning.Severity switch
        {
            StoryDiagnosticSeverity.Blocking => "#FFFF8A8A",
            StoryDiagnosticSeverity.Warning => "#FFFFD27A",
            StoryDiagnosticSeverity.Advisory => "#FF7FD7FF",
            _ => "#FF7FE0B4"
        };
    }
}
