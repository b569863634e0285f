/*
 * Static hub where engine code raises card, render, stage, hover and effect notifications and
 * other code subscribes to them. Most raise methods invoke their event inside a try block and log
 * through Serilog, so subscriber exceptions do not reach the code that raised the event. The
 * one-line render raisers have no such guard. Card created, media changed, focus and removed go
 * through _RaiseInternal, which fires the bus event and then the matching VisualEventRouter
 * trigger, so visual subscribers run after bus subscribers for the same card id.
 */
using Serilog;
using System;

namespace RalmeDor.Core.Infrastructure
{
    public static class EngineEventBus
    {
        /// <summary>
        /// Selects which event and which visual trigger _RaiseInternal fires. The enum is internal,
        /// so only code in this assembly can pass it to RaiseWithMeta.
        /// </summary>
        internal enum EngineEventType { CardCreated, CardMediaChanged, CardFocusRequested, CardRemoved }
        private static readonly object _sync = new();

        /// <summary>
        /// Subscribers receive the card id and the target after it has been trimmed.
        /// </summary>
        public static event Action<Guid, string> CreatorTargetTabRequested;

        public static void RaiseCreatorTargetTabRequested(Guid cardId, string target)
        {
            // An empty card id or a blank target is dropped without raising the event or logging.
            if (cardId == Guid.Empty || string.IsNullOrWhiteSpace(target)) return;
            try
            {
                // Invoking the multicast delegate stops at the first subscriber that throws, so
                // later subscribers miss the event and the debug line is skipped. The exception is
                // logged below. The same holds for every raiser here that uses a single Invoke.
                CreatorTargetTabRequested?.Invoke(cardId, target.Trim());
                Serilog.Log.Debug("[ENGINE_EVENT] CreatorTargetTabRequested → Card={CardId} Target={Target}", cardId, target);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[ENGINE_EVENT_FAIL] CreatorTargetTabRequested failed for {CardId}", cardId);
            }
        }

        public static event Action<Guid> CardCreated;
        public static event Action<Guid> CardFocusRequested;
        public static event Action<Guid> CardRemoved;
        public static event Action<Guid> CardMediaChanged;
        public static event Action StageRestored;
        public static event Action<Guid> CardRenderComplete;
        public static event Action<Guid> CardRenderFailed;
        public static event Action<Guid> CardRenderCancelled;
        public static event Action<Guid> RenderRequested;
        public static event Action<Guid> RenderCancelRequested;
        public static event Action<Guid> CardRenderPending;
        public static event Action<Guid> CardRenderStarted;
        public static event Action<Guid> CardRenderCompleted;
        /// <summary>
        /// The arguments are card id, job id and output path, in the order
        /// RaiseCardRenderFinalOutputReady passes them.
        /// </summary>
        public static event Action<Guid, Guid, string> CardRenderFinalOutputReady;
        public static event Action<Guid, string> EffectChanged;
        public static event Action<int> DropCompleted;

        /// <summary>
        /// There is no try here, so an exception from a CardRenderCancelled subscriber propagates
        /// to the caller. The same holds for the three one-line raisers below.
        /// </summary>
        public static void RaiseCardRenderCancelled(Guid id) => CardRenderCancelled?.Invoke(id);

        public static event Action<Guid, double, string> CardRenderProgress;

        public static void RaiseCardRenderPending(Guid id) => CardRenderPending?.Invoke(id);
        public static void RaiseCardRenderComplete(Guid id) => CardRenderComplete?.Invoke(id);
        public static void RaiseCardRenderFailed(Guid id) => CardRenderFailed?.Invoke(id);
        /// <summary>
        /// outputPath may be null. It is logged as an empty string but passed to subscribers
        /// unchanged.
        /// </summary>
        public static void RaiseCardRenderFinalOutputReady(Guid cardId, Guid jobId, string outputPath)
        {
            try
            {
                CardRenderFinalOutputReady?.Invoke(cardId, jobId, outputPath);
                Serilog.Log.Information(
                    "[ENGINE_EVENT] CardRenderFinalOutputReady → Card={CardId} Job={JobId} Output={Output}",
                    cardId,
                    jobId,
                    outputPath ?? string.Empty);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(
                    ex,
                    "[ENGINE_EVENT_FAIL] RaiseCardRenderFinalOutputReady failed for Card={CardId} Job={JobId}",
                    cardId,
                    jobId);
            }
        }

        public static event Action StageIdle;
        public static event Action<Guid> StageFocusChanged;
        /// <summary>
        /// Hover notifications that reach subscribers go through RaiseCardHoverEnter and
        /// RaiseCardHoverLeave.
        /// </summary>
        public static void RaiseCardHoverDetected(Guid id)
        {
            // no-op
        }

        /// <summary>
        /// The static constructor runs once, on the first use of the type, before any raise or
        /// subscription on it.
        /// </summary>
        static EngineEventBus()
        {
            Serilog.Log.Information("✅ EngineEventBus initialized with Meta support");
        }

        // === EFFECT CHANGE ===
        public static void RaiseEffectChanged(Guid cardId, string effect)
        {
            try
            {
                EffectChanged?.Invoke(cardId, effect);
                Serilog.Log.Debug("[EVENTBUS_EFFECT_CHANGE] Card={CardId} Effect={Effect}", cardId, effect);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[EVENTBUS_EFFECT_CHANGE_FAIL] Fix: verify EffectChanged subscribers.");
            }
        }

        // === DROP COMPLETE ===
        public static void RaiseDropCompleted(int count)
        {
            try
            {
                DropCompleted?.Invoke(count);
                Serilog.Log.Debug("[EVENTBUS_DROP_COMPLETE] Count={Count}", count);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[EVENTBUS_DROP_COMPLETE_FAIL] Fix: verify DropCompleted subscribers.");
            }
        }

        /// <summary>
        /// This fires CardFocusRequested only. RaiseCardFocus also goes through _RaiseInternal and
        /// starts the visual focus trigger after the same event.
        /// </summary>
        public static void RaiseCardFocusRequested(Guid cardId)
        {
            try
            {
                CardFocusRequested?.Invoke(cardId);
                Serilog.Log.Information("[ENGINE_EVENT] CardFocusRequested → {CardId}", cardId);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[ENGINE_EVENT_FAIL] RaiseCardFocusRequested failed for {CardId}", cardId);
            }
        }

        public static void RaiseStageIdle()
        {
            try
            {
                StageIdle?.Invoke();
                Serilog.Log.Information("[ENGINE_EVENT] StageIdle");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[ENGINE_EVENT_FAIL] RaiseStageIdle failed");
            }
        }

        public static void RaiseCardRenderProgress(Guid cardId, double progress, string stage)
        {
            try
            {
                // Unlike the other guarded raisers, this one does not log on success.
                CardRenderProgress?.Invoke(cardId, progress, stage);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[ENGINE_EVENT_FAIL] RaiseCardRenderProgress failed for {CardId}", cardId);
            }
        }

        public static void RaiseStageFocusChanged(Guid cardId)
        {
            try
            {
                StageFocusChanged?.Invoke(cardId);
                Serilog.Log.Information("[ENGINE_EVENT] StageFocusChanged → {CardId}", cardId);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[ENGINE_EVENT_FAIL] RaiseStageFocusChanged failed for {CardId}", cardId);
            }
        }

        // === Media & Visual Pipeline ===
        public static void RaiseCardCreated(Guid cardId) =>
            _RaiseInternal(EngineEventType.CardCreated, cardId, null);

        /// <summary>
        /// This and the two raisers beside it fire their bus event first and then the matching
        /// VisualEventRouter trigger, for example CardMediaChanged followed by the MediaUpdate
        /// animation.
        /// </summary>
        public static void RaiseCardMediaChanged(Guid cardId) =>
            _RaiseInternal(EngineEventType.CardMediaChanged, cardId, null);

        public static void RaiseCardFocus(Guid cardId) =>
            _RaiseInternal(EngineEventType.CardFocusRequested, cardId, null);

        /// <summary>
        /// Calls VisualEventRouter.OnCardMediaChanged directly without raising CardMediaChanged, so
        /// bus subscribers are not notified. newIndex is only logged.
        /// </summary>
        public static void RaiseCardSlideChanged(Guid cardId, int newIndex)
        {
            try
            {
                VisualEventRouter.OnCardMediaChanged(cardId);
                Serilog.Log.Information("[EVENT] Card {CardId} → SlideChanged to {Index}", cardId, newIndex);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[EVENT_FAIL] SlideChanged event failed for {CardId}", cardId);
            }
        }

        public static void RaiseStageRestored()
        {
            try
            {
                StageRestored?.Invoke();
                Serilog.Log.Information("[ENGINE_EVENTBUS_STAGE_RESTORED] Stage restore broadcast successful.");
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[ENGINE_EVENTBUS_STAGE_RESTORED_FAIL] Stage restore broadcast failed.");
            }
        }

        /// <summary>
        /// CardRemoved subscribers run first, then VisualEventRouter.OnCardUndoRemove.
        /// </summary>
        public static void RaiseCardRemoved(Guid cardId) =>
            _RaiseInternal(EngineEventType.CardRemoved, cardId, null);

        /// <summary>
        /// Uses the same dispatch as the public raisers. meta appears only in the debug log line
        /// and is not passed to subscribers.
        /// </summary>
        internal static void RaiseWithMeta(EngineEventType type, Guid cardId, object meta)
        {
            _RaiseInternal(type, cardId, meta);
        }

        private static void _RaiseInternal(EngineEventType type, Guid cardId, object meta)
        {
            string metaToString;
            // A throwing ToString override would otherwise stop the raise before dispatch, so its
            // failure is replaced with a fixed text.
            try { metaToString = meta?.ToString() ?? "none"; } catch { metaToString = "meta-toString-failed"; }

            // Single debug log to limit overhead
            if (Log.IsEnabled(Serilog.Events.LogEventLevel.Debug))
                Log.Debug("[ENGINE_EVENTBUS] Raised Type={Type} Card={CardId} Meta={Meta}", type, cardId, metaToString);

            try
            {
                // Bus subscribers run before the visual trigger. If a bus subscriber throws, the
                // catch below skips the visual trigger for that raise. Any other enum value
                // matches no case and does nothing.
                switch (type)
                {
                    case EngineEventType.CardCreated:
                        CardCreated?.Invoke(cardId);
                        VisualEventRouter.OnCardBirth(cardId);
                        break;
                    case EngineEventType.CardMediaChanged:
                        CardMediaChanged?.Invoke(cardId);
                        VisualEventRouter.OnCardMediaChanged(cardId);
                        break;
                    case EngineEventType.CardFocusRequested:
                        CardFocusRequested?.Invoke(cardId);
                        VisualEventRouter.OnCardFocus(cardId);
                        break;
                    case EngineEventType.CardRemoved:
                        CardRemoved?.Invoke(cardId);
                        VisualEventRouter.OnCardUndoRemove(cardId);
                        break;
                }
            }
            catch (Exception ex)
            {
                // The stack trace and the inner exception's message are written as separate
                // properties next to the exception.
                Log.Error(ex,
                    "❌ EngineEventBus dispatch failed | Type: {Type} | Card: {CardId} | Meta: {Meta} | Stack: {Stack} | Inner: {Inner}",
                    type, cardId, metaToString, ex.StackTrace ?? "no-trace", ex.InnerException?.Message ?? "none");
            }
        }

        // --- Card hover enter / leave ---
        public static event Action<Guid> CardHoverEnter;
        public static event Action<Guid> CardHoverLeave;

        /// <summary>
        /// Both hover raisers write their debug line only after every subscriber has returned.
        /// </summary>
        public static void RaiseCardHoverEnter(Guid cardId)
        {
            try
            {
                CardHoverEnter?.Invoke(cardId);
                Serilog.Log.Debug("[EVENTBUS_RAISE] CardHoverEnter → {CardId}", cardId);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[EVENTBUS_FAIL] RaiseCardHoverEnter failed");
            }
        }

        public static void RaiseCardHoverLeave(Guid cardId)
        {
            try
            {
                CardHoverLeave?.Invoke(cardId);
                Serilog.Log.Debug("[EVENTBUS_RAISE] CardHoverLeave → {CardId}", cardId);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[EVENTBUS_FAIL] RaiseCardHoverLeave failed");
            }
        }

        // --- helper to safely invoke handlers and isolate exceptions per-handler ---
        private static void InvokeSafe(Action<Guid> evt, Guid cardId)
        {
            // Walks the invocation list one delegate at a time, so a throwing handler is logged
            // and the remaining handlers still receive the id. A null event returns at once.
            if (evt == null) return;
            foreach (var d in evt.GetInvocationList())
            {
                try { ((Action<Guid>)d).Invoke(cardId); }
                catch (Exception ex) { Serilog.Log.Error(ex, "[ENGINE_EVENTBUS] Handler failed Action<Guid> Card={CardId}", cardId); }
            }
        }
        /// <summary>
        /// Gives the same per-handler isolation for handlers that take a card id and a double
        /// value.
        /// </summary>
        private static void InvokeSafe(Action<Guid, double> evt, Guid cardId, double value)
        {
            if (evt == null) return;
            foreach (var d in evt.GetInvocationList())
            {
                try { ((Action<Guid, double>)d).Invoke(cardId, value); }
                catch (Exception ex) { Serilog.Log.Error(ex, "[ENGINE_EVENTBUS] Handler failed Action<Guid,double> Card={CardId}", cardId); }
            }
        }

        /// <summary>
        /// This raiser and RaiseRenderCancelRequested only notify subscribers; they do not start or
        /// stop rendering themselves.
        /// </summary>
        public static void RaiseRenderRequested(Guid cardId)
        {
            try
            {
                RenderRequested?.Invoke(cardId);
                Serilog.Log.Information("[ENGINE_EVENT] RenderRequested → {CardId}", cardId);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[ENGINE_EVENT_FAIL] RaiseRenderRequested failed for {CardId}", cardId);
            }
        }

        public static void RaiseRenderCancelRequested(Guid cardId)
        {
            try
            {
                RenderCancelRequested?.Invoke(cardId);
                Serilog.Log.Information("[ENGINE_EVENT] RenderCancelRequested → {CardId}", cardId);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "[ENGINE_EVENT_FAIL] RaiseRenderCancelRequested failed for {CardId}", cardId);
            }
        }
    }
}
