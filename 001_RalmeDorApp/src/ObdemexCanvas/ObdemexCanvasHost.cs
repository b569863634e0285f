using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Features.EarlyAccess;
using RalmeDor.App.ObdemexCanvas.Context;
using RalmeDor.App.ObdemexCanvas.Controllers;
using RalmeDor.App.ObdemexCanvas.Views;
using RalmeDor.App.UI;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Storage;
using ILogger = Serilog.ILogger;

namespace RalmeDor.App.ObdemexCanvas
{
    /// <summary>
    /// The card canvas of the main window: creates cards with their controller and view, lays the
    /// views out, and follows focus, edit mode and removal through one shared context hub. The
    /// canvas is in overview while no card is in edit mode.
    /// </summary>
    public sealed class ObdemexCanvasHost : UserControl
    {
        private static readonly ILogger Log = Serilog.Log.ForContext("Component", "ObdemexCanvas.ObdemexCanvasHost");

        public static ObdemexCanvasHost? Instance { get; private set; }

        private readonly ObdemexCanvasContextHub _context = new();
        private readonly Dictionary<Guid, (ObdemexCardController Controller, ObdemexCardView View)> _cards = new();
        private readonly WrapPanel _cardPanel = new() { Margin = new Thickness(12) };

        public ObdemexCanvasHost()
        {
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _cardPanel
            };

            _context.Focus.FocusChanged += OnFocusChanged;
            _context.Edit.EditChanged += OnEditChanged;

            Loaded += (_, _) =>
            {
                Instance = this;
                EngineEventBus.CardRemoved += OnCardRemoved;
                EngineEventBus.CardCreated += OnCardCreated;
                ObdemexCardView.MinimizeRequestedGlobal += OnLeaveEditRequested;
                ObdemexCardView.CloseRequestedGlobal += OnLeaveEditRequested;
            };
            Unloaded += (_, _) =>
            {
                EngineEventBus.CardRemoved -= OnCardRemoved;
                EngineEventBus.CardCreated -= OnCardCreated;
                ObdemexCardView.MinimizeRequestedGlobal -= OnLeaveEditRequested;
                ObdemexCardView.CloseRequestedGlobal -= OnLeaveEditRequested;
                if (ReferenceEquals(Instance, this)) Instance = null;
            };
            Instance = this;
        }

        public bool IsOverviewMode => !_context.Edit.IsAnyEditing;

        /// <summary>
        /// Delete acts on the selection only in overview, so keys pressed inside an open editor
        /// never remove cards.
        /// </summary>
        public bool CanDeleteSelectedCardsFromGlobalDelete() => IsOverviewMode;

        public static ObdemexCardData? GetFocusedCard()
        {
            var id = GlobalCardStorage.GetCurrentlyFocusedCardId();
            return id.HasValue ? GlobalCardStorage.Get(id.Value) : null;
        }

        /// <summary>
        /// Creates a card of the given kind and puts it on the canvas. Kinds closed in this build
        /// and a licence refusal create nothing and return null.
        /// </summary>
        public ObdemexCardData? SpawnCard(ObdemexCardKind kind, string entryPoint, bool focus)
        {
            if (!IsCreationAllowed(kind))
            {
                Log.Information("[CANVAS_SPAWN_BLOCKED] Kind={Kind} EntryPoint={EntryPoint} Reason=EarlyAccess", kind, entryPoint);
                UiFeedback.SetStatus($"{kind} cards are not available in this Early Access build.", autoRevertSeconds: 3);
                return null;
            }

            if (!LicenseService.Instance.CanCreateNewCard(out var reason))
            {
                Log.Warning("[CANVAS_SPAWN_BLOCKED] Kind={Kind} EntryPoint={EntryPoint} Reason={Reason}", kind, entryPoint, reason);
                UiFeedback.Toast(reason);
                return null;
            }

            var data = new ObdemexCardData
            {
                Kind = kind,
                Title = $"{kind} {_cards.Count + 1}"
            };

            var controller = AddCardView(data);

            if (focus)
                controller.RequestFocus();

            Log.Information("[CANVAS_SPAWN_OK] Card={CardId} Kind={Kind} EntryPoint={EntryPoint}", data.Id, kind, entryPoint);
            return data;
        }

        /// <summary>
        /// The entry is stored before AttachView registers the card, so the CardCreated event
        /// that registration raises finds it and builds no second view.
        /// </summary>
        private ObdemexCardController AddCardView(ObdemexCardData data)
        {
            var controller = new ObdemexCardController(data, _context);
            var view = new ObdemexCardView();
            view.AttachContext(_context);
            _cards[data.Id] = (controller, view);
            controller.AttachView(view);
            ObdemexCardFocusEffectController.Register(view, data.Id);
            _cardPanel.Children.Add(view);
            return controller;
        }

        /// <summary>
        /// Cards registered elsewhere (drops, scans, undo) get their view here.
        /// </summary>
        private void OnCardCreated(Guid cardId)
        {
            RunOnUi(() =>
            {
                if (_cards.ContainsKey(cardId)) return;
                var data = GlobalCardStorage.Get(cardId);
                if (data != null) AddCardView(data);
            });
        }

        private static bool IsCreationAllowed(ObdemexCardKind kind) => kind switch
        {
            ObdemexCardKind.Standard => EarlyAccessFeatureFlags.AllowStandardCardCreation,
            ObdemexCardKind.Ranking => EarlyAccessFeatureFlags.AllowRankingCardCreation,
            ObdemexCardKind.BeatMusic or ObdemexCardKind.Audio => EarlyAccessFeatureFlags.AllowBeatMusicCardCreation,
            _ => true
        };

        private void OnFocusChanged(Guid? cardId)
        {
            if (cardId.HasValue)
                GlobalCardStorage.SetFocusedCard(cardId.Value);
            else if (GlobalCardStorage.GetCurrentlyFocusedCardId() is Guid previous)
                GlobalCardStorage.ClearFocusIfMatching(previous);
        }

        private void OnEditChanged(Guid cardId, bool editing)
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

        private void RunOnUi(Action action)
        {
            try
            {
                if (Dispatcher.CheckAccess()) action();
                else Dispatcher.BeginInvoke(action);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[CANVAS_UI_ACTION_FAIL]");
            }
        }
    }
}
