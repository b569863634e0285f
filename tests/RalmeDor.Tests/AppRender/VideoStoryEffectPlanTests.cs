using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Frames;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Tests.Story;
using Xunit;

namespace RalmeDor.Tests.AppRender;

public class VideoStoryEffectPlanTests
{
    [Fact]
    public void Build_ThreeImageStory_TilesTheTimelineWithNodeRoutedTransitions()
    {
        using var fixture = new StoryCardFixture();
        // The three beat numbers add up to 3 + 4 + 5 = 12, the total passed to Build.
        var story = fixture.Story(3, false, ("One", 3), ("Two", 4), ("Three", 5));

        var plan = VideoStoryEffectPlanBuilder.Build(story, 12.0);

        Assert.Equal(12.0, plan.TotalDurationSeconds, 3);
        // Each segment starts at or after 0 and no later than its own end.
        Assert.All(plan.Segments, s => Assert.InRange(s.StartSeconds, 0.0, s.EndSeconds));
        Assert.All(plan.Segments, s => Assert.InRange(s.EndSeconds, 0.0, 12.0));
        var transitions = plan.OrderedSegments.Where(s => s.Role == VideoStoryEffectRole.Transition).ToList();
        Assert.Equal(new[] { "Node:0>Node:1", "Node:1>Node:2" }, transitions.Select(t => $"{t.PrimaryPhaseKey}>{t.SecondaryPhaseKey}"));
        Assert.All(transitions, t => Assert.True(VideoStoryEffectCatalog.IsTransition(t.EffectId)));
        Assert.True(plan.SequenceScaleReady);
        Assert.Equal(0.0, plan.OrderedSegments[0].StartSeconds);
    }

    private sealed class NoFrames : ISlideEffect
    {
        /// <summary>
        /// Renders nothing: only its presence in the registry matters to the plan builder.
        /// </summary>
        public Task<IReadOnlyList<FrameContainer>> RenderAsync(SlideRenderInfo slide, RenderJob job, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<FrameContainer>>(Array.Empty<FrameContainer>());
    }

    // The plan takes a creator transition only when the registry resolves it; unknown ids and
    // retired ones (even registered) fall back to the standard gate.
    [Theory]
    [InlineData("VS|Transition.DimensionalTearMorph", true, "VS|Transition.DimensionalTearMorph")]
    [InlineData("VS|Transition.NotRegisteredAnywhere", false, "VS|Transition.CineThreeStageGate")]
    [InlineData("VS|Transition.RevealTearMorph", true, "VS|Transition.CineThreeStageGate")]
    public void Build_CreatorTransition_UsesRegisteredOnesAndFallsBackOtherwise(string requested, bool register, string expected)
    {
        // Registers on the shared static registry, so the id stays registered for later code in
        // the same run.
        if (register)
            EffectRegistry.Register(requested, new NoFrames());
        using var fixture = new StoryCardFixture();
        var story = fixture.Story(3, false, ("One", 3), ("Two", 4), ("Three", 5));
        // Only beat 1's transition is set, so only the first transition is checked.
        story.Beat1TransitionEffectId = requested;

        var plan = VideoStoryEffectPlanBuilder.Build(story, 12.0);

        var first = plan.OrderedSegments.First(s => s.Role == VideoStoryEffectRole.Transition);
        Assert.Equal(expected, first.EffectId);
    }

    [Fact]
    public void Build_NonPositiveTimeline_StillGivesAPlanInsideAPositiveTotal()
    {
        using var fixture = new StoryCardFixture();

        // A negative total with a single image still has to give a plan with a positive length.
        var plan = VideoStoryEffectPlanBuilder.Build(fixture.Story(1), -4.0);

        Assert.True(plan.TotalDurationSeconds > 0);
        Assert.All(plan.Segments, s => Assert.InRange(s.EndSeconds, 0.0, plan.TotalDurationSeconds));
    }
}
