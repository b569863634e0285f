/*
 * Static event hub through which any code can announce that a card controller was focused, asked
 * to edit, or asked to render. Raising an event with no subscribers does nothing.
 */
using System;
using RalmeDor.App.ObdemexCanvas.Controllers;

namespace RalmeDor.App.ObdemexCanvas.Core;

public static class ObdemexCanvasEvents
{
    public static event Action<ObdemexCardController>? CardFocused;

    public static event Action<ObdemexCardController>? CardEditRequested;

    public static event Action<ObdemexCardController>? CardRenderRequested;

    public static void RaiseCardFocused(ObdemexCardController controller)
    {
        CardFocused?.Invoke(controller);
    }

    public static void RaiseCardEditRequested(ObdemexCardController controller)
    {
        CardEditRequested?.Invoke(controller);
    }

    public static void RaiseCardRenderRequested(ObdemexCardController controller)
    {
        CardRenderRequested?.Invoke(controller);
    }

    /// <summary>
    /// Clears the subscribers of all three events at once, so later raises do nothing until
    /// handlers subscribe again.
    /// </summary>
    public static void Reset()
    {
        CardFocused = null;
        CardEditRequested = null;
        CardRenderRequested = null;
    }
}
