/*
 * Builds the three ranking variants A, B and C for a card. Compose reads audience, goal, mode and
 * topic from the header. It takes each variant's texts and tone from the matching wizard plan
 * entry when one exists, and otherwise from the Pick helpers. It then fills in a narration script,
 * an estimated runtime and a readiness value. Selection and lock flags carry over from an existing
 * summary with the same key, and the returned list is not stored on the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingVariantComposer
{
    private readonly RankingNarrationBuilder _narrationBuilder = new();

    public IReadOnlyList<RankingVariantSummary> Compose(
        ObdemexCardData card,
        RankingIntentResolver.IntentResolution resolution,
        RankingWizardPlanner.WizardPlan? wizardPlan,
        RankingPackagingAdvisor.PackagingAdvice advice)
    {
        // A card without a header gets an empty one here, which changes the caller's card.
        card.RankingHeader ??= new RankingHeader();
        // Keys are compared case-insensitively, and two keys differing only in case make
        // ToDictionary throw.
        var existing = (card.RankingHeader.VariantSummaries ?? new List<RankingVariantSummary>())
            .ToDictionary(x => x.Key, x => x, StringComparer.OrdinalIgnoreCase);
        // Slots are ordered by rank, then by SlotId, so the narration builder gets a stable order.
        var slots = (card.RankingSlots ?? new List<RankingSlot>()).OrderBy(x => x.RankNumber).ThenBy(x => x.SlotId).ToList();

        var audience = card.RankingHeader.WizardAudienceKey;
        var goal = card.RankingHeader.WizardGoalKey;
        var mode = card.RankingHeader.ContentModeKey;
        var topic = string.IsNullOrWhiteSpace(card.RankingHeader.Line1Text) ? "your topic" : card.RankingHeader.Line1Text.Trim();
        var variants = new List<RankingVariantSummary>();

        for (var variantIndex = 0; variantIndex < 3; variantIndex++)
        {
            // Char arithmetic gives 'A', 'B' and 'C' for indices 0 to 2.
            var key = $"Variant {(char)('A' + variantIndex)}";
            // A plan entry is used only when the plan has more than variantIndex entries; a null
            // or short plan falls back to the Pick helpers for that variant.
            var plan = wizardPlan?.Variants != null && wizardPlan.Variants.Count > variantIndex
                ? wizardPlan.Variants[variantIndex]
                : null;
            // Variant C turns mode "Ranking" into "Debate", and variant B caps slots at 5 (advice
            // 8 gives 5, while 4 stays 4). A key seen before keeps its selection and lock; a new
            // key is selected only for variant A and starts unlocked.
            var variant = new RankingVariantSummary
            {
                Key = key,
                Label = key,
                ModeKey = variantIndex == 2 && mode == "Ranking" ? "Debate" : mode,
                ToneKey = plan?.StylePreset ?? PickTone(variantIndex, advice.RecommendedTone),
                AudienceKey = audience,
                GoalKey = goal,
                SuggestedSlotCount = variantIndex == 1 ? Math.Min(5, advice.RecommendedSlotCount) : advice.RecommendedSlotCount,
                Subtitle = plan?.Subtitle ?? PickSubtitle(topic, mode, variantIndex),
                HookLine = plan?.HookLine ?? PickHook(topic, advice, variantIndex),
                FooterCta = plan?.FooterCta ?? PickCta(goal, mode, variantIndex),
                PackagingSummary = plan?.Summary ?? PickSummary(advice, variantIndex),
                ViewerReaction = variantIndex == 2 ? "more disagreement and stronger comments" : advice.ViewerReaction,
                IsSelectedForBatch = existing.TryGetValue(key, out var oldValue) ? oldValue.IsSelectedForBatch : variantIndex == 0,
                IsLocked = existing.TryGetValue(key, out oldValue) && oldValue.IsLocked,
                UpdatedAtUtc = DateTime.UtcNow
            };

            // Temporary header holding only this variant's hook, CTA, topic and subtitle, so the
            // script is built from the variant's texts and not from the card's header.
            var hydrationHeader = new RankingHeader
            {
                HookLine = variant.HookLine,
                FooterCtaText = variant.FooterCta,
                Line1Text = topic,
                Line2Text = variant.Subtitle,
                AutoBuildNarration = true
            };
            variant.Script = _narrationBuilder.BuildScript(hydrationHeader, slots);
            // Runtime uses the suggested slot count and not the card's slot count; readiness uses
            // the actual slots, so all three variants get the same readiness.
            variant.EstimatedDurationSeconds = EstimateRuntime(variant.Script, variant.SuggestedSlotCount);
            variant.EstimatedReadiness = EstimateReadiness(slots);
            variants.Add(variant);
        }

        return variants;
    }

    /// <summary>
    /// Variant B swaps "Clean" for "Fast Facts", variant C gets "Dark Drama" whatever baseTone is,
    /// and variant A keeps baseTone.
    /// </summary>
    private static string PickTone(int index, string baseTone)
    {
        return index switch
        {
            1 => baseTone == "Clean" ? "Fast Facts" : baseTone,
            2 => baseTone == "Dark Drama" ? "Dark Drama" : "Dark Drama",
            _ => baseTone
        };
    }

    /// <summary>
    /// Variants A and B lowercase the mode, so mode must not be null here.
    /// </summary>
    private static string PickSubtitle(string topic, string mode, int index)
    {
        return index switch
        {
            1 => "A faster " + mode.ToLowerInvariant() + " version built to land quicker.",
            2 => "This " + topic + " order is arranged to trigger stronger comment friction.",
            _ => "The list gets stronger with every reveal in this " + mode.ToLowerInvariant() + " short."
        };
    }

    private static string PickHook(string topic, RankingPackagingAdvisor.PackagingAdvice advice, int index)
    {
        return index switch
        {
            1 => "These " + topic + " picks get stronger every second, and the top spot lands fast.",
            2 => "This " + topic + " order is built to make viewers fight the final result.",
            _ => advice.HookLine
        };
    }

    private static string PickCta(string goal, string mode, int index)
    {
        return index switch
        {
            1 => mode == "Versus" ? "Who actually wins for you?" : "Which one would you move higher?",
            2 => "Drop your own #1 in the comments.",
            _ => goal == "Authority" ? "Which one would you test first?" : "Comment your #1."
        };
    }

    private static string PickSummary(RankingPackagingAdvisor.PackagingAdvice advice, int index)
    {
        return index switch
        {
            1 => "Punchier variant with faster payoff and lower runtime pressure.",
            2 => "Debate-heavy variant tuned for comments and hotter disagreement.",
            _ => advice.Summary
        };
    }

    /// <summary>
    /// Counts script characters, not words: 270 characters gives 20 seconds. The result is
    /// the larger of that and 2.7 seconds per slot, clamped to 12–35. For example, 5 slots gives
    /// 13.5 seconds.
    /// </summary>
    private static double EstimateRuntime(string? script, int slots)
    {
        var characters = string.IsNullOrWhiteSpace(script) ? 0 : script.Length;
        // A 540-character script gives 40 seconds, which the clamp below cuts to 35.
        var narrationSeconds = characters / 13.5;
        var slotMatch = slots * 2.7;
        // An empty script with 2 slots gives 5.4, which is raised to the 12-second floor.
        return Math.Max(12, Math.Min(35, Math.Max(narrationSeconds, slotMatch)));
    }

    private static double EstimateReadiness(IReadOnlyList<RankingSlot> slots)
    {
        if (slots.Count == 0)
            return 0;

        // Share of slots with a usable local source, rounded to two places: 2 of 3 gives 0.67.
        return Math.Round((double)slots.Count(x => x.HasUsableLocalSource) / slots.Count, 2);
    }
}
