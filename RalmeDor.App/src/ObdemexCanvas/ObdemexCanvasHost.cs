using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Features.EarlyAccess;
using RalmeDor.App.ObdemexCanvas.Context;
using RalmeDor.App.ObdemexCanvas.Controllers;
using RalmeDor.App.UI;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Licensing;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.Storage;
using ILogger = Serilog.ILogger;

namespace RalmeDor.App.ObdemexCanvas
{
    /// <summary>
    /// The card canvas of the main window: creates cards, follows focus and edit mode through one
    /// shared context hub, and places a view for every card in storage at the card's position and
    /// size (ObdemexCanvasHost.Views). The canvas is in overview while no card is in edit mode.
    /// </summary>
    public sealed partial class ObdemexCanvasHost : UserControl
    {
        private static readonly ILogger Log = Serilog.Log.ForContext("Component", "ObdemexCanvas.ObdemexCanvasHost");

        public static ObdemexCanvasHost? Instance { get; private set; }

        private readonly ObdemexCanvasContextHub _context = new();
        private readonly Canvas _cardCanvas = new() { Margin = new Thickness(12) };

        public ObdemexCanvasHost()
        {
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _cardCanvas
            };

            _context.Focus.FocusChanged += OnFocusChanged;
            _context.Edit.EditChanged += (cardId, editing) => OnEditChanged(cardId, editing);

            Loaded += (_, _) =>
            {
                Instance = this;
                SubscribeCardEvents();
            };
            Unloaded += (_, _) =>
            {
                UnsubscribeCardEvents();
                if (ReferenceEquals(Instance, this)) Instance = null;
            };
            Instance = this;
        }

        partial void SubscribeCardEvents();
        partial void UnsubscribeCardEvents();
        partial void OnEditChanged(Guid cardId, bool editing);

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
        /// Creates a card of the given kind and registers it; registration puts its view on the
        /// canvas. Kinds closed in this build and a licence refusal create nothing and return null.
        /// </summary>
        public ObdemexCardData? SpawnCard(ObdemexCardKind kind, string entryPoint, bool focus)
        {
            if (!EarlyAccessFeatureFlags.AllowsCardCreation(kind))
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
                Title = $"{kind} {GlobalCardStorage.GetAll().Count() + 1}"
            };
            if (kind == ObdemexCardKind.VideoStory)
            {
                data.VideoStory = new VideoStoryCardData();
                VideoStoryMigration.Normalize(data.VideoStory);
            }
            GlobalCardStorage.Register(data);

            if (focus)
            {
                _context.Focus.SetFocus(data.Id);
                EngineEventBus.RaiseCardFocusRequested(data.Id);
            }

            Log.Information("[CANVAS_SPAWN_OK] Card={CardId} Kind={Kind} EntryPoint={EntryPoint}", data.Id, kind, entryPoint);
            return data;
        }

        /// <summary>
        /// Focus on the canvas is the app's focused card: storage remembers it for Ctrl+Enter and
        /// the dock tools, and the stage events tell the listeners. Clearing focus lifts the dimming
        /// of the other cards.
        /// </summary>
        private void OnFocusChanged(Guid? cardId)
        {
            if (cardId.HasValue)
            {
                GlobalCardStorage.SetFocusedCard(cardId.Value);
                EngineEventBus.RaiseStageFocusChanged(cardId.Value);
            }
            else
            {
                RunOnUi(ObdemexCardFocusEffectController.ClearAll);
                if (GlobalCardStorage.GetCurrentlyFocusedCardId() is Guid previous)
                {
                    GlobalCardStorage.ClearFocusIfMatching(previous);
                    EngineEventBus.RaiseStageIdle();
                }
            }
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
