/*
 * Fills a WPF status panel with preview freshness, trust and repair text for a video story card,
 * and turns clicks on its two repair buttons into a RepairActionRequested event. Each refresh has
 * the freshness service build a preview from the ObdemexCardData in DataContext plus the given
 * story and session. It then simplifies the preview's texts and shows up to two actions. Loading
 * and each DataContext change rebuild from the card's own story with no session.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public partial class VideoStorySystemStatusPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The actions shown by the two buttons at the last refresh; the click handlers read these,
        /// so they stay in step with what the buttons display.
        /// </summary>
        private StoryCardRepairAction? _primaryRepairAction;
        private StoryCardRepairAction? _secondaryRepairAction;
        private readonly StoryCardPreviewFreshnessService _previewLayer = new();

        public event EventHandler<PreviewRepairActionRequestedEventArgs>? RepairActionRequested;

        public VideoStorySystemStatusPanel()
        {
            InitializeComponent();
            // Both hooks refresh without a session, replacing whatever an earlier session-based
            // refresh showed.
            Loaded += (_, __) => RebindFromCurrentDataContext();
            DataContextChanged += (_, __) => RebindFromCurrentDataContext();
        }

        public void RefreshFromStory(VideoStoryCardData? story, StoryRevealSessionState? session = null)
        {
            var obdemexCard = DataContext as ObdemexCardData;
            var preview = _previewLayer.Build(obdemexCard, story, session);

            // Only the exact badge string "Fresh" gets the fixed in-sync headline; any other badge
            // shows the simplified freshness text instead.
            HeadlineText.Text = preview.FreshnessBadge == "Fresh"
                ? "Preview is in sync with the current opening."
                : StoryCardGuidanceExplainability.Simplify(preview.FreshnessText);
            DetailText.Text = StoryCardGuidanceExplainability.Simplify(preview.TrustText);
            ScoreText.Text = StoryCardGuidanceExplainability.Simplify(preview.FreshnessText);
            TrustText.Text = StoryCardGuidanceExplainability.Simplify(preview.TrustText);
            NextActionText.Text = StoryCardGuidanceExplainability.Simplify(preview.RepairText);
            OverrideText.Text = StoryCardGuidanceExplainability.Simplify(preview.ChangeText);
            RepairHeadlineText.Text = StoryCardGuidanceExplainability.Simplify(preview.RepairHeadline);
            RepairText.Text = StoryCardGuidanceExplainability.Simplify(preview.RepairText);
            BadgeText.Text = preview.TrustBadge;
            BadgeBorder.BorderBrush = CreateBrush(preview.TrustAccentBrush);

            // With one action the secondary button collapses, with none both collapse, and actions
            // past the second are not shown.
            _primaryRepairAction = preview.Actions.FirstOrDefault();
            _secondaryRepairAction = preview.Actions.Skip(1).FirstOrDefault();
            ApplyRepairButton(PrimaryRepairButton, _primaryRepairAction);
            ApplyRepairButton(SecondaryRepairButton, _secondaryRepairAction);
        }

        private void RebindFromCurrentDataContext()
        {
            var obdemexCard = DataContext as ObdemexCardData;
            RefreshFromStory(obdemexCard?.VideoStory);
        }

        private void OnPrimaryRepairClick(object sender, RoutedEventArgs e)
        {
            RaiseRepairActionRequested(_primaryRepairAction?.ActionKey);
        }

        private void OnSecondaryRepairClick(object sender, RoutedEventArgs e)
        {
            RaiseRepairActionRequested(_secondaryRepairAction?.ActionKey);
        }

        private void RaiseRepairActionRequested(string? actionKey)
        {
            // A missing action or a blank key raises nothing, so listeners never get an empty key
            // from this panel.
            if (string.IsNullOrWhiteSpace(actionKey))
            {
                return;
            }

            RepairActionRequested?.Invoke(this, new PreviewRepairActionRequestedEventArgs(actionKey));
        }

        private static void ApplyRepairButton(System.Windows.Controls.Button? button, StoryCardRepairAction? action)
        {
            if (button is null)
            {
                return;
            }

            // With no action the button is collapsed and cleared, so no stale glyph or tooltip
            // from a previous refresh remains.
            if (action is null)
            {
                button.Visibility = Visibility.Collapsed;
                button.ToolTip = null;
                button.Content = null;
                return;
            }

            button.Visibility = Visibility.Visible;
            button.Content = action.Glyph;
            button.ToolTip = $"{action.Title} • {action.Detail}";
        }

        private static System.Windows.Media.Brush CreateBrush(string hex)
        {
            // Any string the converter rejects falls back to light blue instead of throwing.
            try
            {
                var converter = new System.Windows.Media.BrushConverter();
                return (System.Windows.Media.Brush)converter.ConvertFromString(hex)!;
            }
            catch
            {
                return System.Windows.Media.Brushes.LightBlue;
            }
        }
    }
}
