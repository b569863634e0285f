/*
 * Inspects a story's adaptive media units and returns visual-asset warnings for the timeline. It
 * resolves the anchor paths of the first, middle and last units. If the last anchor is blank or
 * absent on disk, it returns a single blocking warning and stops there. Otherwise it compares the
 * middle anchor and the first anchor with the last one, and each match adds a non-blocking
 * warning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using RalmeDor.App.Features.Story.Detection;
using RalmeDor.App.Features.Story.Preview;
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Detection;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Diagnostics;

public sealed class VisualNarrativeMatcher
{
    public IReadOnlyList<StoryTimingWarning> Evaluate(
        VideoStoryCardData story,
        StoryNarrationTimeline timeline,
        RevealPlan plan)
    {
        var warnings = new List<StoryTimingWarning>();
        var units = story.GetPreferredAdaptiveStoryMediaUnits(includeMotionPlayableAssets: true);
        var firstAnchor = units.ElementAtOrDefault(0)?.ResolveVisualAnchorPath();
        // Integer division rounds down here, so 4 units use index 1 and 5 units use index 2.
        var middleAnchor = units.Count == 0 ? null : units.ElementAtOrDefault(Math.Max(0, (units.Count - 1) / 2))?.ResolveVisualAnchorPath();
        // With no units the final anchor is null, which triggers the missing-payoff warning. With
        // exactly one unit, all three anchors come from the same unit, so both duplicate warnings
        // fire.
        var finalAnchor = units.ElementAtOrDefault(Math.Max(0, units.Count - 1))?.ResolveVisualAnchorPath();

        // Only the final anchor is checked for existence on disk. The first and middle anchors are
        // only compared as paths.
        if (string.IsNullOrWhiteSpace(finalAnchor) || !File.Exists(finalAnchor))
        {
            warnings.Add(new StoryTimingWarning
            {
                Code = "VISUAL_PAYOFF_MISSING",
                Title = "Payoff node missing",
                Category = "Assets",
                Message = "The adaptive story sequence has no valid payoff node, so the payoff cannot be visually earned.",
                RiskSummary = "The story reaches payoff without a valid final story node.",
                WhyItMatters = "The spoken climax cannot be supported visually, so the short feels broken instead of deliberate.",
                SuggestedFix = "Ensure the Story card contains a valid final payoff media unit with a usable visual anchor.",
                EvidenceText = "The adaptive story sequence does not contain a valid final visual anchor path.",
                Owner = "Final story node",
                Severity = StoryDiagnosticSeverity.Blocking,
                SeverityScore = 0.95,
                BlocksRender = true,
                AtSeconds = timeline.PayoffStartSeconds
            });
            // The early return skips the duplicate checks, so a missing payoff always yields
            // exactly this one warning.
            return warnings;
        }

        // Path.GetFullPath turns relative and absolute spellings into one form, and the comparison
        // ignores case, so "a/B.png" and "A/b.png" under the same working directory match.
        if (!string.IsNullOrWhiteSpace(middleAnchor)
            && !string.IsNullOrWhiteSpace(finalAnchor)
            && string.Equals(Path.GetFullPath(middleAnchor), Path.GetFullPath(finalAnchor), StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(new StoryTimingWarning
            {
                Code = "VISUAL_MID_END_DUPLICATE",
                Title = "Middle and payoff asset are identical",
                Category = "Assets",
                Message = "The dominant build node and final payoff node resolve to the same visual asset, which weakens the reveal.",
                RiskSummary = "The build and payoff phases resolve to the same visual asset.",
                WhyItMatters = "The creator loses the feeling of escalation because the sequence does not materially change before payoff.",
                SuggestedFix = "Replace the final payoff node with a clearer destination asset or simplify the story into a shorter sequence.",
                EvidenceText = "The representative build node and final payoff node resolve to the same visual anchor.",
                Owner = "Final story node",
                Severity = StoryDiagnosticSeverity.Warning,
                SeverityScore = 0.72,
                BlocksRender = false,
                AtSeconds = timeline.PayoffStartSeconds
            });
        }

        if (!string.IsNullOrWhiteSpace(firstAnchor)
            && !string.IsNullOrWhiteSpace(finalAnchor)
            && string.Equals(Path.GetFullPath(firstAnchor), Path.GetFullPath(finalAnchor), StringComparison.OrdinalIgnoreCase))
        {
            // This warning is placed at zero seconds because it concerns the opening hook. The
            // other two warnings use the payoff start time.
            warnings.Add(new StoryTimingWarning
            {
                Code = "VISUAL_HOOK_PAYOFF_DUPLICATE",
                Title = "Hook asset already shows the payoff",
                Category = "Assets",
                Message = "The opening hook node and final payoff node resolve to the same visual asset, so the reveal is pre-spoiled.",
                RiskSummary = "The hook is already exposing the payoff asset.",
                WhyItMatters = "Curiosity collapses immediately because the final sequence destination is effectively visible at the start.",
                SuggestedFix = "Swap the opening hook node for a more unresolved asset or choose a stronger final payoff node.",
                EvidenceText = "The first adaptive story node and final adaptive story node resolve to the same visual anchor.",
                Owner = "Hook node / final story node",
                Severity = StoryDiagnosticSeverity.Warning,
                SeverityScore = 0.85,
                BlocksRender = false,
                AtSeconds = 0
            });
        }

        return warnings;
    }
}
