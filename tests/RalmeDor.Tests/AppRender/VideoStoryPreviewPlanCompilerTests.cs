using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using RalmeDor.Tests.Story;
using Xunit;

namespace RalmeDor.Tests.AppRender;

public class VideoStoryPreviewPlanCompilerTests
{
    /// <summary>
    /// Role, effect id and times to three decimals; differences below a millisecond are not seen.
    /// </summary>
    private static string Shape(VideoStoryEffectPlan plan)
        => string.Join(";", plan.OrderedSegments.Select(s => $"{s.Role}:{s.EffectId}:{s.StartSeconds:F3}-{s.EndSeconds:F3}"));

    [Fact]
    public void PreviewAndRender_OfAPlainStory_SeeTheSamePlanThroughACleanGate()
    {
        using var fixture = new StoryCardFixture();
        var story = fixture.Story(3, false, ("One", 3), ("Two", 4), ("Three", 5));

        var render = VideoStoryPreviewPlanCompiler.BuildFullRenderPlan(story, 12.0);
        var preview = VideoStoryPreviewPlanCompiler.BuildFullPreviewPlan(story, 12.0);

        Assert.NotEmpty(render.Segments);
        // Compared by shape, so the two calls need not return the same object.
        Assert.Equal(Shape(render), Shape(preview));
        Assert.Contains("RenderGateErrors=0", render.PlanSummary);
    }

    // A story the reveal session takes is planned through the reveal mappers: the card view's
    // preview build fills the session's preview plan, the render build its render plan.
    [Fact]
    public void RevealStory_PlansThroughTheRevealSession()
    {
        using var fixture = new StoryCardFixture();
        // 2.0 + 2.5 + 2.5 = 7.0, the total used for the session and both builds.
        var story = fixture.Story(3, false, ("A ship vanished at sea.", 2.0), ("Then the radio woke up.", 2.5), ("Finally the wreck was found.", 2.5));
        story.BeatMarkersEnabled = true;
        // The service is shared, so the session it keeps outlives this call; its preview plan
        // stays null until a preview build fills it.
        var session = StoryRevealIntegrationService.Shared.GetOrBuild(story, 7.0);
        Assert.Null(session.PreviewPlan);

        var preview = VideoStoryPreviewPlanCompiler.BuildFullPreviewPlan(story, 7.0);
        var render = VideoStoryPreviewPlanCompiler.BuildFullRenderPlan(story, 7.0);

        // Same instance: the compiler hands back the plan it stored in the session.
        Assert.Same(preview, session.PreviewPlan);
        Assert.Same(render, session.RenderPlan);
        Assert.True(preview.IsNlrs && render.IsNlrs);
        Assert.All(preview.Segments, s => Assert.Equal(1, s.EffectParams!["NLRS_V2"]));
        Assert.Equal(Shape(render), Shape(preview));
        Assert.Contains("RenderGateErrors=0", render.PlanSummary);
        // Turning markers off takes the story off the reveal path again.
        story.BeatMarkersEnabled = false;
        Assert.False(VideoStoryPreviewPlanCompiler.BuildFullPreviewPlan(story, 7.0).IsNlrs);
    }

    // A plain story without ordered images fails the final render contract, so its render stops
    // like any other blocked gate.
    [Fact]
    public void PlainStoryWithoutImages_BlocksTheRender()
    {
        using var fixture = new StoryCardFixture();
        // Zero images, with a single beat.
        var story = fixture.Story(0, false, ("One", 3));

        var ex = Assert.Throws<InvalidOperationException>(() => VideoStoryPreviewPlanCompiler.BuildFullRenderPlan(story, 3.0));

        Assert.Contains("SCENE_DIRECTOR_RENDER_GATE_BLOCKED", ex.Message);
    }

    // A committed Scene Director effect on a story without structure carriers: the preview still
    // shows the event, the final render refuses to run.
    [Fact]
    public void SceneDirectorEventWithoutStructureCarriers_IsPreviewedButBlocksTheRender()
    {
        using var fixture = new StoryCardFixture();
        var story = fixture.Story(3, false, ("One", 3), ("Two", 4), ("Three", 5));
        story.SceneDirectorRenderOverrideEnabled = true;
        // A locked contract owned by the timeline, together with the override flag, makes the
        // projected render events count.
        story.SceneDirectorCommitState = new SceneCommitState { ContractLocked = true, TruthOwner = SceneTruthOwner.Timeline };
        story.SceneDirectorProjectedPlan = new SceneDirectorProjectedPlan();
        story.SceneDirectorProjectedPlan.RenderEvents.Add(new SceneDirectorLocalEffectEvent
        {
            EffectId = "VS|SD.Glow",
            StartTimeSeconds = 4,
            EndTimeSeconds = 6,
            Source = SceneDirectorEventSource.User
        });

        var preview = VideoStoryPreviewPlanCompiler.BuildFullPreviewPlan(story, 12.0);
        var ex = Assert.Throws<InvalidOperationException>(() => VideoStoryPreviewPlanCompiler.BuildFullRenderPlan(story, 12.0));

        var injected = Assert.Single(preview.Segments, s => s.EffectId == "VS|SD.Glow");
        // The preview keeps the event at its own 4-6 second times.
        Assert.Equal((4.0, 6.0), (injected.StartSeconds, injected.EndSeconds));
        Assert.Contains("RenderGateParity=StructureCarrierMissing", preview.PlanSummary);
        Assert.Contains("SCENE_DIRECTOR_RENDER_GATE_BLOCKED", ex.Message);
    }
}
