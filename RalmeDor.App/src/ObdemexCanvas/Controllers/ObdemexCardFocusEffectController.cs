/*
 * Keeps a static map from card id to view and, on each focus broadcast from EngineEventBus, marks
 * the matching card active at full opacity while every other registered card is dimmed and
 * blurred. Initialize must run before the focus subscription exists, Register adds views, and
 * ClearAll undoes the visual state without removing any registrations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using RalmeDor.App.ObdemexCanvas.Views;
using RalmeDor.Core.Infrastructure;
using ILog = Serilog.ILogger;

namespace RalmeDor.App.ObdemexCanvas.Controllers
{
    public static class ObdemexCardFocusEffectController
    {
        private static readonly ILog _log =
            Serilog.Log.ForContext("Component", nameof(ObdemexCardFocusEffectController));

        /// <summary>
        /// Keyed by card id; Register keeps the first view stored for an id and ignores later calls
        /// with the same id, even when they pass a different view.
        /// </summary>
        private static readonly Dictionary<Guid, ObdemexCardView> _registered = new();

        public static void Initialize()
        {
            // Unsubscribing first lets Initialize run more than once without doubling the handler.
            EngineEventBus.CardFocusRequested -= OnCardFocusRequested;
            EngineEventBus.CardFocusRequested += OnCardFocusRequested;
            _log.Information("[FOCUSFX_INIT] Controller ready and subscribed to EngineEventBus");
        }

        // --------------------------------------------------
        // 🔄 تسجيل البطاقة
        // --------------------------------------------------
        public static void Register(ObdemexCardView view, Guid cardId)
        {
            if (!_registered.ContainsKey(cardId))
            {
                _registered[cardId] = view;
                _log.Verbose("[FOCUSFX_REGISTER] Card registered for focus FX | Id={CardId}", cardId);
            }
        }

        // --------------------------------------------------
        // 🎯 Focus Request
        // --------------------------------------------------
        private static void OnCardFocusRequested(Guid cardId)
        {
            try
            {
                // The loop runs over a snapshot, so a Register call during it cannot break the
                // enumeration. If cardId is not registered, no card matches and every registered
                // card is dimmed.
                foreach (var kvp in _registered.ToList())
                {
                    var view = kvp.Value;
                    if (view == null) continue;

                    bool active = kvp.Key == cardId;

                    ApplyFocusFX(view, active);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[FOCUSFX_FAIL] Error applying focus FX for {CardId}", cardId);
            }
        }

        // --------------------------------------------------
        // 🧩 Apply Visual State
        // --------------------------------------------------
        private static void ApplyFocusFX(ObdemexCardView view, bool isActive)
        {
            try
            {
                var cardData = view.Data;
                if (cardData == null) return;

                // IsActive is set before the visual changes, so it still holds the new value if a
                // later visual step throws.
                cardData.IsActive = isActive;

                // A held opacity animation from edit-mode staging would hide the value set here.
                view.BeginAnimation(UIElement.OpacityProperty, null);
                if (isActive)
                {
                    view.Opacity = 1.0;
                    view.Effect = null;
                }
                else
                {
                    // Inactive cards get 0.45 opacity plus a blur of radius 6; the active card has
                    // its effect removed entirely.
                    view.Opacity = 0.45;
                    view.Effect = new BlurEffect { Radius = 6 };
                }

                _log.Verbose("[FOCUSFX_APPLIED] Card={CardId} Active={Active}", cardData.Id, isActive);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "[FOCUSFX_APPLY_FAIL] Card view FX update failed");
            }
        }

        // --------------------------------------------------
        // 🔄 Reset
        // --------------------------------------------------
        public static void ClearAll()
        {
            // Any held opacity animation is cleared before opacity is set to 1, so the local value
            // shows; registrations stay, so the next focus broadcast dims cards again.
            foreach (var view in _registered.Values)
            {
                view.BeginAnimation(UIElement.OpacityProperty, null);
                view.Opacity = 1;
                view.Effect = null;

                if (view.Data != null)
                    view.Data.IsActive = false;
            }

            _log.Information("[FOCUSFX_CLEAR] All card FX reset to default");
        }
    }
}
