/*
 * Scores a story's effect plan for short-form retention. It starts from a base of 75 and adds or
 * subtracts fixed amounts for duration, peak timing, action family, ambient-only status, payoff
 * protection, target binding, hook handoff and CTA collisions, adding an explanatory line for
 * each. The score is clamped and then condensed into a one-line summary. Evaluate keeps no state
 * between calls.
 */
using System;
using System.Linq;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.MicroAnimation;

namespace RalmeDor.App.Features.Story.Optimization;

public sealed class YouTubeRetentionHeuristics
{
    public YouTubeRetentionSnapshot Evaluate(
        VideoStoryCardData story,
        GmadPlanSnapshot? snapshot,
        VideoStoryEffectPlan plan)
    {
        // This is the default result. It is returned as-is when the story or snapshot is null, so
        // its PayoffProtected value still reflects the plan even though no checks run.
        var result = new YouTubeRetentionSnapshot
        {
            Score = 75,
            HookActionEarlyEnough = false,
            PayoffProtected = plan?.HasPayoffProtection ?? false,
            CtaProtected = true,
            Summary = "YouTube optimization data unavailable."
        };

        if (story is null || snapshot is null)
        {
            return result;
        }

        // Duration comes from the first source that is usable: the plan's total if above 0.01s,
        // then the story end if above 0.01s, then the extraction timeline, and finally 0.
        var totalDurationSeconds = plan is not null && plan.TotalDurationSeconds > 0.01
            ? plan.TotalDurationSeconds
            : (story.StoryEndSeconds > 0.01
                ? story.StoryEndSeconds
                : snapshot.Extraction?.Timeline?.TotalDurationSeconds ?? 0d);

        var peakSeconds = snapshot.Timing.PeakSeconds;
        // The early window is 28% of the duration, bounded to 2.2–8.5s. For example, 20s gives
        // 5.6s, 5s gives 2.2s, and 40s gives 8.5s.
        var maxEarlyWindowSeconds = Math.Min(8.5d, Math.Max(2.2d, totalDurationSeconds * 0.28d));
        // A peak at or below 0.05s, including an unset 0, never counts as early.
        result.HookActionEarlyEnough = peakSeconds > 0.05d && peakSeconds <= maxEarlyWindowSeconds;

        // When the duration is unknown (0), duration and peak scoring are skipped, but
        // HookActionEarlyEnough still keeps the value computed above.
        if (totalDurationSeconds > 0d)
        {
            // Both 12s and 26s themselves fall in the good range.
            if (totalDurationSeconds is < 12d or > 26d)
            {
                result.Score -= 8d;
                result.Lines.Add($"Duration={totalDurationSeconds:0.0}s sits outside the strongest Shorts comfort zone.");
            }
            else
            {
                result.Score += 4d;
                result.Lines.Add($"Duration={totalDurationSeconds:0.0}s sits in a good Shorts range.");
            }

            if (!result.HookActionEarlyEnough)
            {
                result.Score -= 16d;
                result.Lines.Add($"Peak action at {peakSeconds:0.0}s is late for Shorts retention.");
            }
            else if (peakSeconds < 0.55d)
            {
                // Peaks between 0.05s and 0.55s pass the early check but still lose a little.
                result.Score -= 4d;
                result.Lines.Add("Peak action fires extremely early and may read as noise instead of hook clarity.");
            }
            else
            {
                result.Score += 4d;
                result.Lines.Add($"Peak action at {peakSeconds:0.0}s lands in a strong hook window.");
            }
        }

        // Only these seven families count as local literal actions, which need a clearly
        // identified target to read on a small screen.
        var localLiteral =
            snapshot.Resolution.PrimaryFamily is GmadActionFamily.OrbitRevealLocal or
            GmadActionFamily.LocalZoomInPush or
            GmadActionFamily.LocalZoomOutPull or
            GmadActionFamily.DolliedDrift or
            GmadActionFamily.CrossSubjectBeat or
            GmadActionFamily.FocusIsolationBeat or
            GmadActionFamily.MotionPathDescent;

        // Any one weak signal triggers the penalty: no visual detection, confidence of Medium or
        // lower, or a fallback binding.
        if (localLiteral && (!snapshot.TargetBinding.UsedVisualDetection || snapshot.TargetBinding.Confidence <= GmadTargetConfidence.Medium || snapshot.TargetBinding.UsedFallback))
        {
            result.Score -= 14d;
            result.Lines.Add("A local literal action is selected without strong target proof. That is risky for mobile readability.");
        }
        else if (localLiteral)
        {
            result.Score += 4d;
            result.Lines.Add("Local literal action has enough target support to stay readable.");
        }
        else
        {
            result.Score += 3d;
            result.Lines.Add("The selected action family stays broad enough for small-screen readability.");
        }

        if (snapshot.Resolution.Status == GmadPlanStatus.AmbientOnly)
        {
            result.Score -= 16d;
            result.Lines.Add("Ambient-only output is too weak to sustain a strong visual hook.");
        }

        // A null plan counts as having no payoff protection.
        if (plan?.HasPayoffProtection != true)
        {
            result.Score -= 10d;
            result.PayoffProtected = false;
            result.Lines.Add("Payoff protection is off, so the final reveal may leak too early.");
        }
        else
        {
            result.Score += 5d;
            result.Lines.Add("Payoff protection is on, which helps Shorts pacing.");
        }

        if (snapshot.TargetBinding.PrimaryTarget == GmadTargetKind.None)
        {
            result.Score -= 8d;
            result.Lines.Add("No target binding is available. The action may read as arbitrary.");
        }

        // The marker is matched as a case-insensitive substring anywhere in the summary.
        if (!string.IsNullOrWhiteSpace(snapshot.HookActionSummary) &&
            snapshot.HookActionSummary.IndexOf("PayoffHandoff", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            result.Score += 4d;
            result.Lines.Add("Hook contract carries an explicit payoff handoff, which usually reads cleaner in Shorts.");
        }

        // Blank narration lines are dropped before the CTA keyword search.
        var narration = story.GetNarrationLines().Where(x => !string.IsNullOrWhiteSpace(x.Text)).Select(x => x.Text).ToArray();
        // Keywords are matched as substrings, so words such as "watched" or "following" also
        // match. The penalty applies only when the timing zone is CtaTail.
        if (narration.Any(x => x.Contains("follow", StringComparison.OrdinalIgnoreCase) ||
                               x.Contains("subscribe", StringComparison.OrdinalIgnoreCase) ||
                               x.Contains("watch", StringComparison.OrdinalIgnoreCase)) &&
            snapshot.Timing.Zone == GmadNarrativeZone.CtaTail)
        {
            result.Score -= 6d;
            result.CtaProtected = false;
            result.Lines.Add("A strong GMAD action is landing in the CTA zone. Keep the CTA cleaner.");
        }

        // The shown adjustments reach at most 96 (75+4+4+4+5+4), so the cap of 100 is never hit.
        // At worst they reach −3, which is lifted to 20.
        result.Score = Math.Clamp(result.Score, 20d, 100d);
        result.Summary =
            $"YouTube retention {result.Score:0.0} • HookEarly={result.HookActionEarlyEnough} • PayoffProtected={result.PayoffProtected} • CtaProtected={result.CtaProtected}";
        return result;
    }
}
