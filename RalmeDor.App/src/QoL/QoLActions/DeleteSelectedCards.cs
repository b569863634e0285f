/*
 * Removes the cards selected in the UI from GlobalCardStorage, first dropping the beat-music
 * preview cache of any card of that kind. It reads the selection once, deletes each id on its own
 * with failures counted rather than thrown, and then always clears the selection. The result is
 * true when at least one id was either removed or already missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Serilog;
using RalmeDor.App.Services;
using RalmeDor.App.Services.Rendering;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;

namespace RalmeDor.App.QoL.QoLActions;

internal static class DeleteSelectedCards
{
    /// <summary>
    /// QoL action: remove the selected cards.
    /// 
    /// Logs:
    /// - [QOL_DELETE] Execute started / selection count
    /// - [QOL_DELETE_ITEM_FAIL] Item-level failure with CardId
    /// - [QOL_DELETE_DONE] Final summary
    /// </summary>
    public static bool Execute()
    {
        Log.Information("[QOL_DELETE] Execute started.");

        IReadOnlyList<Guid> selectedIds;
        try
        {
            selectedIds = RenderSelectionService.UiGetSelectedCardIds();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_DELETE] Failed to retrieve selected card IDs. Fix: ensure selection service is initialized on UI thread.");
            return false;
        }

        // Unlike the V1 variant, an empty selection here only logs and shows no status message.
        if (selectedIds == null || selectedIds.Count == 0)
        {
            Log.Debug("[QOL_DELETE] No cards selected.");
            return false;
        }

        Log.Information("[QOL_DELETE] Deleting {Count} selected card(s).", selectedIds.Count);

        var removed = 0;
        var missing = 0;
        var errors = 0;

        foreach (var id in selectedIds)
        {
            try
            {
                // Get is called on every id with no empty-id check; a null card simply skips the
                // cache step.
                var card = GlobalCardStorage.Get(id);
                if (card?.Kind == ObdemexCardKind.BeatMusic)
                {
                    // This runs before Unregister; if it throws, the card counts as an error and
                    // stays registered.
                    RalmeDor.App.Features.BeatMusic.BeatMusicVariantPreviewCacheManager.DeleteCardCache(id);
                }

                if (GlobalCardStorage.Unregister(id))
                {
                    removed++;
                }
                else
                {
                    missing++;
                }
            }
            catch (Exception ex)
            {
                errors++;
                Log.Error(ex, "[QOL_DELETE_ITEM_FAIL] Could not delete card. CardId={CardId}", id);
            }
        }

        try
        {
            RenderSelectionService.UiClear();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[QOL_DELETE_CLEAR_FAIL] Failed to clear UI selection after deletion.");
        }

        Log.Information("[QOL_DELETE_DONE] Removed={Removed} Missing={Missing} Errors={Errors}", removed, missing, errors);
        // Equivalent to removed + missing > 0, so a run where every id threw returns false.
        if (removed > 0)
        {
            return true;
        }
        return missing > 0;
    }
}
