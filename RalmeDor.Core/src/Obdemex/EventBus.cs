using System;
using System.Collections.Generic;
using RalmeDor.Core.Services;

namespace RalmeDor.Core.Obdemex
{
    /// <summary>
    /// Simple event mediator (Provider → EventBus → Listeners).
    /// Enables decoupled Card ↔ Element ↔ Part ↔ Engine communication.
    /// Thread-safe with all-locks defense.
    /// </summary>
    public static class EventBus
    {
        private static readonly Dictionary<Type, List<Delegate>> _subscribers = new();
        private static readonly object _sync = new();

        /// <summary>
        /// Subscribe a handler to an event type.
        /// </summary>
        public static void Subscribe<T>(Action<T> handler)
        {
            if (handler == null) return;
            Type type = typeof(T);

            lock (_sync)
            {
                if (!_subscribers.ContainsKey(type))
                    _subscribers[type] = new List<Delegate>();

                // A handler already subscribed for this type is not added twice, so one publish
                // calls it once.
                if (!_subscribers[type].Contains(handler))
                    _subscribers[type].Add(handler);
            }
        }

        /// <summary>
        /// Unsubscribe a handler from an event type.
        /// </summary>
        public static void Unsubscribe<T>(Action<T> handler)
        {
            if (handler == null) return;
            Type type = typeof(T);

            lock (_sync)
            {
                if (_subscribers.ContainsKey(type))
                {
                    _subscribers[type].Remove(handler);
                    // Empty lists are dropped so a type with no listeners has no entry, and
                    // publish returns early for it.
                    if (_subscribers[type].Count == 0)
                        _subscribers.Remove(type);
                }
            }
        }

        /// <summary>
        /// Publish an event to all registered subscribers.
        /// LOCK DISCIPLINE: Snapshot subscribers inside lock, invoke outside to prevent deadlocks.
        /// </summary>
        public static void Publish<T>(T evt)
        {
            // The event's ToString goes into the log before any subscriber check, so events with
            // no listeners are logged too.
            LoggerService.LogInfo("EventBus", $"[EVENT] {typeof(T).Name} fired → {evt}");

            Type type = typeof(T);
            List<Delegate>? snapshot = null;

            lock (_sync)
            {
                if (_subscribers.ContainsKey(type))
                    snapshot = new List<Delegate>(_subscribers[type]);
            }

            if (snapshot == null) return;

            foreach (var d in snapshot)
            {
                // One failing handler is logged and skipped; the rest still receive the event and
                // publish does not throw.
                try
                {
                    (d as Action<T>)?.Invoke(evt);
                }
                catch (Exception ex)
                {
                    LoggerService.LogError("EventBus", $"[EVENT_HANDLER_ERROR] {type.Name} → {ex.Message}\n{ex.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Clear all subscriptions (for testing or shutdown).
        /// </summary>
        public static void ClearAll()
        {
            lock (_sync)
            {
                _subscribers.Clear();
            }
        }
    }
}
