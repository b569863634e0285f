using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Services.Ranking.Docking;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.Ranking;
using Serilog;

namespace RalmeDor.App.Views.Tools.Ranking
{
    /// <summary>
    /// Ranking tool drawer: Actions (preview playback, render).
    ///
    /// Design notes:
    /// - Keep UI intent in the view.
    /// - Let ViewModels own actions (play/pause/render) through the context.
    /// - Never silently fail: always log decisions.
    /// </summary>
    public partial class RankingActionsToolDrawer : UserControl
    {
        private static readonly ILogger Log = Serilog.Log.ForContext<RankingActionsToolDrawer>();

        private readonly IRankingDockContext _ctx = RankingDockContext.Instance;

        public RankingActionsToolDrawer()
        {
            InitializeComponent();

            // The handler on the shared singleton context is held only while the drawer is loaded,
            // so a closed dock window's drawer is released.
            Loaded += (_, _) =>
            {
                _ctx.ActiveCardChanged -= OnActiveCardChanged;
                _ctx.ActiveCardChanged += OnActiveCardChanged;
                Refresh("loaded");
            };
            Unloaded += (_, _) => _ctx.ActiveCardChanged -= OnActiveCardChanged;
        }

        private void OnActiveCardChanged(object? sender, EventArgs e) => Refresh("activeCardChanged");

        private void Refresh(string reason)
        {
            // Keep enabled regardless. The ViewModel should guard risky actions.
            IsEnabled = true;

            var card = _ctx.ActiveCard;
            var hasCard = card != null;

            Log.Debug("[RANKING_ACTIONS_TOOL_REFRESH] CardPresent={HasCard} CardId={CardId} Reason={Reason}",
                hasCard, card?.Id, reason);
        }

        private void OnPlayClick(object sender, RoutedEventArgs e) => _ctx.PlayPreview();
        private void OnPauseClick(object sender, RoutedEventArgs e) => _ctx.PausePreview();

        private void OnRenderClick(object sender, RoutedEventArgs e) => _ctx.RequestRender();
    }
}
