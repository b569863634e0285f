/*
 * Fills in missing or invalid ranking settings on a card and renumbers its slots.
 * EnsureCardDefaults creates absent header and slot-list objects, replaces non-positive durations
 * and blank keys with fixed defaults, and prepares each slot while leaving values already set
 * alone. NormalizeSequentialRanks compacts ranks to 1..n and rewrites every slot key to match.
 */
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;

namespace RalmeDor.App.Services.Ranking;

public static class RankingWorkflowDefaults
{
    public static void EnsureCardDefaults(ObdemexCardData? card)
    {
        if (card == null)
        {
            return;
        }

        card.RankingHeader ??= new RankingHeader();
        card.RankingSlots ??= new List<RankingSlot>();

        // Zero or negative counts as unset: 0 becomes 2.6 seconds for stills, and the video
        // fallback likewise becomes 3.0.
        if (card.RankingHeader.DefaultStillDurationSeconds <= 0)
        {
            card.RankingHeader.DefaultStillDurationSeconds = 2.6;
        }

        if (card.RankingHeader.DefaultVideoFallbackDurationSeconds <= 0)
        {
            card.RankingHeader.DefaultVideoFallbackDurationSeconds = 3.0;
        }

        if (string.IsNullOrWhiteSpace(card.RankingHeader.WizardAudienceKey))
        {
            card.RankingHeader.WizardAudienceKey = "General";
        }

        if (string.IsNullOrWhiteSpace(card.RankingHeader.WizardGoalKey))
        {
            card.RankingHeader.WizardGoalKey = "Retention";
        }

        if (string.IsNullOrWhiteSpace(card.RankingHeader.WizardToneKey))
        {
            card.RankingHeader.WizardToneKey = "Cinematic";
        }

        if (string.IsNullOrWhiteSpace(card.RankingHeader.ContentModeKey))
        {
            card.RankingHeader.ContentModeKey = "Ranking";
        }

        if (string.IsNullOrWhiteSpace(card.RankingHeader.ActiveVariantKey))
        {
            card.RankingHeader.ActiveVariantKey = "Variant A";
        }

        // Null or whitespace-only summaries become the empty string; a non-blank one is kept.
        if (string.IsNullOrWhiteSpace(card.RankingHeader.ValidationSummary))
        {
            card.RankingHeader.ValidationSummary = string.Empty;
        }

        if (string.IsNullOrWhiteSpace(card.RankingHeader.TtsProviderKey))
        {
            card.RankingHeader.TtsProviderKey = "None";
        }

        if (string.IsNullOrWhiteSpace(card.RankingHeader.TtsVoiceKey))
        {
            card.RankingHeader.TtsVoiceKey = "Default";
        }

        card.RankingHeader.VariantSummaries ??= new List<RankingVariantSummary>();
        card.RankingHeader.GuardWarnings ??= new List<string>();

        foreach (var slot in card.RankingSlots)
        {
            slot.AttachToCard(card.Id);
            // Only blank keys are filled, from the current rank padded to two digits: rank 3 gives
            // "slot-03", rank 12 gives "slot-12".
            if (string.IsNullOrWhiteSpace(slot.SlotKey))
            {
                slot.SlotKey = $"slot-{slot.RankNumber:00}";
            }
            slot.SearchHistory ??= new List<string>();
            RankingAssetInspector.NormalizeSlot(slot, card.RankingHeader);
        }
    }

    /// <summary>
    /// Orders by rank, then SlotId, and assigns 1..n while overwriting every SlotKey: ranks 2, 7, 7
    /// become 1, 2, 3 with keys slot-01 to slot-03, and the tied pair is ordered by SlotId. The
    /// list's own order is unchanged.
    /// </summary>
    public static void NormalizeSequentialRanks(ObdemexCardData? card)
    {
        if (card?.RankingSlots == null)
        {
            return;
        }

        var orderedSlots = card.RankingSlots
            .OrderBy(s => s.RankNumber)
            .ThenBy(s => s.SlotId)
            .ToList();

        for (int i = 0; i < orderedSlots.Count; i++)
        {
            orderedSlots[i].RankNumber = i + 1;
            orderedSlots[i].SlotKey = $"slot-{orderedSlots[i].RankNumber:00}";
        }
    }
}
