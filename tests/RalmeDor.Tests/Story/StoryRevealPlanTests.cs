using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.App.Features.Story.Timing;
using Xunit;

namespace RalmeDor.Tests.Story;

/// <summary>
/// The ordered reveal as the story reveal session builds it: narration cues, story zones, the
/// A→B→C image plan, payoff protection and the timing coach's grade.
/// </summary>
public class StoryRevealPlanTests
{
    private static readonly (string, double)[] Lines =
    {
        ("A ship vanished at sea.", 2.0),
        ("Then the radio woke up.", 2.5),
        ("Finally the wreck was found.", 2.5)
    };

    [Fact]
    public void Three_image_story_unlocks_the_payoff_image_with_the_spoken_payoff()
    {
        using var fx = new StoryCardFixture();
        var story = fx.Story(3, lockedHook: false, Lines);

        // Order matters: cues feed the zone extractor, zones feed the planner, and the protector
        // edits the plan before the coach grades it.
        var cues = new StoryCueExtractor().Extract(story, 10.0);
        var timeline = new NarrationZoneExtractor().Extract(story, 10.0, cues);
        var plan = new RevealPlanner().Build(story, timeline, RevealRuleSet.V1);
        new PayoffLeakProtector().Enforce(plan, timeline, RevealRuleSet.V1);
        var report = new StoryTimingCoach().Evaluate(story, timeline, plan, RevealRuleSet.V1);

        // There is one cue per narration line, in line order.
        Assert.Equal(new[] { CueSemanticType.HookSubject, CueSemanticType.RevealMarker, CueSemanticType.PayoffMarker }, cues.Select(c => c.SemanticType));
        Assert.Equal(3.0, timeline.RevealStartSeconds!.Value, 3);
        Assert.Equal(cues[2].StartSeconds, timeline.PayoffStartSeconds!.Value, 3);
        Assert.Equal(new[] { StoryZoneType.Hook, StoryZoneType.Build, StoryZoneType.Reveal, StoryZoneType.Payoff }, timeline.Zones.Select(z => z.ZoneType));

        var payoffTrack = plan.GetTrack(RevealTrackKind.ImageC)!;
        Assert.True(payoffTrack.IsPayoffCarrier);
        Assert.True(plan.HasPayoffProtection);
        // The payoff image goes Full no earlier than the spoken payoff. Before that it may only
        // hint, up to PayoffHintMaxVisibilityPercent.
        Assert.Equal(timeline.PayoffStartSeconds!.Value, payoffTrack.Windows.Where(w => w.State == RevealState.Full).Min(w => w.StartSeconds), 3);
        Assert.All(payoffTrack.Windows.Where(w => w.StartSeconds < timeline.PayoffStartSeconds), w => Assert.True(w.MaxVisibilityPercent <= RevealRuleSet.V1.PayoffHintMaxVisibilityPercent));
        // At 5.0 s the middle image, track 1, dominates.
        Assert.Equal(RevealState.Dominant, plan.GetTrack(1)!.GetWindowAt(5.0)!.State);

        Assert.Empty(report.Warnings);
        Assert.Equal(100, report.TimingQualityScore);
        Assert.False(report.BlocksRender);
    }

    [Fact]
    public void Payoff_image_shown_before_the_payoff_blocks_render_until_protected()
    {
        using var fx = new StoryCardFixture();
        var story = fx.Story(3, lockedHook: false, Lines);
        var timeline = new NarrationZoneExtractor().Extract(story, 10.0, Array.Empty<NarrationCue>());
        // This plan is built by hand, and image C goes Full at 4.0 s, before the payoff.
        var plan = new RevealPlan
        {
            Tracks =
            {
                Track(0, (0, 2.4, RevealState.Full), (2.4, 10, RevealState.Hidden)),
                Track(1, (2.4, 7.8, RevealState.Dominant)),
                Track(2, (4.0, 10, RevealState.Full))
            }
        };
        plan.Tracks[2].IsPayoffCarrier = true;
        var coach = new StoryTimingCoach();

        var leaking = coach.Evaluate(story, timeline, plan, RevealRuleSet.V1);
        new PayoffLeakProtector().Enforce(plan, timeline, RevealRuleSet.V1);
        var protectedReport = coach.Evaluate(story, timeline, plan, RevealRuleSet.V1);

        var leak = Assert.Single(leaking.Warnings);
        Assert.Equal("EARLY_PAYOFF_LEAK", leak.Code);
        // The payoff starts at 7.8 s, so the suggested delay is 7.8 - 4.0 = 3.8.
        Assert.Equal(3.8, leak.SuggestedDelaySeconds!.Value, 3);
        Assert.True(leaking.BlocksRender);
        // The single blocking leak costs 12 of 100 points.
        Assert.Equal(88, leaking.TimingQualityScore, 3);
        // The protector splits the early window into Partial until the payoff and Full from 7.8 s.
        Assert.Equal(new[] { RevealState.Partial, RevealState.Full }, plan.Tracks[2].Windows.Select(w => w.State));
        Assert.Equal(7.8, plan.Tracks[2].Windows[1].StartSeconds, 3);
        Assert.Empty(protectedReport.Warnings);
    }

    [Fact]
    public void Payoff_image_removed_from_disk_is_a_blocking_asset_warning()
    {
        using var fx = new StoryCardFixture();
        var story = fx.Story(3, lockedHook: false, Lines);
        // The payoff image (index 2) is deleted after the story was built.
        File.Delete(story.GetOrderedStillImagePaths()[2]);
        var timeline = new NarrationZoneExtractor().Extract(story, 10.0, new StoryCueExtractor().Extract(story, 10.0));
        var plan = new RevealPlanner().Build(story, timeline, RevealRuleSet.V1);

        var report = new StoryTimingCoach().Evaluate(story, timeline, plan, RevealRuleSet.V1);

        Assert.Equal("VISUAL_PAYOFF_MISSING", Assert.Single(report.Warnings).Code);
        Assert.True(report.BlocksRender);
        Assert.Equal(1, report.BlockingCount);
    }

    [Fact]
    public void Three_second_story_with_a_cta_cue_holds_the_cta_at_the_payoff()
    {
        using var fx = new StoryCardFixture();
        var story = fx.Story(3, lockedHook: false, Lines);
        var cta = new NarrationCue { SemanticType = CueSemanticType.CtaMarker, StartSeconds = 2.5, EndSeconds = 3.0 };

        // A 3 s clip has no room for its own CTA zone. The CTA start is held at or after the
        // payoff, and no Cta zone is made.
        var timeline = new NarrationZoneExtractor().Extract(story, 3.0, new[] { cta });

        Assert.True(timeline.CtaStartSeconds >= timeline.PayoffStartSeconds);
        Assert.DoesNotContain(timeline.Zones, z => z.ZoneType == StoryZoneType.Cta);
    }

    private static ImageRevealTrack Track(int index, params (double Start, double End, RevealState State)[] windows)
    {
        var track = new ImageRevealTrack { Index = index };
        foreach (var (start, end, state) in windows)
        {
            // Every hand-built window gets the same visibility cap, so only the protector changes
            // visibility limits.
            track.Windows.Add(new RevealWindow { StartSeconds = start, EndSeconds = end, State = state, MaxVisibilityPercent = 1 });
        }

        return track;
    }
}
