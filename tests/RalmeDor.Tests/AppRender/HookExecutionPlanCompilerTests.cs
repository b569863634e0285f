using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.App.RenderEngineV2.VideoStory.MasterOnly;
using RalmeDor.Core.Obdemex.HookEngine;
using RalmeDor.Core.Obdemex.HookEngine.MasterOnly;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Xunit;

namespace RalmeDor.Tests.AppRender;

public class HookExecutionPlanCompilerTests
{
    /// <summary>
    /// Seven segments tile the timeline over three nodes with no gaps: A hold 0-2, reveal 2-3, B
    /// build in two steps 3-6, reveal 6-7, payoff 7-9, tail 9 to tailEnd. With the 10-second total,
    /// tailEnd 10 reaches the end and 9.5 leaves half a second uncovered.
    /// </summary>
    private static HookPlan LockedPlan(double tailEnd)
    {
        var execution = new HookExecutionPlan
        {
            OrderedNodeCount = 3,
            TotalDurationSeconds = 10,
            SceneAHoldStartSeconds = 0, SceneAHoldEndSeconds = 2,
            RevealABStartSeconds = 2, RevealABEndSeconds = 3,
            SceneBBuildStepCount = 2,
            SceneBBuildSteps = { HookExecutionSegmentRole.SceneBBuild1, HookExecutionSegmentRole.SceneBBuild2 },
            RevealBCStartSeconds = 6, RevealBCEndSeconds = 7,
            SceneCPayoffStartSeconds = 7, SceneCPayoffEndSeconds = 9,
            TailHoldEndSeconds = tailEnd
        };
        void Add(HookExecutionSegmentRole role, int node, double start, double end) =>
            execution.Segments.Add(new HookExecutionSegment { SegmentRole = role, NodeIndex = node, StartSeconds = start, EndSeconds = end });
        Add(HookExecutionSegmentRole.SceneAHold, 0, 0, 2);
        Add(HookExecutionSegmentRole.RevealAB, 0, 2, 3);
        Add(HookExecutionSegmentRole.SceneBBuild1, 1, 3, 5);
        Add(HookExecutionSegmentRole.SceneBBuild2, 1, 5, 6);
        Add(HookExecutionSegmentRole.RevealBC, 1, 6, 7);
        Add(HookExecutionSegmentRole.SceneCPayoff, 2, 7, 9);
        Add(HookExecutionSegmentRole.TailHold, 2, 9, tailEnd);
        return new HookPlan { HookAuthorityLocked = true, HookExecutionPlan = execution };
    }

    [Fact]
    public void Compile_LockedHookPlan_MapsEverySegmentOntoItsNodes()
    {
        var plan = HookExecutionPlanCompiler.Compile(new VideoStoryCardData(), LockedPlan(10), 10, renderPlan: true);

        Assert.Equal("HOOK_EXECUTION_RENDER", plan.PlanSource);
        Assert.Equal(7, plan.Segments.Count);
        var transitions = plan.OrderedSegments.Where(s => s.Role == VideoStoryEffectRole.Transition).ToList();
        // The two reveal segments become the transitions, node 0 to 1 and node 1 to 2.
        Assert.Equal(new[] { "Node:0>Node:1", "Node:1>Node:2" }, transitions.Select(t => $"{t.PrimaryPhaseKey}>{t.SecondaryPhaseKey}"));
        var tail = plan.OrderedSegments[^1];
        Assert.Equal(VideoStoryScenePhase.OutroHold, tail.Phase);
        Assert.Equal(10, tail.EndSeconds, 3);
    }

    [Fact]
    public void Compile_TailShortOfTheEnd_IsRejected()
    {
        // renderPlan is false here, so the check that the tail reaches the end runs for non-render
        // plans too.
        var ex = Assert.Throws<InvalidOperationException>(() =>
            HookExecutionPlanCompiler.Compile(new VideoStoryCardData(), LockedPlan(9.5), 10, renderPlan: false));

        Assert.Contains("FinalSegmentDoesNotReachEnd", ex.Message);
    }
}
