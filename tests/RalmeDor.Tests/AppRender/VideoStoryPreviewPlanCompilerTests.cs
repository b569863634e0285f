using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using RalmeDor.Tests.Story;
using Xunit;

namespace RalmeDor.Tests.AppRender;

public class VideoStoryPreviewPlanCompilerTests
{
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
        Assert.Equal(Shape(render), Shape(preview));
        Assert.Contains("RenderGateErrors=0", render.PlanSummary);
    }

    // A committed Scene Director effect on a story without structure carriers: the preview still
    // shows the event, the final render refuses to run.
    [Fact]
    public void SceneDirectorEventWithoutStructureCarriers_IsPreviewedButBlocksTheRender()
    {
        using var fixture = new StoryCardFixture();
        var story = fixture.Story(3, false, ("One", 3), ("Two", 4), ("Three", 5));
        story.SceneDirectorRenderOverrideEnabled = true;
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
        Assert.Equal((4.0, 6.0), (injected.StartSeconds, injected.EndSeconds));
        Assert.Contains("RenderGateParity=StructureCarrierMissing", preview.PlanSummary);
        Assert.Contains("SCENE_DIRECTOR_RENDER_GATE_BLOCKED", ex.Message);
    }
}
