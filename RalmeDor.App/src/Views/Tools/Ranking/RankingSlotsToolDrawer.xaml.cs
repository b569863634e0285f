/*
 * Shows the active ranking card's slots in a list and turns the add, remove and move buttons into
 * calls on the shared dock context. Refresh rebinds the list from the card's RankingSlots after
 * every button action and whenever the active card or its state changes. The drawer stays enabled
 * in every case, including no card and a failed refresh, so the context decides what an action
 * does without a card.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Services.Ranking.Docking;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;
using Serilog;

namespace RalmeDor.App.Views.Tools.Ranking
{
    /// <summary>
    /// Ranking tool drawer: Slots.
    ///
    /// Design notes:
    /// - Keep UI intent in the view.
    /// - Let ViewModels own behavior by delegating actions to an adapter/context.
    /// - Never silently fail: always log decisions.
    /// </summary>
    public partial class RankingSlotsToolDrawer : UserControl
    {
        private static readonly ILogger Log = Serilog.Log.ForContext<RankingSlotsToolDrawer>();

        private readonly IRankingDockContext _ctx = RankingDockContext.Instance;

        public RankingSlotsToolDrawer()
        {
            InitializeComponent();

            // The handlers on the shared singleton context are held only while the drawer is
            // loaded, so a closed dock window's drawer is released.
            Loaded += (_, _) =>
            {
                // Removing before adding keeps a single subscription per event when Loaded fires
                // more than once.
                _ctx.ActiveCardChanged -= OnActiveCardChanged;
                _ctx.CardStateChanged -= OnCardStateChanged;
                _ctx.ActiveCardChanged += OnActiveCardChanged;
                _ctx.CardStateChanged += OnCardStateChanged;
                Refresh("loaded");
            };
            Unloaded += (_, _) =>
            {
                _ctx.ActiveCardChanged -= OnActiveCardChanged;
                _ctx.CardStateChanged -= OnCardStateChanged;
            };
        }

        private void OnActiveCardChanged(object? sender, EventArgs e) => Refresh("activeCardChanged");
        private void OnCardStateChanged(object? sender, EventArgs e) => Refresh("cardStateChanged");

        private void Refresh(string reason)
        {
            try
            {
                var card = _ctx.ActiveCard;

                if (card == null)
                {
                    // With no card the list is emptied, but the drawer stays enabled.
                    SlotsList.ItemsSource = null;
                    IsEnabled = true;

                    Log.Debug("[RANKING_SLOTS_TOOL_REFRESH] No active card. Reason={Reason}", reason);
                    return;
                }

                // Force WPF to notice the rebound object graph.
                var source = card.RankingSlots;
                // Clearing first makes the list rebuild even when the card returns the same
                // collection instance. The copy drops null entries, so the logged count, taken
                // from the source, can be larger than the number of rows shown.
                SlotsList.ItemsSource = null;
                SlotsList.ItemsSource = source?.Where(s => s != null).ToList();
                IsEnabled = true;

                Log.Debug("[RANKING_SLOTS_TOOL_REFRESH] Enabled={Enabled} Slots={Count} Reason={Reason}",
                    IsEnabled, source?.Count ?? 0, reason);
            }
            catch (Exception ex)
            {
                // The drawer is re-enabled even after an exception, so the buttons stay usable.
                Log.Error(ex, "[RANKING_SLOTS_TOOL_REFRESH_FAIL] Fix: verify RankingSlots and binding types.");
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Null when nothing is selected or when the selected item is not a RankingSlot.
        /// </summary>
        private RankingSlot? GetSelectedSlot() => SlotsList.SelectedItem as RankingSlot;

        private void OnAddClick(object sender, RoutedEventArgs e)
        {
            _ctx.AddSlot();
            Refresh("add");
        }

        private void OnRemoveClick(object sender, RoutedEventArgs e)
        {
            var slot = GetSelectedSlot();
            // With no selection nothing is removed, but the list is still rebound.
            if (slot != null)
                _ctx.RemoveSlot(slot.SlotId);
            Refresh("remove");
        }

        private void OnMoveUpClick(object sender, RoutedEventArgs e)
        {
            var slot = GetSelectedSlot();
            if (slot == null) return;
            // The rank never goes below 1: rank 3 moves to 2, and rank 1 stays 1, so the move is
            // still sent with an unchanged rank.
            var newRank = Math.Max(1, slot.RankNumber - 1);
            _ctx.MoveSlot(slot.SlotId, newRank);
            Refresh("moveUp");
        }

        private void OnMoveDownClick(object sender, RoutedEventArgs e)
        {
            var slot = GetSelectedSlot();
            if (slot == null) return;
            // No upper bound is applied here; the rank passed is one more than the current one, so
            // 4 becomes 5.
            var newRank = slot.RankNumber + 1;
            _ctx.MoveSlot(slot.SlotId, newRank);
            Refresh("moveDown");
        }
    }
}
