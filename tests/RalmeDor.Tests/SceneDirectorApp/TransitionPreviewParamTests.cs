using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using Xunit;

namespace RalmeDor.Tests.SceneDirectorApp;

public class TransitionPreviewParamTests
{
    [Fact]
    public void PreviewParamsClampTheWindowAndCarryTheSpecInPreviewMode()
    {
        var transition = new SceneDirectorTransitionEvent
        {
            TransitionEffectId = SceneDirectorEffectIds.TransitionGate,
            StartTimeSeconds = 4.0,
            EndTimeSeconds = 9.0,
            Intensity = 0.0,   // unset intensity falls back to full strength
            ProjectionNumericMetadata = { ["sceneDirectorTransitionPreviewLowRes"] = 0.0, ["transitionHoldMaxSec"] = double.NaN, ["stageGateShare"] = 0.4 }
        };

        var values = SceneDirectorTransitionPreviewParamBuilder.Build(transition, new SceneDirectorPreviewState(), 5.0, 30);

        Assert.Equal(1.6, values["sceneDirectorTransitionDurationOverride"]);
        Assert.Equal(1.0, values["Intensity"]);
        Assert.Equal(0.0, values["sceneDirectorTransitionPreviewLowRes"]);   // metadata beats defaults
        // With the NaN metadata skipped, the hold maximum takes the same 1.6 s as the duration
        // override.
        Assert.Equal(1.6, values["transitionHoldMaxSec"]);                   // non-finite metadata is skipped
        Assert.NotEqual(0.4, values["stageGateShare"]);                      // the transition spec beats metadata
        Assert.Equal(1.0, values["fcTransitionActive"]);
        Assert.Equal(1.0, values["fcTransitionPreviewMode"]);
    }
}
