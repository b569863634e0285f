/*
 * Shows a text summary of a video story's preview state. It is built from the trust snapshot of
 * StoryCardPreviewFreshnessService and the time text of GmadActionWindowPreviewBuilder. The panel
 * refreshes itself whenever it loads or its DataContext changes, and callers can refresh it with
 * an explicit story and reveal session.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.App.Features.Story.Integration;
using RalmeDor.App.Features.Story.Preview;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    public partial class VideoStoryExecutionSummaryPanel : UserControl
    {
        private readonly GmadActionWindowPreviewBuilder _windowBuilder = new();
        private readonly StoryCardPreviewFreshnessService _previewLayer = new();

        public VideoStoryExecutionSummaryPanel()
        {
            InitializeComponent();
            // Both events take the story from the DataContext card with no session, so the preview
            // plan passed to the builders is null in those refreshes.
            Loaded += (_, __) => RefreshFromCurrentDataContext();
            DataContextChanged += (_, __) => RefreshFromCurrentDataContext();
        }

        public void RefreshFromStory(VideoStoryCardData? story, StoryRevealSessionState? session = null)
        {
            // The card comes from DataContext even when the story is passed in explicitly. If
            // DataContext is not a ObdemexCardData, the trust snapshot is the Empty one.
            var card = DataContext as ObdemexCardData;
            var trust = _previewLayer.Build(card, story, session);
            var window = _windowBuilder.Build(story, session, session?.PreviewPlan);

            // A Fresh snapshot shows a fixed sentence here. Other badges show the simplified
            // freshness text, which ActionText shows in every case.
            SummaryText.Text = trust.FreshnessBadge == "Fresh"
                ? "Preview and opening are currently in sync."
                : StoryCardGuidanceExplainability.Simplify(trust.FreshnessText);
            ActionText.Text = StoryCardGuidanceExplainability.Simplify(trust.FreshnessText);
            TargetText.Text = StoryCardGuidanceExplainability.Simplify(trust.TrustText);
            ExecutorText.Text = StoryCardGuidanceExplainability.Simplify(trust.ChangeText);
            WindowText.Text = StoryCardGuidanceExplainability.Simplify(window.TimeText);
            WhyText.Text = StoryCardGuidanceExplainability.Simplify(trust.RepairText);

            TrustBadgeText.Text = trust.TrustBadge;
            // The border colour comes from the snapshot's hex accent.
            TrustBorder.BorderBrush = CreateBrush(trust.TrustAccentBrush);
        }

        private void RefreshFromCurrentDataContext()
        {
            var card = DataContext as ObdemexCardData;
            RefreshFromStory(card?.VideoStory);
        }

        /// <summary>
        /// Parses a colour string such as "#22C55E"; any string the converter rejects falls back to
        /// LightBlue instead of throwing.
        /// </summary>
        private static System.Windows.Media.Brush CreateBrush(string hex)
        {
            try
            {
                return (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
            }
            catch
            {
                return System.Windows.Media.Brushes.LightBlue;
            }
        }
    }
}
