/*
 * Scores a story's reveal plan against timing rules and returns a quality report. Evaluate
 * measures readable time for images A and B and the first full unlock of image C. It compares
 * these with rule floors and with the payoff and CTA positions from the narration timeline, then
 * adds the visual matcher's warnings. The sorted warnings are written back onto the plan before
 * scoring, so the plan is changed as a side effect, and the report holds its own list in the same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Diagnostics;

public sealed class StoryTimingCoach
{
    private readonly VisualNarrativeMatcher _matcher = new();

    public StoryTimingQualityReport Evaluate(
        VideoStoryCardData story,
        StoryNarrationTimeline timeline,
        RevealPlan plan,
        RevealRuleSet rules)
    {
        if (story is null) throw new ArgumentNullException(nameof(story));
        if (timeline is null) throw new ArgumentNullException(nameof(timeline));
        if (plan is null) throw new ArgumentNullException(nameof(plan));
        if (rules is null) throw new ArgumentNullException(nameof(rules));

        var warnings = new List<StoryTimingWarning>();
        // Tracks can be absent; the helpers below treat a missing track as zero duration or no
        // start.
        var trackA = plan.GetTrack(RevealTrackKind.ImageA);
        var trackB = plan.GetTrack(RevealTrackKind.ImageB);
        var trackC = plan.GetTrack(RevealTrackKind.ImageC);

        // Sums every Full or Dominant window on the track, not only the first one; the order in
        // which the states are passed does not matter.
        double firstPhaseA = SumWindowDuration(trackA, RevealState.Full, RevealState.Dominant);
        double firstPhaseB = SumWindowDuration(trackB, RevealState.Dominant, RevealState.Full);
        var firstFullC = FirstWindowStart(trackC, RevealState.Full);
        // Without an explicit payoff cue, payoff is assumed at 78% of total duration, so a 30s
        // narration gives 23.4s.
        double payoffStart = timeline.PayoffStartSeconds ?? (timeline.TotalDurationSeconds * 0.78d);
        double? ctaStart = timeline.CtaStartSeconds;

        // The 0.05s slack keeps rounding noise from raising a warning. With no image A track the
        // sum is 0, so this check still fires whenever the floor exceeds 0.05s.
        if (firstPhaseA < rules.MinimumImageAReadableSeconds - 0.05)
        {
            warnings.Add(new StoryTimingWarning
            {
                Code = "WEAK_OPENING",
                Title = "Opening resolves too quickly",
                Category = "Hook",
                Message = $"Image A stays fully readable for only {firstPhaseA:F2}s, which is below the V1 opening floor.",
                RiskSummary = "The hook image is revealing too much too early.",
                WhyItMatters = "The creator loses curiosity tension before the narration has earned the escalation.",
                SuggestedFix = "Delay the first reveal by at least 0.4s and reduce the first effect aggression so image A gets a clean read window.",
                EvidenceText = $"Readable A window: {firstPhaseA:F2}s • target floor: {rules.MinimumImageAReadableSeconds:F2}s",
                Owner = "Hook + transition timing",
                Severity = StoryDiagnosticSeverity.Warning,
                SeverityScore = 0.84,
                BlocksRender = false,
                AtSeconds = 0d,
                SuggestedDelaySeconds = 0.4d
            });
        }

        // Unlike the A check, a missing B track skips this warning.
        if (trackB is not null && firstPhaseB < rules.MinimumImageBDominantSeconds - 0.05)
        {
            warnings.Add(new StoryTimingWarning
            {
                Code = "COMPRESSED_MIDDLE",
                Title = "Middle section is compressed",
                Category = "Build",
                Message = $"Image B only owns the screen for {firstPhaseB:F2}s, so the escalation is being swallowed.",
                RiskSummary = "Image B is acting like a throwaway bridge instead of carrying the middle of the story.",
                WhyItMatters = "The viewer gets less payoff build-up and the story feels rushed instead of controlled.",
                SuggestedFix = "Push the B→C transition later or tighten the narration middle so image B gets a meaningful dominant window.",
                EvidenceText = $"Dominant B window: {firstPhaseB:F2}s • target floor: {rules.MinimumImageBDominantSeconds:F2}s",
                Owner = "Beat2 / middle narration",
                Severity = StoryDiagnosticSeverity.Warning,
                SeverityScore = 0.88,
                BlocksRender = false,
                AtSeconds = timeline.RevealStartSeconds,
                SuggestedDelaySeconds = 0.6d
            });
        }

        // The only render-blocking check in this method. Example: C full at 20s with payoff at
        // 23.4s gives a suggested delay of 3.4s.
        if (firstFullC is not null && firstFullC.Value < payoffStart - 0.05)
        {
            warnings.Add(new StoryTimingWarning
            {
                Code = "EARLY_PAYOFF_LEAK",
                Title = "Payoff image unlocks too early",
                Category = "Payoff",
                Message = $"Image C becomes full at {firstFullC.Value:F2}s even though payoff starts at {payoffStart:F2}s.",
                RiskSummary = "The payoff image is leaking before the spoken payoff zone.",
                WhyItMatters = "The creator burns the strongest image before the voice reaches the reveal, which collapses suspense.",
                SuggestedFix = "Hold image C in hint/partial state until the spoken payoff cue and clamp the second transition until payoff.",
                EvidenceText = $"C full unlock: {firstFullC.Value:F2}s • payoff start: {payoffStart:F2}s",
                Owner = "Beat3 / payoff gate",
                Severity = StoryDiagnosticSeverity.Blocking,
                SeverityScore = 1.0d,
                BlocksRender = true,
                AtSeconds = firstFullC.Value,
                SuggestedDelaySeconds = Math.Max(0d, payoffStart - firstFullC.Value),
                SuggestedVisibilityClampPercent = 0.65d
            });
        }

        // ctaStart only gates this check and positions the warning; the tail is measured from the
        // first full C to the end. The threshold is the larger of 6s and 35% of total. For a 30s
        // story it is 10.5s, so C fully unlocked at 18s leaves 12s and fires, while a 12s story
        // uses the 6s floor.
        if (ctaStart is not null && firstFullC is not null)
        {
            double tailAfterFullC = Math.Max(0d, timeline.TotalDurationSeconds - firstFullC.Value);
            if (tailAfterFullC > Math.Max(6d, timeline.TotalDurationSeconds * 0.35d))
            {
                warnings.Add(new StoryTimingWarning
                {
                    Code = "CTA_DRIFT",
                    Title = "CTA rides too long on a resolved image",
                    Category = "CTA",
                    Message = $"Image C is fully unlocked for {tailAfterFullC:F2}s, which risks a dead static tail.",
                    RiskSummary = "The CTA zone is running too long on a fully resolved final image.",
                    WhyItMatters = "Watchers stop getting new information and the short can feel finished before the CTA is done.",
                    SuggestedFix = "Shorten the CTA or delay the final unlock so the payoff lands closer to the CTA.",
                    EvidenceText = $"Static tail after full C: {tailAfterFullC:F2}s",
                    Owner = "Narration ending / CTA",
                    Severity = StoryDiagnosticSeverity.Advisory,
                    SeverityScore = 0.7d,
                    BlocksRender = false,
                    AtSeconds = ctaStart.Value,
                    SuggestedDelaySeconds = 0.8d
                });
            }
        }

        // Matcher warnings join before sorting and scoring, so they count toward every total
        // below.
        var visualWarnings = _matcher.Evaluate(story, timeline, plan);
        warnings.AddRange(visualWarnings);

        // Same ordering as the action planner, so plan, report and action cards agree on which
        // warning ranks first.
        plan.Warnings = warnings
            .OrderByDescending(w => w.BlocksRender)
            .ThenByDescending(w => w.SeverityScore)
            .ThenBy(w => w.AtSeconds.GetValueOrDefault())
            .ToList();

        // Each warning costs up to 12 points, with its score clamped to 0..1. Example: a 0.84 weak
        // opening plus a 1.0 payoff leak deduct 22.08, scoring 77.92. Nine full-score warnings
        // would deduct 108 and clamp the result at 0.
        double deduction = warnings.Sum(w => Math.Clamp(w.SeverityScore, 0d, 1d) * 12d);
        double timingQualityScore = Math.Clamp(100d - deduction, 0d, 100d);
        int blockingCount = warnings.Count(w => w.BlocksRender);
        // Counts every warning, advisory ones included. HasBlockingIssues and BlocksRender below
        // always hold the same value.
        int warningCount = warnings.Count;
        bool blocksRender = blockingCount > 0;
        string render = blocksRender
            ? "Render should be blocked until the strongest timing failure is corrected."
            : warningCount > 0
                ? "Render can proceed, but the creator should correct the highlighted timing weaknesses first."
                : "Render is timing-ready. Preview and render can be trusted.";

        // Taken from the sorted list, so this is the top-ranked warning.
        string nextBestAction = plan.Warnings.FirstOrDefault()?.SuggestedFix ?? "No urgent timing correction is required.";

        // ToList gives the report its own list, though the warning objects themselves are shared
        // with the plan.
        return new StoryTimingQualityReport
        {
            Warnings = plan.Warnings.ToList(),
            TimingQualityScore = timingQualityScore,
            HasBlockingIssues = blocksRender,
            BlocksRender = blocksRender,
            BlockingCount = blockingCount,
            WarningCount = warningCount,
            Summary = warningCount == 0
                ? "NLRS timing passed the current quality gates."
                : $"NLRS generated {warningCount} issue(s); {blockingCount} currently block render confidence.",
            RenderReadinessText = render,
            NextBestAction = nextBestAction
        };
    }

    /// <summary>
    /// Returns 0 for a missing track or no states. Windows whose end precedes their start add 0
    /// instead of a negative span.
    /// </summary>
    private static double SumWindowDuration(ImageRevealTrack? track, params RevealState[] states)
    {
        if (track is null || states is null || states.Length == 0)
        {
            return 0d;
        }

        return track.Windows
            .Where(w => states.Contains(w.State))
            .Sum(w => Math.Max(0d, w.EndSeconds - w.StartSeconds));
    }

    /// <summary>
    /// The nullable cast makes FirstOrDefault return null when no window has the state, so a start
    /// at 0s stays distinguishable from no start at all.
    /// </summary>
    private static double? FirstWindowStart(ImageRevealTrack? track, RevealState state)
    {
        if (track is null)
        {
            return null;
        }

        return track.Windows
            .Where(w => w.State == state)
            .OrderBy(w => w.StartSeconds)
            .Select(w => (double?)w.StartSeconds)
            .FirstOrDefault();
    }
}
