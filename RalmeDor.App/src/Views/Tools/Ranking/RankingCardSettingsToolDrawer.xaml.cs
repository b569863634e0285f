/*
 * Mirrors three flags of the active ranking card (ranking overlay, title, editable) into toggle
 * buttons and sends user toggles back through the shared dock context's setters. Refresh reads the
 * card whenever the active card changes or its state changes. The suppress flag keeps those
 * programmatic updates from being sent back as user edits.
 */
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Services.Ranking.Docking;
using RalmeDor.Core.Obdemex.Models;
using Serilog;

namespace RalmeDor.App.Views.Tools.Ranking
{
    /// <summary>
    /// Ranking tool drawer: General card settings (HasRankingOverlay, HasTitle, IsEditable).
    ///
    /// Design notes:
    /// - Keep UI intent in the view.
    /// - Let ViewModels own side-effects by calling context setters.
    /// - Never silently fail: always log decisions.
    /// </summary>
    public partial class RankingCardSettingsToolDrawer : UserControl
    {
        private static readonly ILogger Log = Serilog.Log.ForContext<RankingCardSettingsToolDrawer>();

        private readonly IRankingDockContext _ctx = RankingDockContext.Instance;

        public RankingCardSettingsToolDrawer()
        {
            InitializeComponent();

            // The handlers on the shared singleton context are held only while the drawer is
            // loaded, so a closed dock window's drawer is released.
            Loaded += (_, _) =>
            {
                // Removing before adding means a drawer that is loaded more than once still holds
                // exactly one subscription per event.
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

            // WPF raises Checked and Unchecked when IsChecked is set in code, so each handler
            // checks the suppress flag to skip the writes that Refresh causes.
            OverlayToggle.Checked += (_, _) => { if (!_suppressToggleWrites) _ctx.SetHasRankingOverlay(true); };
            OverlayToggle.Unchecked += (_, _) => { if (!_suppressToggleWrites) _ctx.SetHasRankingOverlay(false); };

            TitleToggle.Checked += (_, _) => { if (!_suppressToggleWrites) _ctx.SetHasTitle(true); };
            TitleToggle.Unchecked += (_, _) => { if (!_suppressToggleWrites) _ctx.SetHasTitle(false); };

            EditableToggle.Checked += (_, _) => { if (!_suppressToggleWrites) _ctx.SetIsEditable(true); };
            EditableToggle.Unchecked += (_, _) => { if (!_suppressToggleWrites) _ctx.SetIsEditable(false); };
        }

        private void OnActiveCardChanged(object? sender, EventArgs e) => Refresh("activeCardChanged");
        private void OnCardStateChanged(object? sender, EventArgs e) => Refresh("cardStateChanged");

        /// <summary>
        /// True only while Refresh assigns the three IsChecked values.
        /// </summary>
        private bool _suppressToggleWrites;

        private void Refresh(string reason)
        {
            var card = _ctx.ActiveCard;

            // With no active card the whole drawer is disabled and the toggles keep their last
            // values.
            IsEnabled = card != null;

            if (card == null)
            {
                Log.Debug("[RANKING_SETTINGS_TOOL_REFRESH] No active card. Reason={Reason}", reason);
                return;
            }

            // Set before the assignments and cleared after them, so only these three programmatic
            // changes are kept from reaching the context setters.
            _suppressToggleWrites = true;

            OverlayToggle.IsChecked = card.HasRankingOverlay;
            TitleToggle.IsChecked = card.HasTitle;
            EditableToggle.IsChecked = card.IsEditable;

            _suppressToggleWrites = false;

            Log.Debug("[RANKING_SETTINGS_TOOL_REFRESH] Card={CardId} Reason={Reason}", card.Id, reason);
        }
    }
}
