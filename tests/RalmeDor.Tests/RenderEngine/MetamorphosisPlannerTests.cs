using RalmeDor.App.Features.DemoProjects;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.RenderEngineV2.VideoStory.Metamorphosis;
using Xunit;

namespace RalmeDor.Tests.RenderEngine;

// A demo copy is written under the local app data folder, which the connector tests move.
[Collection("LocalAppData")]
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
            // Placeholder files, so each still path exists on disk.
            File.WriteAllBytes(path, new byte[] { 1 });
            return path;
        }

        var story = new VideoStoryCardData
        {
            MetamorphosisEnabled = true,
            BeatMarkersEnabled = true,
            StoryEndSeconds = 10,
            Beat2StartSeconds = beat2,
            Beat3StartSeconds = beat3
        };
        story.SetOrderedStillImagePaths(new[] { Image("a"), Image("b"), Image("c") });
        return story;
    }

    [Fact]
    public void Plan_splits_the_story_into_holds_and_two_transitions()
    {
        // Beats at 2 s and 5 s in a 10 s story. Phase A holds 0–2 s, and transition 1 runs 2–4.6
        // s, leaving a 0.4 s hold before beat 3. Transition 2 runs 5–9.6 s, with a 0.4 s hold to
        // the end.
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
        // The second seed is the first XOR a constant, so the two transitions differ but stay
        // reproducible.
        Assert.Equal(1337 ^ 0x5F356495, plan.Transition2.Seed);
    }

    [Fact]
    public void Beats_out_of_order_disable_the_plan()
    {
        // Beat 3 before beat 2 is rejected, and the reason is stored on the plan as well.
        Assert.False(MetamorphosisPlanner.TryBuild(Story(6, 5), out var plan, out var reason));

        Assert.False(plan.Enabled);
        Assert.StartsWith("Beat order invalid", reason);
        Assert.Equal(reason, plan.DisabledReason);
    }

    // The demo copy as the sidebar opens it (beats 6.0 s and 12.2 s, end 17.8 s) holds its images
    // only as ordered stills; without a third still the end image is missing.
    [Fact]
    public void Demo_copy_morphs_through_its_first_three_stills()
    {
        // The demo factory reads its images from Assets/DemoProjects beside the test binary, so
        // PNG-signature stubs are written there first.
        var bundle = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Assets", "DemoProjects", "dark_mystery_fact")).FullName;
        foreach (var image in new[] { "demo_01.png", "demo_02.png", "demo_03.png" })
            File.WriteAllBytes(Path.Combine(bundle, image), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        var story = new DemoProjectFactory().CreateEditableCopy("dark_mystery_fact").VideoStory;
        var stills = story.GetOrderedStillImagePaths();

        Assert.True(MetamorphosisPlanner.TryBuild(story, out var plan, out var reason), reason);
        // The first three stills become the start, mid and end images, in that order.
        Assert.Equal(stills.Take(3), new[] { plan.StartImagePath, plan.MidImagePath, plan.EndImagePath });

        // With only two stills there is no end image, so the plan must fail.
        story.SetOrderedStillImagePaths(stills.Take(2));
        Assert.False(MetamorphosisPlanner.TryBuild(story, out _, out reason));
        Assert.StartsWith("End image missing/invalid", reason);
    }
}
