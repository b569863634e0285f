/*
 * Deletes the cards selected in the UI from GlobalCardStorage and reports the outcome in the
 * status bar and as a toast. The selection is read once up front. Each id is unregistered on its
 * own so one failure does not stop the rest, and the UI selection is cleared afterward whatever
 * the per-card results. The return value tells the router whether to mark the key handled.
 */
using System;
using System.Collections.Generic;
using Serilog;
using RalmeDor.App.Services.Rendering;
using RalmeDor.Core.Obdemex.Storage;

namespace RalmeDor.App.QoL.Actions;

internal static class DeleteSelectedCardsV1
{
    static readonly ILogger Log = Serilog.Log.ForContext("Component", "QoL.DeleteSelectedCardsV1");

    public static bool Execute(string source)
    {
        IReadOnlyList<Guid> selected;
        try
        {
            // IMPORTANT:
            // Use UI thread selection. Renderer must not drive UI selection.
            selected = RenderSelectionService.UiGetSelectedCardIds();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_DELETE] Failed to get UI selected ids. Source={Source}", source);
            return false;
        }

        // An empty selection shows a short status and returns false, so the Delete key is left
        // unhandled.
        if (selected == null || selected.Count == 0)
        {
            UI.UiFeedback.SetStatus("Nothing selected (Delete).");
            UI.UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(1.6));
            return false;
        }

        var removed = 0;
        var missing = 0;
        var errors = 0;

        foreach (var id in selected)
        {
            // Empty ids count as neither removed nor missing.
            if (id == Guid.Empty) continue;

            try
            {
                // False means storage held no card with this id.
                if (GlobalCardStorage.Unregister(id))
                    removed++;
                else
                    missing++;
            }
            catch (Exception ex)
            {
                errors++;
                Log.Error(ex, "[QOL_DELETE_ITEM_FAIL] CardId={CardId}", id);
            }
        }

        // Clear selection on UI thread.
        try
        {
            // Runs even when every card failed, so the selection never keeps ids that were just
            // removed.
            RenderSelectionService.UiClear();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[QOL_DELETE_CLEAR_FAIL]");
        }

        Log.Information("[QOL_DELETE_DONE] Removed={Removed} Missing={Missing} Errors={Errors} Source={Source}",
            removed, missing, errors, source);

        // Any per-item exception switches both messages to the error wording, even when some cards
        // were removed.
        if (errors > 0)
        {
            UI.UiFeedback.SetStatus("Delete finished with errors. Check logs.");
            UI.UiFeedback.Toast($"Delete: {removed} removed, {errors} errors");
        }
        else
        {
            UI.UiFeedback.SetStatus($"Deleted {removed} cards.");
            UI.UiFeedback.Toast($"Deleted {removed} cards");
        }

        // Example: ids {A, B} with A removed and B not found give removed=1 and missing=1, so it
        // returns true. If every id is empty or throws, the sum is 0 and it returns false, even
        // though the "Deleted 0 cards" status was shown.
        UI.UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(1.4));

        // If nothing existed to remove, do not mark handled.
        return removed + missing > 0;
    }
}
