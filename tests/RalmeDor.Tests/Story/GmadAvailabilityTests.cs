using RalmeDor.App.Features.Story.Animation;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.Core.Obdemex.MicroAnimation;
using RalmeDor.Core.Obdemex.MicroAnimation.Truth;
using Xunit;

namespace RalmeDor.Tests.Story;

public class GmadAvailabilityTests
{
    /// <summary>
    /// Only family, status, confidence, fallback flag and timing approval vary; the timing window
    /// is always 2.0–2.6–3.4 s.
    /// </summary>
    private static GmadPlanSnapshot Snapshot(GmadActionFamily family, GmadPlanStatus status, GmadTargetConfidence confidence, bool fallbackTarget, bool timingApproved)
    {
        return new GmadPlanSnapshot
        {
            Resolution = new GmadResolvedAction { PrimaryFamily = family, Status = status, ResolutionReason = "Cue matched." },
            TargetBinding = new GmadTargetBinding { PrimaryTarget = GmadTargetKind.Face, Confidence = confidence, UsedFallback = fallbackTarget },
            Timing = new GmadTimingPlan { IsApproved = timingApproved, StartSeconds = 2.0, PeakSeconds = 2.6, EndSeconds = 3.4 }
        };
    }

    [Fact]
    public void Selected_family_with_a_visible_executor_and_a_strong_target_is_renderable()
    {
        using var fx = new StoryCardFixture();
        var snapshot = Snapshot(GmadActionFamily.PointToTarget, GmadPlanStatus.Selected, GmadTargetConfidence.High, fallbackTarget: false, timingApproved: true);

        var availability = new GmadFamilyAvailabilityService().Evaluate(fx.Story(3), new StoryRevealSessionState(), null, snapshot, isRenderPlan: false);

        Assert.Equal(GmadExecutorAvailabilityState.AvailableDedicatedVisible, availability.ExecutorAvailability);
        Assert.Equal(GmadVisualTargetCertaintyState.StrongVisualTarget, availability.TargetCertainty);
        // With no preview passed in, preview visibility stays Unknown even though the timing is
        // approved.
        Assert.Equal(GmadPreviewVisibilityState.Unknown, availability.PreviewVisibility);
        Assert.True(availability.IsRenderable);
        Assert.False(availability.IsFallbackOnly);
        Assert.StartsWith("Family=", availability.Summary);
    }

    [Fact]
    public void Fallback_targets_missing_executors_and_rejected_timing_are_not_renderable()
    {
        using var fx = new StoryCardFixture();
        var service = new GmadFamilyAvailabilityService();
        var story = fx.Story(3);
        var state = new StoryRevealSessionState();

        // An ambient Wave plan on a fallback target is fallback-only and has only an ambient
        // executor.
        var fallback = service.Evaluate(story, state, null, Snapshot(GmadActionFamily.Wave, GmadPlanStatus.Ambient, GmadTargetConfidence.High, fallbackTarget: true, timingApproved: true), false);
        // ModifierPride has no visible executor, so it requires a dedicated one and is not
        // renderable.
        var missing = service.Evaluate(story, state, null, Snapshot(GmadActionFamily.ModifierPride, GmadPlanStatus.Selected, GmadTargetConfidence.Medium, false, true), false);
        // This matches the renderable case except that the timing is unapproved, which alone makes
        // it TimingRejected.
        var rejected = service.Evaluate(story, state, null, Snapshot(GmadActionFamily.PointToTarget, GmadPlanStatus.Selected, GmadTargetConfidence.High, false, timingApproved: false), false);

        Assert.Equal(GmadVisualTargetCertaintyState.FallbackTarget, fallback.TargetCertainty);
        Assert.True(fallback.IsFallbackOnly);
        Assert.Equal(GmadExecutorAvailabilityState.AvailableAmbientOnly, fallback.ExecutorAvailability);
        Assert.True(missing.RequiresDedicatedExecutor);
        Assert.False(missing.IsRenderable);
        Assert.Equal("The selected family has no visible executor in the current runtime.", missing.Reason);
        Assert.Equal(GmadPreviewVisibilityState.TimingRejected, rejected.PreviewVisibility);
        Assert.False(rejected.IsRenderable);
    }

    [Fact]
    public void Missing_snapshot_gives_a_report_with_only_the_reason()
    {
        using var fx = new StoryCardFixture();

        // A null snapshot gives a report carrying only the reason, not an exception.
        var availability = new GmadFamilyAvailabilityService().Evaluate(fx.Story(3), new StoryRevealSessionState(), null, null!, false);

        Assert.Equal("No GMAD snapshot exists yet.", availability.Reason);
        Assert.False(availability.IsRenderable);
    }
}
