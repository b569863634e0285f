using RalmeDor.App.Features.Story.Integration;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;
using Xunit;

namespace RalmeDor.Tests.Story;

/// <summary>
/// A locked hook authority owns story timing; the ordered reveal must then stay out of the way.
/// </summary>
public class HookAuthorityTests
{
    private static readonly (string, double)[] Lines =
    {
        ("A ship vanished at sea.", 2.0),
        ("Then the radio woke up.", 2.5),
        ("Finally the wreck was found.", 2.5)
    };

    [Fact]
    public void Locked_master_plan_takes_timing_away_from_the_ordered_reveal()
    {
        using var fx = new StoryCardFixture();
        var story = fx.Story(3, lockedHook: false, Lines);
        story.BeatMarkersEnabled = true;
        // This locked plan carries an execution plan, so it survives the refusal below. The second
        // test shows a plan without one being cleared.
        story.HookEngine.AppliedPlan = new HookPlan { HookAuthorityLocked = true, HookExecutionPlan = new HookExecutionPlan { PlanId = "master" } };
        var service = StoryRevealIntegrationService.Shared;

        Assert.False(service.IsLegacyRuntimeAllowed(story, out var reason));
        Assert.Equal("Hook authority master plan is active. Ordered/NLRS fallback is disabled.", reason);
        // GetOrBuild applies the same gate as IsLegacyRuntimeAllowed and throws instead of
        // building an ordered reveal.
        Assert.Throws<InvalidOperationException>(() => service.GetOrBuild(story, 10.0));
        Assert.NotNull(story.HookEngine.AppliedPlan);
    }

    [Fact]
    public void Locked_plan_without_an_execution_plan_is_refused_once_and_then_cleared()
    {
        using var fx = new StoryCardFixture();
        var story = fx.Story(3, lockedHook: true, Lines);
        var service = StoryRevealIntegrationService.Shared;

        // The check has a side effect. The first call drops a locked plan that has no execution
        // plan, so the second call sees no plan and returns true with an empty reason.
        var firstAllowed = service.IsLegacyRuntimeAllowed(story, out var firstReason);
        var secondAllowed = service.IsLegacyRuntimeAllowed(story, out var secondReason);

        Assert.False(firstAllowed);
        Assert.StartsWith("Hook authority is locked but no valid HookExecutionPlan", firstReason);
        Assert.Null(story.HookEngine.AppliedPlan);
        Assert.True(secondAllowed);
        Assert.Equal(string.Empty, secondReason);
    }
}
