using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.SceneUnderstanding;
using Xunit;

namespace RalmeDor.Tests.SceneDirector;

public class SceneUnderstandingTests
{
    private static SceneUnderstandingPlan Build(string story, ScenePackUnderstanding? pack = null)
    {
        // The same text serves as both the hook line and the full story.
        var context = new HookEngineContext { HookLineText = story, FullStoryText = story };
        return new SceneUnderstandingController().Build(
            context, new HookNarrativeDescriptor(), new HookScoreSet(),
            null!, null!, null!, null!, null!, null!, null!, null!, pack);
    }

    [Fact]
    public void Narration_builds_a_themed_three_scene_arc()
    {
        var plan = Build("The cathedral burned. Fire and flame rose into an inferno of embers.");

        Assert.True(plan.IsAvailable);
        Assert.Equal(SceneUnderstandingTheme.InfernalFire, plan.PrimaryTheme);
        Assert.NotNull(plan.SceneArcPlan);
        Assert.NotEmpty(plan.SceneArcPlan.Phases);
        Assert.All(new[] { plan.SceneA, plan.SceneB, plan.SceneC }, x => Assert.False(string.IsNullOrWhiteSpace(x.PrimaryOwnerTag)));
        // Confidence is expected within 0.42..1.0.
        Assert.InRange(plan.Confidence, 0.42, 1.0);
    }

    [Fact]
    public void Scene_pack_theme_is_weighed_by_its_confidence()
    {
        const string story = "The cathedral burned. Fire and flame rose into an inferno of embers.";

        // A pack at 0.2 confidence loses to the fire words in the text, while one at 0.95
        // overrides them.
        var weak = Build(story, new ScenePackUnderstanding { PrimaryTheme = SceneThemeKind.Ocean, Confidence = 0.2 });
        var strong = Build(story, new ScenePackUnderstanding { PrimaryTheme = SceneThemeKind.Ocean, Confidence = 0.95 });

        Assert.Equal(SceneUnderstandingTheme.InfernalFire, weak.PrimaryTheme);
        Assert.Equal(SceneUnderstandingTheme.OceanThreat, strong.PrimaryTheme);
    }
}
