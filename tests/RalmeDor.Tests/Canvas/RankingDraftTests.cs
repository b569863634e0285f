/*
 * Tests for the ranking helpers. ParseItems turns a pasted list into slot titles, and BuildScript
 * orders the spoken narration. RankingTtsPlanningService and RankingTtsPlanBuilder must agree on
 * the credit estimate: the plan built by the first is passed into the second's consent summary.
 * ApplyDraft rewrites a card's slots from a draft.
 */
using RalmeDor.App.Services.Ranking;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;
using Xunit;

namespace RalmeDor.Tests.Canvas;

// Most cases go through the parts that work on headers, slots and text; the draft case builds a
// whole ObdemexCardData, which loads here.
public class RankingDraftTests
{
    [Fact]
    public void Quick_items_lose_their_rank_markers_and_are_padded_to_the_slot_count()
    {
        // Leading rank markers such as "1)", "#2." and "10 -" are stripped and the blank line is
        // skipped. The two missing slots out of five are filled with the topic plus " pick 4" and
        // " pick 5".
        var items = new RankingIdeaBuilder().ParseItems("1) Pizza\n\n#2. Tacos\n10 - Sushi", 5, "Street food");

        Assert.Equal(new[] { "Pizza", "Tacos", "Sushi", "Street food pick 4", "Street food pick 5" }, items);
        // A slot count of 0 with three input lines still yields exactly one item.
        Assert.Single(new RankingIdeaBuilder().ParseItems("a\nb\nc", 0, ""));
    }

    [Fact]
    public void Narration_counts_down_to_number_one_between_hook_and_footer()
    {
        var header = new RankingHeader { HookLine = "Crunch ranked.", FooterCtaText = "Your #1?" };
        // Rank 2 carries its own NarrationText. Rank 1 has none, so its line is built from the
        // title and ReasonText.
        var slots = new[]
        {
            new RankingSlot { RankNumber = 1, OptionalTitle = "Pizza", ReasonText = "Best crust." },
            new RankingSlot { RankNumber = 2, OptionalTitle = "Tacos", NarrationText = "Tacos take silver." }
        };

        // The slots are passed as rank 1 then rank 2, but the script runs from rank 2 down to rank
        // 1.
        var script = new RankingNarrationBuilder().BuildScript(header, slots);

        // Parts of the script are separated by a blank line, so splitting on two newlines gives
        // one entry per spoken part.
        var lines = script.Split(Environment.NewLine + Environment.NewLine);
        Assert.Equal(new[] { "Crunch ranked.", "Tacos take silver.", "At number one: Pizza. Best crust.", "Your #1?" }, lines);
    }

    [Fact]
    public void Tts_plan_needs_fresh_consent_when_the_estimate_grows()
    {
        var header = new RankingHeader
        {
            AutoBuildTts = true,
            TtsProviderKey = "ElevenLabs",
            RankingNarrationScript = new string('a', 560)
        };
        var planning = new RankingTtsPlanningService();
        var consent = new RankingTtsPlanBuilder();

        // A 560-character script with a provider set gives an estimate of 20.0 credits, which
        // needs consent because nothing has been approved yet.
        var plan = planning.BuildPlan(header);
        Assert.True(plan.RequiresConsent);
        Assert.Equal(20.0, plan.EstimatedCredits);
        Assert.EndsWith("Estimate not approved yet.", consent.BuildConsentSummary(header, plan));

        // Approval is the pair of a consent timestamp and an approved estimate. With both set to
        // this plan's values, the summary reports the estimate as approved.
        header.TtsConsentTimestamp = DateTime.UtcNow;
        header.LastApprovedTtsCreditEstimate = plan.EstimatedCredits;
        Assert.Contains("Estimate approved", consent.BuildConsentSummary(header, plan));

        // Adding 280 characters yields a new plan whose estimate is larger than the approved 20.0,
        // so the summary drops back to not approved.
        header.RankingNarrationScript += new string('b', 280);
        Assert.EndsWith("Estimate not approved yet.", consent.BuildConsentSummary(header, planning.BuildPlan(header)));
    }

    [Fact]
    public void Tts_with_no_provider_is_off_and_asks_nothing()
    {
        // A whitespace provider key turns TTS off even though AutoBuildTts is set.
        var plan = new RankingTtsPlanningService().BuildPlan(new RankingHeader { AutoBuildTts = true, TtsProviderKey = " ", RankingNarrationScript = "Hi" });

        Assert.False(plan.Enabled);
        Assert.False(plan.RequiresConsent);
        Assert.Equal(0.0, plan.EstimatedCredits);
    }

    [Fact]
    public void A_moved_entry_keeps_its_slot_and_the_rank_it_left_gets_a_new_one()
    {
        var tacos = new RankingSlot { RankNumber = 2, OptionalTitle = "Tacos" };
        var card = new ObdemexCardData
        {
            RankingSlots = new List<RankingSlot> { new RankingSlot { RankNumber = 1, OptionalTitle = "Pizza" }, tacos }
        };

        // A two-line draft for two slots. Tacos is matched to its existing slot object, which
        // moves to the front and is renumbered 1. Burger takes rank 2, and Pizza is no longer in
        // the list.
        new RankingIdeaBuilder().ApplyDraft(card, "Street food", "", "Tacos\nBurger", 2, "Cinematic", false);

        Assert.Same(tacos, card.RankingSlots[0]);
        Assert.Equal(new[] { "Tacos", "Burger" }, card.RankingSlots.Select(x => x.OptionalTitle));
        Assert.Equal(new[] { 1, 2 }, card.RankingSlots.Select(x => x.RankNumber));
    }
}
