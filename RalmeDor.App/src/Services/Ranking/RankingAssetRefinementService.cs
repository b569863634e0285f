/*
 * Refines the image assets for a card's ranking slots by adding an action-specific phrase to each
 * slot's search query and running one asset search per slot. RefineUnlockedSlotsAsync goes through
 * every unlocked slot in rank order and calls RefineSlotAsync for each. RefineSlotAsync puts the
 * refined query in the slot's override field so the search service tries it first. It then
 * restores the old override, whatever the outcome. On success the slot switches to the downloaded
 * local image and its counters advance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;
using Serilog;

namespace RalmeDor.App.Services.Ranking;

public sealed class RankingAssetRefinementService
{
    private static readonly ILogger Log = Serilog.Log.ForContext<RankingAssetRefinementService>();
    private readonly RankingAssetSearchService _assetSearch = new();

    /// <summary>
    /// Returns how many slots got a new image, or zero when the card, its header or its slot list
    /// is null.
    /// </summary>
    public async Task<int> RefineUnlockedSlotsAsync(
        ObdemexCardData card,
        string action,
        CancellationToken ct)
    {
        if (card?.RankingHeader == null || card.RankingSlots == null)
        {
            return 0;
        }

        var changed = 0;
        // ToList takes a snapshot, so slots are refined one after another in rank order, with ties
        // broken by slot id.
        var slots = card.RankingSlots
            .Where(x => !x.LockedAssetFlag)
            .OrderBy(x => x.RankNumber)
            .ThenBy(x => x.SlotId)
            .ToList();

        foreach (var slot in slots)
        {
            // A cancellation that happens inside a slot's search is caught by RefineSlotAsync and
            // reported as false; this check then throws before the next slot starts.
            ct.ThrowIfCancellationRequested();

            var ok = await RefineSlotAsync(
                card,
                slot,
                action,
                ct).ConfigureAwait(false);

            if (ok)
            {
                changed++;
            }
        }

        return changed;
    }

    public async Task<bool> RefineSlotAsync(
        ObdemexCardData card,
        RankingSlot slot,
        string action,
        CancellationToken ct)
    {
        if (card?.RankingHeader == null || slot == null)
        {
            return false;
        }

        // Kept so the finally block can restore it, because the refined text should steer only
        // this one search; the search history keeps the refined text.
        var originalQuery = slot.QueryOverrideText;
        var refinedQuery = BuildRefinedQuery(
            slot,
            card.RankingHeader.Line1Text,
            action);

        if (string.IsNullOrWhiteSpace(refinedQuery))
        {
            return false;
        }

        slot.QueryOverrideText = refinedQuery;
        slot.SearchHistory ??= new List<string>();
        if (!slot.SearchHistory.Contains(refinedQuery, StringComparer.OrdinalIgnoreCase))
        {
            slot.SearchHistory.Add(refinedQuery);
        }

        try
        {
            var result = await _assetSearch.SearchAndDownloadAsync(
                card.Id,
                slot,
                card.RankingHeader.Line1Text,
                card.RankingHeader.StylePresetKey,
                ct).ConfigureAwait(false);

            if (!result.Success)
            {
                return false;
            }

            slot.SourceType = RankingSourceType.GeneratedImage;
            slot.SourcePathOrUrl = result.LocalPath;
            slot.AssetAttributionText = result.Attribution;
            slot.AssetBadgeText = action;
            // Records the query that actually found the image, which can be a fallback query built
            // by the search service rather than the refined one.
            slot.CandidateSourceKey = result.SearchQuery;
            slot.CandidateIndex++;
            slot.RefinementCount++;
            slot.State = RankingSlot.RankingSlotState.UsingGeneratedImage;
            slot.RefreshMediaKindFromSource();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "[RCE_ASSET_REFINE_FAIL] Card={CardId} Slot={SlotId} Action={Action}",
                card.Id,
                slot.SlotId,
                action);
            return false;
        }
        finally
        {
            slot.QueryOverrideText = originalQuery;
        }
    }

    /// <summary>
    /// Example: override "red car" with action "More realistic" gives "red car realistic photo".
    /// With no override, the slot's effective query for the topic is the base, and any unlisted
    /// action appends " best match".
    /// </summary>
    private static string BuildRefinedQuery(
        RankingSlot slot,
        string topic,
        string action)
    {
        var baseQuery = !string.IsNullOrWhiteSpace(slot.QueryOverrideText)
            ? slot.QueryOverrideText
            : slot.GetEffectiveSearchQuery(topic);

        var refined = action switch
        {
            "Next image" => baseQuery + " alternate angle",
            "More cinematic" => baseQuery + " cinematic dramatic lighting",
            "More realistic" => baseQuery + " realistic photo",
            _ => baseQuery + " best match"
        };

        return refined.Trim();
    }
}
