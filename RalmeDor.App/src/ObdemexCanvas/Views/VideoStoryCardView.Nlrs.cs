using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using RalmeDor.App.Features.Story.Integration;

namespace RalmeDor.App.ObdemexCanvas.Views
{
    /// <summary>
    /// Narration-locked reveal (NLRS) inspector of the video-story card: the scrub slider in the
    /// preview workspace picks a time, and the inspector texts and strips describe the reveal plan
    /// at that time.
    /// </summary>
    public partial class VideoStoryCardView
    {
        /// <summary>
        /// The refresh raises PropertyChanged for exactly these names. A property it sets that is
        /// missing here gets no notification from that loop.
        /// </summary>
        private static readonly string[] NlrsPropertyNames =
        {
            nameof(NlrsDiagnosticReadinessTitle), nameof(NlrsDiagnosticReadinessDetail), nameof(NlrsDiagnosticReadinessBadge),
            nameof(NlrsDiagnosticReadinessAccent), nameof(NlrsDiagnosticCountsText), nameof(NlrsDiagnosticPrimaryActionTitle),
            nameof(NlrsDiagnosticPrimaryActionText), nameof(NlrsStatusTitle), nameof(NlrsStatusDetail), nameof(NlrsScoreText),
            nameof(NlrsPayoffUnlockText), nameof(NlrsSummaryText), nameof(NlrsScrubTimeText), nameof(NlrsScrubZoneText),
            nameof(NlrsScrubImageStateText), nameof(NlrsScrubCapText), nameof(NlrsScrubGuidanceText),
            nameof(NlrsInspectorStateBadge), nameof(NlrsInspectorStateAccent)
        };

        private void InitializeNlrsInspector()
        {
            // MinValue means the first refresh is never throttled.
            _lastNlrsRefreshUtc = DateTime.MinValue;
            // Starts at 1 so the slider range is not empty before a story has a length.
            _nlrsScrubMaximum = 1d;
        }

        /// <summary>
        /// Rebuilds the inspector from the story's reveal session at the slider position. Calls
        /// closer together than NlrsMinimumRefreshSpacing are skipped.
        /// </summary>
        private void RefreshNlrsInspector()
        {
            try
            {
                var now = DateTime.UtcNow;
                // A call inside the spacing is dropped rather than deferred, so the last slider
                // move of a burst may not show until a later refresh.
                if (now - _lastNlrsRefreshUtc < NlrsMinimumRefreshSpacing)
                    return;
                // Stamped before the work, so a refresh that throws also blocks retries for the
                // spacing.
                _lastNlrsRefreshUtc = now;

                var story = Story;
                // Lengths at or below 0.05 s count as unset. For example, narration 0.02 with
                // story end 12.5 gives 12.5; if both are unset, the summed timeline length is
                // used.
                var duration = story == null
                    ? 0d
                    : story.NarrationDurationSeconds > 0.05 ? story.NarrationDurationSeconds
                    : story.StoryEndSeconds > 0.05 ? story.StoryEndSeconds
                    : story.GetTotalTimelineDurationSeconds();

                var eligibility = story == null
                    ? (IsEligible: false, Reason: "No story.")
                    : StoryRevealIntegrationService.Shared.EvaluateEligibility(story, duration);
                // The builder receives a null session whenever the story is missing or not
                // eligible.
                var session = story != null && eligibility.IsEligible
                    ? StoryRevealIntegrationService.Shared.GetOrBuild(story, duration)
                    : null;

                // At least 1: a duration of 0 gives a maximum of 1.
                _nlrsScrubMaximum = Math.Max(1d, duration);
                var slider = PreviewWorkspace == null ? null : NlrsScrubSlider;
                // Written only on a change larger than 1e-6, so an unchanged duration leaves the
                // slider alone.
                if (slider != null && Math.Abs(slider.Maximum - _nlrsScrubMaximum) > 1e-6)
                    slider.Maximum = _nlrsScrubMaximum;
                // A slider value of 130 with a maximum of 120 reads as 120; with no slider the
                // time is 0.
                var currentSeconds = Math.Clamp(slider?.Value ?? 0d, 0d, _nlrsScrubMaximum);

                var snapshot = _nlrsInspectorBuilder.Build(story, session, currentSeconds, eligibility.IsEligible, eligibility.Reason);
                // The status panels see the same session as the inspector texts below.
                RefreshStatusPanels(story, session);

                NlrsStatusTitle = snapshot.StatusTitle;
                NlrsStatusDetail = snapshot.StatusDetail;
                NlrsScoreText = snapshot.ScoreText;
                NlrsPayoffUnlockText = snapshot.PayoffUnlockText;
                NlrsSummaryText = snapshot.SummaryText;
                NlrsScrubTimeText = snapshot.ScrubInfo.TimeText;
                NlrsScrubZoneText = snapshot.ScrubInfo.ZoneText;
                NlrsScrubImageStateText = snapshot.ScrubInfo.ImageStateText;
                NlrsScrubCapText = snapshot.ScrubInfo.CapText;
                NlrsScrubGuidanceText = snapshot.ScrubInfo.GuidanceText;

                var panel = snapshot.DiagnosticPanel;
                NlrsDiagnosticReadinessTitle = panel.ReadinessTitle;
                NlrsDiagnosticReadinessDetail = panel.ReadinessDetail;
                NlrsDiagnosticReadinessBadge = panel.ReadinessBadgeText;
                NlrsDiagnosticReadinessAccent = panel.ReadinessAccentBrush;
                NlrsDiagnosticCountsText = panel.CountsText;
                NlrsDiagnosticPrimaryActionTitle = panel.NextBestActionTitle;
                NlrsDiagnosticPrimaryActionText = panel.NextBestActionText;

                NlrsInspectorStateBadge = snapshot.IsEligible ? "Live" : "Waiting";
                NlrsInspectorStateAccent = snapshot.IsEligible ? "#FF6EF1D3" : "#FFFFD27A";

                // The collections are cleared and refilled in place, so bound controls keep the
                // same instances.
                Replace(NlrsZoneStrip, snapshot.Zones);
                Replace(NlrsImageStateStrip, snapshot.Images);
                Replace(NlrsWarningList, snapshot.Warnings);
                Replace(NlrsDiagnosticIssues, panel.Issues);
                Replace(NlrsDiagnosticActions, panel.Actions);

                foreach (var name in NlrsPropertyNames)
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
            catch (Exception ex)
            {
                // On failure the previous texts and strips stay as they were.
                Log.Warning(ex, "[VS_UI][NLRS_REFRESH_FAIL] Card={CardId}", Card?.Id);
            }
        }

        /// <summary>
        /// The status and summary panels read the same reveal session as the inspector; the
        /// recovery list shows what the saved card has lost.
        /// </summary>
        private void RefreshStatusPanels(RalmeDor.Core.Obdemex.Models.VideoStory.VideoStoryCardData? story, StoryRevealSessionState? session)
        {
            if (PreviewWorkspace == null)
                return;
            InlineSystemStatusPanel.RefreshFromStory(story, session);
            InlineExecutionSummaryPanel.RefreshFromStory(story, session);
            InlineRepairActionList.SetIssues(_recoveryService.Build(Card, story).Issues);
        }

        private static void Replace<T>(System.Collections.ObjectModel.ObservableCollection<T> target, System.Collections.Generic.IEnumerable<T>? items)
        {
            target.Clear();
            foreach (var item in items ?? Enumerable.Empty<T>())
                target.Add(item);
        }
    }
}
