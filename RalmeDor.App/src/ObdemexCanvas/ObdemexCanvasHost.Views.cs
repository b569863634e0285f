using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Services.Rendering;
using RalmeDor.App.ObdemexCanvas.Controllers;
using RalmeDor.App.ObdemexCanvas.Views;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;

namespace RalmeDor.App.ObdemexCanvas
{
    /// <summary>
    /// One controller and view per registered card, placed on the canvas at the card's position
    /// and size. A card entering edit mode makes its stage interactive and is staged (enlarged, the
    /// rest dimmed); minimise and close on the card leave edit mode. Selection changes repaint the
    /// selection marks of every card.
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
            RenderSelectionService.Changed += OnSelectionChanged;

            foreach (var card in GlobalCardStorage.GetAll())
                OnCardCreated(card.Id);
        }

        partial void UnsubscribeCardEvents()
        {
            EngineEventBus.CardCreated -= OnCardCreated;
            EngineEventBus.CardRemoved -= OnCardRemoved;
            ObdemexCardView.MinimizeRequestedGlobal -= OnLeaveEditRequested;
            ObdemexCardView.CloseRequestedGlobal -= OnLeaveEditRequested;
            RenderSelectionService.Changed -= OnSelectionChanged;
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
                PlaceView(view, data);
            });
        }

        /// <summary>
        /// A card still at the origin while others exist gets the first free slot of a grid of
        /// its own size, kept in its data, so cards registered without a position do not pile up.
        /// </summary>
        private void PlaceView(ObdemexCardView view, ObdemexCardData data)
        {
            const double gap = 12;
            if (data.Position == default && _cards.Count > 1)
            {
                var taken = _cards.Values.Where(e => e.View != view).Select(e => e.Controller.Data.Position).ToHashSet();
                var columns = Math.Max(1, (int)((_cardCanvas.ActualWidth + gap) / (data.Size.Width + gap)));
                for (var slot = 0; ; slot++)
                {
                    var p = new Point((slot % columns) * (data.Size.Width + gap), (slot / columns) * (data.Size.Height + gap));
                    if (taken.Contains(p)) continue;
                    data.Position = p;
                    break;
                }
            }

            view.Width = data.Size.Width;
            view.Height = data.Size.Height;
            Canvas.SetLeft(view, data.Position.X);
            Canvas.SetTop(view, data.Position.Y);
            _cardCanvas.Children.Add(view);
            _cardCanvas.MinHeight = Math.Max(_cardCanvas.MinHeight, data.Position.Y + data.Size.Height);
        }

        private void OnCardRemoved(Guid cardId)
        {
            RunOnUi(() =>
            {
                if (!_cards.Remove(cardId, out var entry)) return;
                _context.Edit.EndEdit(cardId);
                if (_context.Focus.IsFocused(cardId)) _context.Focus.ClearFocus();
                _cardCanvas.Children.Remove(entry.View);
                entry.View.Dispose();
                Log.Information("[CANVAS_CARD_REMOVED] Card={CardId}", cardId);
            });
        }

        partial void OnEditChanged(Guid cardId, bool editing)
        {
            RunOnUi(() =>
            {
                // A card removed while in edit mode is no longer listed, but the rest still leave
                // the stage.
                var listed = _cards.TryGetValue(cardId, out var entry);
                if (listed)
                {
                    entry.View.SetInteractive(editing);
                    Panel.SetZIndex(entry.View, editing ? 1 : 0);
                }

                if (editing && listed)
                    ObdemexCardStageController.ActivateCard(_cardCanvas, entry.View);
                else if (!editing && !_context.Edit.IsAnyEditing)
                    ObdemexCardStageController.RestoreAll(_cardCanvas);
                else if (!editing && listed)
                    ObdemexCardStageController.RestoreCard(_cardCanvas, entry.View);
            });
        }

        private void OnSelectionChanged()
        {
            RunOnUi(() =>
            {
                foreach (var entry in _cards.Values)
                    entry.View.RefreshSelectionVisuals();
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
