using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using Xunit;

namespace RalmeDor.Tests.SceneDirectorApp;

public class StoryBehaviorExpanderTests
{
    private static StoryBehaviorExpander Expander()
    {
        var toys = new SceneToyCatalog();
        return new StoryBehaviorExpander(new StoryBehaviorCatalog(), toys, new SceneDirectorCauseChainService(toys), new SceneDirectorEchoPlanner());
    }

    private static SceneDirectorTargetBinding Target() => new()
    {
        Kind = SceneDirectorTargetKind.Circle,
        XNorm = 0.4,
        YNorm = 0.5,
        RadiusNorm = 0.1
    };

    [Fact]
    public void BehaviorExpandsIntoOneGroupWithCauseChainAndEchoInsideTheTimeline()
    {
        // The behaviour is requested for 5.0–5.5 s.
        var events = Expander().Expand(new SceneDirectorTimeline(), Target(), "TunnelAwakens", 5.0, 5.5, "unit-1");

        var behavior = Assert.IsType<SceneDirectorBehaviorEvent>(events[0]);
        // The group event starts 0.12 s before the requested start, at 4.88 s, and ends at the
        // requested end.
        Assert.Equal(4.88, behavior.StartTimeSeconds, 3);
        Assert.Equal(5.5, behavior.EndTimeSeconds, 3);
        // primary and support toys, then at least the cause chain (echo may be dropped near the end)
        Assert.True(events.Count >= 4);
        Assert.All(events, e => Assert.Equal(behavior.GroupId, e.GroupId));
        // The behaviour event lists every other event in the expansion as a constituent.
        Assert.Equal(events.Count - 1, behavior.ConstituentEventIds.Count);
    }

    [Fact]
    public void UnknownBehaviorIsRefused()
    {
        // An unknown behaviour id throws InvalidOperationException instead of returning an empty
        // list.
        Assert.Throws<InvalidOperationException>(() =>
            Expander().Expand(new SceneDirectorTimeline(), Target(), "NoSuchBehavior", 1.0, 10.0, null));
    }
}
