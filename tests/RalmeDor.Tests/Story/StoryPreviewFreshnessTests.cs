using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.RenderEngineV2.VideoStory;
using Xunit;

namespace RalmeDor.Tests.Story;

public class StoryPreviewFreshnessTests
{
    [Fact]
    public void Preview_made_from_the_locked_plan_is_fresh_until_the_plan_changes()
    {
        using var fx = new StoryCardFixture();
        var card = fx.Card(3, lockedHook: true, ("A ship vanished at sea.", 2.0), ("Then the radio woke up.", 2.5));
        card.Metadata["creatorRecipeTitle"] = "Dark Mystery Fact";
        var hook = card.VideoStory.HookEngine;
        // Freshness depends on LastPreviewPlanHash matching the applied plan's PlanHash.
        hook.AppliedPlan!.PlanHash = "plan-a";
        hook.LastPreviewPath = fx.Image("preview.mp4");
        hook.LastPreviewFresh = true;
        hook.LastPreviewPlanHash = "plan-a";
        var service = new StoryCardPreviewFreshnessService();

        var fresh = service.Build(card, card.VideoStory, null);
        // Changing only the plan hash turns the same preview file Stale.
        hook.AppliedPlan.PlanHash = "plan-b";
        var stale = service.Build(card, card.VideoStory, null);

        Assert.True(fresh.HasData);
        Assert.Equal("Fresh", fresh.FreshnessBadge);
        Assert.Equal("#22C55E", fresh.TrustAccentBrush);
        Assert.Contains("风格 Dark Mystery Fact", fresh.TrustText);
        Assert.Contains("重新导出前", fresh.TrustText);
        Assert.Equal("Stale", stale.FreshnessBadge);
        Assert.Equal("#F59E0B", stale.TrustAccentBrush);
        Assert.Equal("open_preview", Assert.Single(fresh.Actions).ActionKey);
        Assert.Equal("rebuild_preview", Assert.Single(stale.Actions).ActionKey);
    }

    [Fact]
    public void Story_without_a_preview_is_mixed_and_a_preview_of_another_length_asks_for_a_redo()
    {
        using var fx = new StoryCardFixture();
        var card = fx.Card(3, lockedHook: true, ("One line of story.", 3.0));
        card.Metadata["creatorRecipeTitle"] = "History Reveal";
        var service = new StoryCardPreviewFreshnessService();

        var none = service.Build(card, card.VideoStory, null);
        // The session's preview plan lasts 9 s against a resolved 12 s, so the repair text quotes
        // both, with one decimal each.
        var session = new StoryRevealSessionState { ResolvedDurationSeconds = 12.0, PreviewPlan = new VideoStoryEffectPlan { TotalDurationSeconds = 9.0 } };
        var mismatch = service.Build(card, card.VideoStory, session);

        Assert.Equal("Mixed", none.FreshnessBadge);
        Assert.Contains("先生成一次预览", none.RepairText);
        Assert.Contains("预览时长 9.0 秒，和现在的 12.0 秒不一致", mismatch.RepairText);
        Assert.Equal("rebuild_preview", Assert.Single(none.Actions).ActionKey);
        // Without a locked plan, the only action offered is the hook, not a preview rebuild.
        var unplanned = fx.Card(3, lockedHook: false, ("One line of story.", 3.0));
        Assert.Equal("open_hook", Assert.Single(service.Build(unplanned, unplanned.VideoStory, null).Actions).ActionKey);
    }

    [Fact]
    public void Missing_story_gives_the_empty_snapshot()
    {
        using var fx = new StoryCardFixture();
        var card = fx.Card(1);

        // A null story returns the shared Empty instance, not a new snapshot.
        var trust = new StoryCardPreviewFreshnessService().Build(card, null, null);

        Assert.Same(StoryCardPreviewTrustSnapshot.Empty, trust);
        Assert.False(trust.HasData);
    }
}
