/*
 * Shows a transcript readiness summary for a story card and turns two repair buttons into a keyed
 * event. Loading the control or changing its DataContext refreshes it from the VideoStory of a
 * ObdemexCardData context, and a host can also call RefreshFromStory directly. The builder
 * produces a snapshot that fills the text blocks, the badge and the first two repair actions.
 * Clicks read the stored actions later, so they act on the most recent refresh.
 */
using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RalmeDor.App.ObdemexCanvas.Views.Components.Guidance
{
    /// <summary>
    /// Carries a repair action key and stores a null key as an empty string.
    /// </summary>
    public sealed class RepairActionRequestedEventArgs : EventArgs
    {
        public RepairActionRequestedEventArgs(string actionKey)
        {
            ActionKey = actionKey ?? string.Empty;
        }

        public string ActionKey { get; }
    }

    /// <summary>
    /// This is the payload the panel actually raises, and it also turns a null key into an empty
    /// string.
    /// </summary>
    public sealed class TranscriptRepairActionRequestedEventArgs : EventArgs
    {
        public TranscriptRepairActionRequestedEventArgs(string actionKey)
        {
            ActionKey = actionKey ?? string.Empty;
        }

        public string ActionKey { get; }
    }

    public partial class TranscriptReadinessPanel : UserControl
    {
        /// <summary>
        /// Raised only when the clicked button's stored action has a non-blank key.
        /// </summary>
        public event EventHandler<TranscriptRepairActionRequestedEventArgs>? RepairActionRequested;

        private readonly StoryCardTranscriptReadinessBuilder _builder = new();
        /// <summary>
        /// These fields hold the first and second snapshot actions from one refresh until a click,
        /// and are null when the snapshot has fewer actions.
        /// </summary>
        private StoryCardRepairAction? _primaryRepairAction;
        private StoryCardRepairAction? _secondaryRepairAction;

        public TranscriptReadinessPanel()
        {
            InitializeComponent();

            // Both hooks refresh the panel, so it reflects a DataContext set before loading and
            // any later replacement.
            Loaded += (_, __) => RefreshFromCurrentDataContext();
            DataContextChanged += (_, __) => RefreshFromCurrentDataContext();
        }

        public void RefreshFromStory(VideoStoryCardData? story)
        {
            // A DataContext that is not a ObdemexCardData passes null to the builder, so the panel
            // still renders from the story alone.
            var obdemex = DataContext as ObdemexCardData;
            var snapshot = _builder.Build(obdemex, story);

            // The descriptive texts pass through Simplify, while the badge text below is shown
            // exactly as built.
            HeadlineText.Text = StoryCardGuidanceExplainability.Simplify(snapshot.HeadlineText);
            DetailText.Text = StoryCardGuidanceExplainability.Simplify(snapshot.DetailText);
            VoiceTruthText.Text = StoryCardGuidanceExplainability.Simplify(snapshot.VoiceTruthText);
            TranscriptStatusText.Text = StoryCardGuidanceExplainability.Simplify(snapshot.TranscriptStatusText);
            AlignmentStatusText.Text = StoryCardGuidanceExplainability.Simplify(snapshot.AlignmentStatusText);
            CaptionsStatusText.Text = StoryCardGuidanceExplainability.Simplify(snapshot.CaptionsStatusText);
            RepairHeadlineText.Text = StoryCardGuidanceExplainability.Simplify(snapshot.RepairHeadlineText);
            RepairText.Text = StoryCardGuidanceExplainability.Simplify(snapshot.RepairText);

            BadgeText.Text = snapshot.BadgeText;
            BadgeBorder.BorderBrush = CreateBrush(snapshot.BadgeAccentBrush);

            _primaryRepairAction = snapshot.Actions.FirstOrDefault();
            // Skip(1).FirstOrDefault gives null for a list of zero or one action, so one action
            // leaves the secondary button hidden, and any actions past the second are never shown.
            _secondaryRepairAction = snapshot.Actions.Skip(1).FirstOrDefault();

            ApplyRepairButton(PrimaryRepairButton, _primaryRepairAction);
            ApplyRepairButton(SecondaryRepairButton, _secondaryRepairAction);
        }

        private void RefreshFromCurrentDataContext()
        {
            var obdemex = DataContext as ObdemexCardData;
            RefreshFromStory(obdemex?.VideoStory);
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
            // A missing action or a blank key raises nothing.
            if (string.IsNullOrWhiteSpace(actionKey))
            {
                return;
            }

            RepairActionRequested?.Invoke(this, new TranscriptRepairActionRequestedEventArgs(actionKey));
        }

        private static void ApplyRepairButton(Button button, StoryCardRepairAction? action)
        {
            if (action == null)
            {
                // Clearing the content and tooltip stops a hidden button from keeping an earlier
                // action's glyph.
                button.Visibility = Visibility.Collapsed;
                button.Content = null;
                button.ToolTip = null;
                return;
            }

            button.Visibility = Visibility.Visible;
            button.Content = action.Glyph;
            // With title Retry and detail Run again, the tooltip reads "Retry • Run again".
            button.ToolTip = action.Title + " • " + action.Detail;
        }

        private static Brush CreateBrush(string hex)
        {
            try
            {
                // If BrushConverter cannot parse the string, it throws and light blue is used
                // instead, so a bad accent value does not stop the refresh.
                return (Brush)new BrushConverter().ConvertFromString(hex)!;
            }
            catch
            {
                return Brushes.LightBlue;
            }
        }
    }
}
