using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.Story.Timing;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.Features.Story.Reveal;

/// <summary>
/// Builds the ordered image reveal from the narration zones: image A owns the hook, image B takes
/// over after the hook and owns the build and reveal, image C is only hinted until the payoff
/// starts and is then shown in full. With only two images there is no payoff carrier track:
/// image B goes from dominant to full at the payoff.
/// </summary>
public sealed class RevealPlanner
{
    public RevealPlan Build(VideoStoryCardData story, StoryNarrationTimeline timeline, RevealRuleSet rules)
    {
        if (story is null) throw new ArgumentNullException(nameof(story));
        if (timeline is null) throw new ArgumentNullException(nameof(timeline));
        if (rules is null) throw new ArgumentNullException(nameof(rules));

        var images = story.GetOrderedStillImagePaths(includeHookImage: true);
        var plan = new RevealPlan();
        if (images.Count == 0)
        {
            return plan;
        }

        var total = Math.Max(0.25d, timeline.TotalDurationSeconds);
        var hookEnd = Math.Clamp(timeline.ResolveZoneEnd(StoryZoneType.Hook, total * 0.24d), 0d, total);
        var payoffStart = Math.Clamp(timeline.PayoffStartSeconds ?? total * 0.78d, hookEnd, total);
        var revealStart = Math.Clamp(timeline.RevealStartSeconds ?? (hookEnd + payoffStart) * 0.5d, hookEnd, payoffStart);
        double? ctaStart = timeline.CtaStartSeconds is { } cta ? Math.Clamp(cta, payoffStart, total) : null;

        var trackA = new ImageRevealTrack
        {
            Index = 0,
            ImagePath = images[0],
            Role = StoryImageRole.HookSetup,
            VisualEvidenceSummary = "Hook image owns the opening read."
        };
        AddWindow(trackA, 0d, hookEnd, RevealState.Full, 1d, "Image A readable through the hook.");
        AddWindow(trackA, hookEnd, revealStart, RevealState.Hinted, 0.2d, "Image A fades under image B.");
        AddWindow(trackA, revealStart, total, RevealState.Hidden, 0d, "Image A retired.");
        plan.Tracks.Add(trackA);

        if (images.Count == 1)
        {
            return plan;
        }

        var hasPayoffTrack = images.Count >= 3;
        var trackB = new ImageRevealTrack
        {
            Index = 1,
            ImagePath = images[1],
            Role = StoryImageRole.Escalation,
            VisualEvidenceSummary = hasPayoffTrack
                ? "Build image carries the escalation."
                : "Two-image story: the build image also carries the payoff."
        };
        AddWindow(trackB, 0d, hookEnd, RevealState.Hidden, 0d, "Image B held back during the hook.");
        if (hasPayoffTrack)
        {
            AddWindow(trackB, hookEnd, payoffStart, RevealState.Dominant, 1d, "Image B owns the build and reveal.");
            AddWindow(trackB, payoffStart, total, RevealState.Hinted, 0.2d, "Image B hands over to the payoff.");
        }
        else
        {
            AddWindow(trackB, hookEnd, payoffStart, RevealState.Dominant, 1d, "Image B owns the build.");
            AddWindow(trackB, payoffStart, ctaStart ?? total, RevealState.Full, 1d, "Image B lands the payoff.");
            if (ctaStart is not null)
            {
                AddWindow(trackB, ctaStart.Value, total, RevealState.Locked, 1d, "Payoff held under the CTA.");
            }
        }
        plan.Tracks.Add(trackB);

        if (!hasPayoffTrack)
        {
            return plan;
        }

        var trackC = new ImageRevealTrack
        {
            Index = 2,
            ImagePath = images[images.Count - 1],
            Role = StoryImageRole.Payoff,
            IsPayoffCarrier = true,
            VisualEvidenceSummary = "Payoff image stays protected until the spoken payoff."
        };
        AddWindow(trackC, 0d, revealStart, RevealState.Hidden, 0d, "Payoff hidden.");
        AddWindow(trackC, revealStart, payoffStart, RevealState.Hinted, rules.PayoffHintMaxVisibilityPercent, "Payoff hinted only.");
        AddWindow(trackC, payoffStart, ctaStart ?? total, RevealState.Full, 1d, "Payoff unlocked with the narration.");
        if (ctaStart is not null)
        {
            AddWindow(trackC, ctaStart.Value, total, RevealState.Locked, 1d, "Payoff held under the CTA.");
        }
        plan.Tracks.Add(trackC);

        return plan;
    }

    /// <summary>
    /// Windows of zero or negative length are skipped.
    /// </summary>
    private static void AddWindow(ImageRevealTrack track, double start, double end, RevealState state, double visibility, string note)
    {
        if (end - start <= 0.001d)
        {
            return;
        }

        track.Windows.Add(new RevealWindow
        {
            StartSeconds = start,
            EndSeconds = end,
            State = state,
            MaxVisibilityPercent = visibility,
            Note = note
        });
    }
}
