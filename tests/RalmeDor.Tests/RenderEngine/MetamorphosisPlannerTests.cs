using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.VideoStory.Metamorphosis;
using Xunit;

namespace RalmeDor.Tests.RenderEngine;

public class MetamorphosisPlannerTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "meta-" + Guid.NewGuid().ToString("N"));

    public MetamorphosisPlannerTests() => Directory.CreateDirectory(_root);

    public void Dispose()
    {
        try { Directory.Delete(_root, true); } catch { }
    }

    private VideoStoryCardData Story(double beat2, double beat3)
    {
        string Image(string name)
        {
            string path = Path.Combine(_root, name + ".png");
            File.WriteAllBytes(path, new byte[] { 1 });
            return path;
        }

        return new VideoStoryCardData
        {
            MetamorphosisEnabled = true,
            BeatMarkersEnabled = true,
            StoryEndSeconds = 10,
            Beat2StartSeconds = beat2,
            Beat3StartSeconds = beat3,
            ImageStartPath = Image("a"),
            ImageMidPath = Image("b"),
            ImageEndPath = Image("c")
        };
    }

    [Fact]
    public void Plan_splits_the_story_into_holds_and_two_transitions()
    {
        Assert.True(MetamorphosisPlanner.TryBuild(Story(2, 5), out var plan, out var reason), reason);

        Assert.True(plan.Enabled);
        Assert.Equal(2.0, plan.PhaseASeconds, 6);
        Assert.Equal(2.0, plan.Transition1.StartSec, 6);
        Assert.Equal(4.6, plan.Transition1.EndSec, 6);
        Assert.Equal(0.4, plan.PhaseBSeconds, 6);
        Assert.Equal(5.0, plan.Transition2.StartSec, 6);
        Assert.Equal(9.6, plan.Transition2.EndSec, 6);
        Assert.Equal(0.4, plan.PhaseCSeconds, 6);
        Assert.Equal(10.0, plan.TotalSeconds, 6);
        Assert.Equal("VS|Transition.CineThreeStageGate", plan.Transition1.EffectId);
        Assert.Equal(0.8, plan.Transition1.FadeOutSec, 6);
        Assert.Equal(1337, plan.Transition1.Seed);
        Assert.Equal(1337 ^ 0x5F356495, plan.Transition2.Seed);
    }

    [Fact]
    public void Beats_out_of_order_disable_the_plan()
    {
        Assert.False(MetamorphosisPlanner.TryBuild(Story(6, 5), out var plan, out var reason));

        Assert.False(plan.Enabled);
        Assert.StartsWith("Beat order invalid", reason);
        Assert.Equal(reason, plan.DisabledReason);
    }
}
