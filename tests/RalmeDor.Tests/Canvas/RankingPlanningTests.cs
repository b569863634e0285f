using RalmeDor.App.Services.Ranking;
using Xunit;

namespace RalmeDor.Tests.Canvas;

public class RankingPlanningTests
{
    [Fact]
    public void Intent_for_a_versus_topic_plans_a_capped_versus_countdown()
    {
        // "vs" in the topic picks Versus mode. The requested 6 slots are capped to 5, and an
        // unknown tone gives Cinematic.
        var r = new RankingIntentResolver().Resolve("Cats vs Dogs", "", "Pet owners", "Retention", "Unknown tone", 6);

        Assert.Equal("Versus", r.RecommendedModeKey);
        Assert.Equal(5, r.SuggestedSlotCount);
        Assert.Equal("Cinematic", r.SuggestedTone);
        Assert.InRange(r.Suggestions.Count, 1, 3);
        Assert.All(r.Suggestions, s => Assert.False(string.IsNullOrWhiteSpace(s.Title)));
    }

    [Fact]
    public void Tts_cost_depends_on_provider_and_ignores_empty_text()
    {
        var cost = new RankingCreditCostEstimator();

        Assert.Equal(50.0, cost.EstimateTts("ElevenLabs", 1400));
        Assert.Equal(0.0, cost.EstimateTts("Manual", 1400));
        // A negative length costs nothing rather than a negative amount.
        Assert.Equal(0.0, cost.EstimateTts("ElevenLabs", -5));
    }
}
