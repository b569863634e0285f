using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.Features.Story.Reveal;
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
        var again = StoryRevealIntegrationService.Shared.GetOrBuild(story, 10.02);

        Assert.Same(first, again);
        Assert.True(first.IsEligible);
        Assert.Equal(3, first.RevealPlan.Tracks.Count);
        Assert.Equal(2.4, first.AuthoritativeBeat2Seconds!.Value, 3);
        Assert.Equal(first.Timeline.PayoffStartSeconds!.Value, first.AuthoritativeBeat3Seconds!.Value, 3);
        Assert.True(first.RevealPlan.HasPayoffProtection);
        // A cache hit refreshes the duration-derived fields from the latest call.
        Assert.Equal(10.02, first.ResolvedDurationSeconds, 3);
        Assert.Equal(1.102, first.SuggestedBeat1Seconds!.Value, 3);
        Assert.Contains("PayoffProtected=True", first.ActivationSummary);
    }

    [Fact]
    public void Story_with_a_single_image_is_refused()
    {
        using var fx = new StoryCardFixture();
        var story = fx.Story(1, lockedHook: false, Lines);
        story.BeatMarkersEnabled = true;

        var ex = Assert.Throws<InvalidOperationException>(() => StoryRevealIntegrationService.Shared.GetOrBuild(story, 10.0));

        Assert.StartsWith("[NLRS_DISABLED] Ordered story image count too small (1)", ex.Message);
        Assert.False(StoryRevealIntegrationService.Shared.ShouldUseNlrs(story, 10.0));
    }
}
