using System;
using System.Collections.Generic;
using RalmeDor.App.ObdemexCanvas.Controllers;
using RalmeDor.App.ObdemexCanvas.Views;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Obdemex.Storage;

namespace RalmeDor.App.ObdemexCanvas
{
    /// <summary>
    /// One controller and view per registered card. A card entering edit mode makes its stage
    /// interactive; minimise and close on the card leave edit mode.
    /// </summary>
    public sealed partial class ObdemexCanvasHost
    {
        private readonly Dictionary<Guid, (ObdemexCardController Controller, ObdemexCardView View)> _cards = new();

        partial void SubscribeCardEvents()
        {
            EngineEventBus.CardCreated += OnCardCreated;
            EngineEventBus.CardRemoved += OnCardRemoved;
            ObdemexCardView.MinimizeRequestedGlobal += OnLeaveEditRequested;
            ObdemexCardView.CloseRequestedGlobal += OnLeaveEditRequested;

            foreach (var card in GlobalCardStorage.GetAll())
                OnCardCreated(card.Id);
        }

        partial void UnsubscribeCardEvents()
        {
            EngineEventBus.CardCreated -= OnCardCreated;
            EngineEventBus.CardRemoved -= OnCardRemoved;
            ObdemexCardView.MinimizeRequestedGlobal -= OnLeaveEditRequested;
            ObdemexCardView.CloseRequestedGlobal -= OnLeaveEditRequested;
        }

        /// <summary>
        /// The entry is stored before AttachView registers the card again, so nothing builds a
        /// second view for it.
        /// </summary>
        private void OnCardCreated(Guid cardId)
        {
            RunOnUi(() =>
            {
                if (_cards.ContainsKey(cardId)) return;
                var data = GlobalCardStorage.Get(cardId);
                if (data == null) return;

                var controller = new ObdemexCardController(data, _context);
                var view = new ObdemexCardView();
                view.AttachContext(_context);
                _cards[cardId] = (controller, view);
                controller.AttachView(view);
                ObdemexCardFocusEffectController.Register(view, cardId);
                _cardPanel.Children.Add(view);
            });
        }

        private void OnCardRemoved(Guid cardId)
        {
            RunOnUi(() =>
            {
                if (!_cards.Remove(cardId, out var entry)) return;
                _context.Edit.EndEdit(cardId);
                if (_context.Focus.IsFocused(cardId)) _context.Focus.ClearFocus();
                _cardPanel.Children.Remove(entry.View);
                entry.View.Dispose();
                Log.Information("[CANVAS_CARD_REMOVED] Card={CardId}", cardId);
            });
        }

        partial void OnEditChanged(Guid cardId, bool editing)
        {
            RunOnUi(() =>
            {
                if (_cards.TryGetValue(cardId, out var entry))
                    entry.View.SetInteractive(editing);
            });
        }

        private void OnLeaveEditRequested(Guid cardId)
        {
            RunOnUi(() =>
            {
                if (_cards.TryGetValue(cardId, out var entry))
                    entry.Controller.RequestReset();
            });
        }
    }
}
