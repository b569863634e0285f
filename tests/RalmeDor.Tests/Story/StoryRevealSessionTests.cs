using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.Features.Story.Diagnostics;
using RalmeDor.App.Features.Story.Reveal;
using RalmeDor.Core.Obdemex.MicroAnimation;
using Xunit;

namespace RalmeDor.Tests.Story;

public class StoryRevealSessionTests
{
    private static readonly (string, double)[] Lines =
    {
        ("A ship vanished at sea.", 2.0),
        ("Then the radio woke up.", 2.5),
        ("Finally the wreck was found.", 2.5)
    };

    [Fact]
    public void Ordered_story_gets_one_cached_reveal_plan_with_authoritative_beats()
    {
        using var fx = new StoryCardFixture();
        var story = fx.Story(3, lockedHook: false, Lines);
        story.BeatMarkersEnabled = true;

        var first = StoryRevealIntegrationService.Shared.GetOrBuild(story, 10.0);
        // A duration of 10.02 instead of 10.0 still hits the cache and returns the same session
        // object.
        var again = StoryRevealIntegrationService.Shared.GetOrBuild(story, 10.02);

        Assert.Same(first, again);
        Assert.True(first.IsEligible);
        Assert.Equal(3, first.RevealPlan.Tracks.Count);
        Assert.Equal(2.4, first.AuthoritativeBeat2Seconds!.Value, 3);
        // Beat 3 lands exactly on the payoff start.
        Assert.Equal(first.Timeline.PayoffStartSeconds!.Value, first.AuthoritativeBeat3Seconds!.Value, 3);
        Assert.True(first.RevealPlan.HasPayoffProtection);
        // A cache hit refreshes the duration-derived fields from the latest call.
        Assert.Equal(10.02, first.ResolvedDurationSeconds, 3);
        // 1.102 is 11% of 10.02, so beat 1 follows the refreshed duration, not the first one.
        Assert.Equal(1.102, first.SuggestedBeat1Seconds!.Value, 3);
        Assert.Contains("PayoffProtected=True", first.ActivationSummary);
    }

    [Fact]
    public void Session_carries_the_gmad_plan_for_preview_and_render()
    {
        using var fx = new StoryCardFixture();
        var story = fx.Story(3, lockedHook: false, ("The old mirror in the hallway cracked.", 3.0), ("Then her reflection blinked!", 3.0), ("Follow for part 2.", 2.0));
        story.BeatMarkersEnabled = true;
        // Only the first line is a Hook line. The other two keep the Line role set by the fixture.
        story.StoryLines[0].Role = RalmeDor.Core.Obdemex.Enums.VideoStoryLineRole.Hook;

        var state = StoryRevealIntegrationService.Shared.GetOrBuild(story, 10.0);

        var snapshots = new[] { state.GmadPlanSnapshot, state.PreviewGmadPlanSnapshot, state.RenderGmadPlanSnapshot };
        // The three snapshots are not equal to each other, yet they agree on every field checked,
        // and preview and render share a parity fingerprint.
        Assert.Equal(3, snapshots.Distinct().Count());
        foreach (var snapshot in snapshots)
        {
            Assert.Equal(new[] { GmadActionFamily.CrackSpread, GmadActionFamily.EyeBlink }, snapshot.Extraction.Cues.Select(x => x.Family));
            Assert.Equal(GmadPlanStatus.Selected, snapshot.Resolution.Status);
            Assert.Equal(GmadActionFamily.CrackSpread, snapshot.Resolution.PrimaryFamily);
            Assert.Equal(GmadTargetKind.Reflection, snapshot.TargetBinding.PrimaryTarget);
            Assert.True(snapshot.IsActionable);
            Assert.InRange(snapshot.Timing.PeakSeconds, snapshot.Timing.StartSeconds, snapshot.Timing.EndSeconds);
        }
        Assert.Equal(GmadParityVerifier.BuildFingerprint(state.PreviewGmadPlanSnapshot, null), GmadParityVerifier.BuildFingerprint(state.RenderGmadPlanSnapshot, null));
        Assert.Contains("Family=CrackSpread", state.GmadSummary);
    }

    [Fact]
    public void Story_with_a_single_image_is_refused()
    {
        using var fx = new StoryCardFixture();
        // One image is below the minimum. GetOrBuild throws an [NLRS_DISABLED] message, while
        // ShouldUseNlrs returns false instead of throwing.
        var story = fx.Story(1, lockedHook: false, Lines);
        story.BeatMarkersEnabled = true;

        var ex = Assert.Throws<InvalidOperationException>(() => StoryRevealIntegrationService.Shared.GetOrBuild(story, 10.0));

        Assert.StartsWith("[NLRS_DISABLED] Ordered story image count too small (1)", ex.Message);
        Assert.False(StoryRevealIntegrationService.Shared.ShouldUseNlrs(story, 10.0));
    }
}
