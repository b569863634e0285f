using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.RenderEngineV2.VideoStory;
using Xunit;

namespace RalmeDor.Tests.Story;

/// <summary>
/// The render mapping builds the card's effect plan and stamps the reveal session's envelopes,
/// animation profiles and layer parity on it.
/// </summary>
public class StoryRevealRenderMapperTests
{
    [Fact]
    public void Render_plan_carries_the_narration_locked_policy_on_every_segment()
    {
        using var fx = new StoryCardFixture();
        var story = fx.Story(3, lockedHook: false, ("A ship vanished at sea.", 2.0), ("Then the radio woke up.", 2.5), ("Finally the wreck was found.", 2.5));
        story.BeatMarkersEnabled = true;
        var state = StoryRevealIntegrationService.Shared.GetOrBuild(story, 10.0);

        // Map stores its result on the session as RenderPlan, so both hold the same object.
        var plan = StoryRevealRenderMapper.Map(story, state, 10.0);

        Assert.Same(plan, state.RenderPlan);
        Assert.True(plan.IsNlrs);
        Assert.NotEmpty(plan.Segments);
        foreach (var s in plan.Segments)
        {
            // Every segment is flagged NLRS_V2, and transitions keep their intensity at or below
            // their own cap.
            Assert.Equal(1, s.EffectParams!["NLRS_V2"]);
            Assert.True(s.HasEffectLayers);
            if (s.Role == VideoStoryEffectRole.Transition)
                Assert.True(s.EffectParams["intensity"] <= s.EffectParams["nlrsTransitionIntensityCap"]);
        }
        Assert.Contains("Animation=", plan.PlanSummary);
        Assert.Contains("Segments=", state.EffectGovernanceSummary);
    }
}
