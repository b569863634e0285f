using System;
using System.Windows;
using System.Windows.Controls;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.Features.Story.Guidance;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    /// <summary>
    /// Side panel of the Scene Director window: shows the selected event and offers the moods and
    /// attention fields that can be painted on the stage. Picking one asks the window to arm it on
    /// the stage.
    /// </summary>
    public class SceneDirectorInspector : UserControl
    {
        private readonly TextBlock _summaryText = new() { TextWrapping = TextWrapping.Wrap };
        private readonly WrapPanel _moodButtons = new();
        private readonly WrapPanel _attentionButtons = new();
        private SceneDirectorSessionController? _sessionController;

        public SceneDirectorInspector()
        {
            Content = new StackPanel
            {
                Children =
                {
                    _summaryText,
                    new TextBlock { Text = "Paint a mood", FontWeight = FontWeights.Bold },
                    _moodButtons,
                    new TextBlock { Text = "Guide attention", FontWeight = FontWeights.Bold },
                    _attentionButtons
                }
            };
        }

        public event Action<string>? InspectorStatusChanged;
        public event Action<string>? MoodStageAuthoringRequested;
        public event Action<string>? AttentionStageAuthoringRequested;

        public void Attach(
            SceneDirectorSessionController sessionController,
            SceneDirectorSelectionService selectionService,
            SceneDirectorCommandCoordinator commandCoordinator,
            SceneDirectorEventOperationsService? eventOperationsService,
            SceneDirectorPreviewCoordinator previewCoordinator,
            SceneToyCatalog toyCatalog,
            StoryBehaviorCatalog behaviorCatalog,
            SceneDirectorMoodPaintService moodPaintService,
            SceneDirectorAttentionFieldService attentionFieldService,
            SceneDirectorDragEvolveService? dragEvolveService,
            SceneDirectorDiagnosticsService diagnosticsService,
            StoryCardRecoveryService recoveryService,
            SceneDirectorParityVerifier parityVerifier)
        {
            _sessionController = sessionController ?? throw new ArgumentNullException(nameof(sessionController));

            _moodButtons.Children.Clear();
            foreach (var mood in moodPaintService.GetDefinitions())
            {
                var button = new Button { Content = mood.DisplayName, Tag = mood.MoodId, ToolTip = mood.InspectorHint };
                button.Click += (_, _) =>
                {
                    MoodStageAuthoringRequested?.Invoke(mood.MoodId);
                    InspectorStatusChanged?.Invoke(mood.DisplayName + " mood armed. Pick an area on the preview.");
                };
                _moodButtons.Children.Add(button);
            }

            _attentionButtons.Children.Clear();
            foreach (var attention in attentionFieldService.GetDefinitions())
            {
                var button = new Button { Content = attention.DisplayName, Tag = attention.AttentionId, ToolTip = attention.InspectorHint };
                button.Click += (_, _) =>
                {
                    AttentionStageAuthoringRequested?.Invoke(attention.AttentionId);
                    InspectorStatusChanged?.Invoke(attention.DisplayName + " armed. Pick an area on the preview.");
                };
                _attentionButtons.Children.Add(button);
            }
        }

        public void RefreshInspector()
        {
            var timeline = _sessionController?.ActiveTimeline;
            if (timeline is null)
            {
                _summaryText.Text = string.Empty;
                return;
            }

            var selectedId = _sessionController!.SessionState.Selection.SelectedEventId;
            var selected = selectedId.HasValue ? _sessionController.FindVisibleEvent(selectedId.Value) : null;
            _summaryText.Text = selected is null
                ? $"{timeline.Events.Count} events · {timeline.Targets.Count} targets. Select an event to inspect it."
                : $"{selected.Label} · {selected.StartTimeSeconds:0.00}s – {selected.EndTimeSeconds:0.00}s";
        }
    }
}
