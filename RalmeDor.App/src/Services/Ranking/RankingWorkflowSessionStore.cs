/*
 * Saves the dock's workflow choices into the card header with a UTC timestamp; cards without a
 * header are skipped.
 */
using System;
using System.Linq;
using RalmeDor.Core.Obdemex.Models;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingWorkflowSessionStore
{
    public void Capture(ObdemexCardData? card, string? modeKey, int selectedVariantIndex)
    {
        if (card?.RankingHeader == null)
        {
            return;
        }

        card.RankingHeader.ContentModeKey = string.IsNullOrWhiteSpace(modeKey) ? "Ranking" : modeKey.Trim();
        // Negative indexes are stored as 0, but ActiveVariantKey only follows an index inside
        // VariantSummaries: -1 stores 0 and keeps the key, and 5 with three summaries stores 5 and
        // keeps it too.
        card.RankingHeader.WizardSelectedVariantIndex = Math.Max(0, selectedVariantIndex);
        card.RankingHeader.WorkflowSavedAtUtc = DateTime.UtcNow;

        if (selectedVariantIndex >= 0 && card.RankingHeader.VariantSummaries != null && card.RankingHeader.VariantSummaries.Count > selectedVariantIndex)
        {
            card.RankingHeader.ActiveVariantKey = card.RankingHeader.VariantSummaries[selectedVariantIndex].Key;
        }
    }
}
