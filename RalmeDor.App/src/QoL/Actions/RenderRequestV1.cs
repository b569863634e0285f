/*
 * Queues rendering for cards and reports the result to the user. Cards checked in the UI selection
 * take priority, and the focused canvas card is used only when none are checked. Each card is
 * raised as a render-requested event by id, followed by a self-clearing status line and a toast.
 * The return value tells the caller whether anything was queued, and any exception is logged with
 * the caller's source and turned into false.
 */
using Serilog;
using RalmeDor.App.ObdemexCanvas;
using RalmeDor.App.Services.Rendering;
using RalmeDor.App.UI;
using RalmeDor.Core.Infrastructure;
using System;
using System.Linq;

namespace RalmeDor.App.QoL.Actions;

/// <summary>
/// Enqueue render for focused card OR UI-selected cards (UI SSOT).
/// Uses EngineEventBus.RaiseRenderRequested (no direct GPU work).
/// </summary>
internal static class RenderRequestV1
{
    private static readonly ILogger Log =
        Serilog.Log.ForContext("Component", "QoL.RenderRequestV1");

    public static bool ExecuteFocusedOrUiSelected(string source)
    {
        try
        {
            // 1) UI-selected cards (SSOT for overview checkboxes)
            var selectedUi = RenderSelectionService.UiGetSelectedCardIds();
            // The property pattern also covers a null result: null or an empty list falls through
            // to the focused-card path.
            if (selectedUi is { Count: > 0 })
            {
                Log.Information("[QOL_RENDER] Render UI-selected cards. Count={Count} Source={Source}", selectedUi.Count, source);

                foreach (var id in selectedUi.Where(x => x != Guid.Empty))
                    EngineEventBus.RaiseRenderRequested(id);

                global::RalmeDor.App.UI.UiFeedback.SetStatus($"Queued render for {selectedUi.Count} cards.");
                global::RalmeDor.App.UI.UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(1.5));
                global::RalmeDor.App.UI.UiFeedback.Toast($"Render queued: {selectedUi.Count} cards");
                return true;
            }

            // 2) Fallback: focused card in canvas
            var card = ObdemexCanvasHost.GetFocusedCard();
            // This point is reached only when there is no UI selection; if there is no focused
            // card either, nothing is queued and false is returned.
            if (card == null)
            {
                Log.Debug("[QOL_RENDER] Ignored: no UI selection and no focused card. Source={Source}", source);
                return false;
            }

            Log.Information("[QOL_RENDER] Render focused card. CardId={CardId} Source={Source}", card.Id, source);
            EngineEventBus.RaiseRenderRequested(card.Id);

            global::RalmeDor.App.UI.UiFeedback.SetStatus("Queued render for focused card.");
            global::RalmeDor.App.UI.UiFeedback.ClearStatusAfter(TimeSpan.FromSeconds(1.4));
            global::RalmeDor.App.UI.UiFeedback.Toast("Render queued: focused card");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[QOL_RENDER_FAIL] Source={Source}", source);
            return false;
        }
    }
}
