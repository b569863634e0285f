/*
 * Turns card lifecycle triggers into visual events for animation code. Each trigger raises the
 * shared VisualCardEvent with an AnimationType. For birth, media change, focus and undo-remove it
 * also raises a per-kind event that carries only the card id. Delivery goes through SafeInvoke,
 * which calls subscribers one by one and logs their failures as warnings, so one broken handler
 * does not stop the rest or reach the caller. EngineEventBus calls the birth, media, focus and
 * undo-remove triggers after its own subscribers have run.
 */
using Serilog;
using System;
using RalmeDor.Core.Infrastructure.Visual;

namespace RalmeDor.Core.Infrastructure
{
    public static class VisualEventRouter
    {
        private static readonly object _sync = new();

        static VisualEventRouter()
        {
            Log.Debug("[VISUAL_ROUTER] Initialized");
        }

        // === Events ===
        public static event Action<Guid, AnimationType>? VisualCardEvent;
        /// <summary>
        /// Each per-kind event is raised after VisualCardEvent for the same trigger, so handlers of
        /// the shared event run first.
        /// </summary>
        public static event Action<Guid>? CardBirthVisual;
        public static event Action<Guid>? CardMediaChangedVisual;
        public static event Action<Guid>? CardFocusVisual;
        public static event Action<Guid>? CardUndoRemoveVisual;


        // === Trigger Methods ===
        public static void OnCardBirth(Guid cardId)
        {
            Log.Debug("[VISUAL_TRIGGER] Birth Card={CardId}", cardId);
            SafeInvoke(VisualCardEvent, cardId, AnimationType.Birth);
            SafeInvoke(CardBirthVisual, cardId);
        }

        public static void OnCardMediaChanged(Guid cardId)
        {
            Log.Debug("[VISUAL_TRIGGER] MediaChanged Card={CardId}", cardId);
            SafeInvoke(VisualCardEvent, cardId, AnimationType.MediaUpdate);
            SafeInvoke(CardMediaChangedVisual, cardId);
        }

        public static void OnCardFocus(Guid cardId)
        {
            Log.Debug("[VISUAL_TRIGGER] FocusEnter Card={CardId}", cardId);
            SafeInvoke(VisualCardEvent, cardId, AnimationType.FocusEnter);
            SafeInvoke(CardFocusVisual, cardId);
        }

        public static void OnCardUndoRemove(Guid cardId)
        {
            Log.Debug("[VISUAL_TRIGGER] UndoRemove Card={CardId}", cardId);
            SafeInvoke(VisualCardEvent, cardId, AnimationType.UndoRemove);
            SafeInvoke(CardUndoRemoveVisual, cardId);
        }

        /// <summary>
        /// Edit reuses the FocusEnter animation and raises no per-kind event, so CardFocusVisual
        /// subscribers are not told about edits.
        /// </summary>
        public static void OnCardEdit(Guid cardId)
        {
            Log.Debug("[VISUAL_TRIGGER] Edit Card={CardId}", cardId);
            SafeInvoke(VisualCardEvent, cardId, AnimationType.FocusEnter);
        }

        /// <summary>
        /// Render pending and render complete have no per-kind event; only VisualCardEvent
        /// subscribers receive them.
        /// </summary>
        public static void OnCardRenderPending(Guid cardId)
        {
            Log.Debug("[VISUAL_TRIGGER] RenderPending Card={CardId}", cardId);
            SafeInvoke(VisualCardEvent, cardId, AnimationType.RenderPending);
        }

        public static void OnCardRenderComplete(Guid cardId)
        {
            Log.Debug("[VISUAL_TRIGGER] RenderComplete Card={CardId}", cardId);
            SafeInvoke(VisualCardEvent, cardId, AnimationType.RenderComplete);
        }

        // === Safe Invocation Helpers ===
        private static void SafeInvoke(Action<Guid, AnimationType>? handler, Guid cardId, AnimationType type)
        {
            // handler is the delegate value the caller read, so subscribers added or removed
            // during this loop do not change who is called in it.
            if (handler == null) return;

            foreach (var subscriber in handler.GetInvocationList())
            {
                try
                {
                    ((Action<Guid, AnimationType>)subscriber)(cardId, type);
                }
                catch (Exception ex)
                {
                    // The failure is logged at Warning level with its message and stack, and the
                    // loop moves on to the next subscriber.
                    Log.Warning("⚠️ VisualCardEvent subscriber failed | Card: {CardId} | Type: {Type} | Error: {Error} | Stack: {Stack}",
                        cardId, type, ex.Message, ex.StackTrace ?? "no-trace");
                }
            }
        }

        private static void SafeInvoke(Action<Guid>? handler, Guid cardId)
        {
            if (handler == null) return;

            foreach (var subscriber in handler.GetInvocationList())
            {
                try
                {
                    ((Action<Guid>)subscriber)(cardId);
                }
                catch (Exception ex)
                {
                    // The per-kind events share this helper, so their failures are logged without
                    // the animation type.
                    Log.Warning("⚠️ Legacy visual subscriber failed | Card: {CardId} | Error: {Error} | Stack: {Stack}",
                        cardId, ex.Message, ex.StackTrace ?? "no-trace");
                }
            }
        }

        public static void ClearAllSubscribers()
        {
            // Field-like events can be set to null inside their own class. The lock serializes
            // concurrent clears, but raising does not take it, so a trigger already running keeps
            // using the delegate it read.
            lock (_sync)
            {
                Log.Debug("[VISUAL_ROUTER] Cleared all subscribers");
                VisualCardEvent = null;
                CardBirthVisual = null;
                CardMediaChangedVisual = null;
                CardFocusVisual = null;
                CardUndoRemoveVisual = null;
            }
        }
        public static void OnCardRenderQueued()
        {
            Log.Debug("[VISUAL_TRIGGER] RenderQueued (global)");
            try
            {
                // Guid.Empty marks a signal for the whole queue, so VisualCardEvent handlers
                // receive RenderPending with an id that matches no card.
                SafeInvoke(VisualCardEvent,
                           Guid.Empty,            // global signal
                           AnimationType.RenderPending);
            }
            catch (Exception ex)
            {
                Log.Warning("⚠️ VisualEventRouter.OnCardRenderQueued failed | Error: {Error}", ex.Message);
            }
        }
    }
}
