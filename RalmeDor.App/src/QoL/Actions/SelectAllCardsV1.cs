/*
 * Marks every card in GlobalCardStorage as selected in the same UI selection that RenderRequestV1
 * reads, then reports the count in a status line and a toast. When a canvas host exists, it must
 * be in overview mode. Without a host, that check is skipped and selection goes ahead.
 */
using Serilog;
using RalmeDor.App.ObdemexCanvas;
using RalmeDor.App.Services.Rendering;
using RalmeDor.App.UI;
using RalmeDor.Core.Obdemex.Storage;
using System;
using System.Linq;

namespace RalmeDor.App.QoL.Actions;

/// <summary>
/// Select all cards via SSOT (UI checkboxes).
/// If ObdemexCanvas is available, select-all only works in overview mode.
/// </summary>
internal static class SelectAllCardsV1
{
    private static readonly ILogger Log =
        Serilog.Log.ForContext("Component", "QoL.SelectAllCardsV1");

    public static bool Execute(string source)
    {
        try
        {
            var host = ObdemexCanvasHost.Instance;

            // A null host does not block the action; only a host that exists and is outside
            // overview mode stops it, showing a hint for two seconds.
            if (host is not null && !host.IsOverviewMode)
            {
                Log.Debug("[QOL_SELECT_ALL] Ignored: not in overview. Source={Source}", source);
                UiFeedback.SetStatus("Select All works only in Overview (press ESC to minimize).");
                UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(2));
                return false;
            }

            // Source of truth: GlobalCardStorage
            var cards = GlobalCardStorage.GetAll()?.ToList();
            // ToList materializes the cards once, so the count and the ids come from the same
            // snapshot. Null or empty storage returns false without touching the selection.
            if (cards == null || cards.Count == 0)
                return false;

            // SSOT: UI checkboxes
            RenderSelectionService.UiSelectAllByIds(cards.Select(c => c.Id));

            Log.Information("[QOL_SELECT_ALL] Selected {Count} cards. Source={Source}", cards.Count, source);

            UiFeedback.SetStatus($"Selected {cards.Count} cards.");
            UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(1.2));
            UiFeedback.Toast($"Selected {cards.Count} cards");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_SELECT_ALL_FAIL] Source={Source}", source);
            return false;
        }
    }
}
