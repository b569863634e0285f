using System;
using System.Windows.Controls;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.Features.Story.Guidance;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    /// <summary>
    /// Side panel of the Scene Director window. It holds the window's services once attached and
    /// reports what it shows through <see cref="InspectorStatusChanged"/>.
    /// </summary>
    public class SceneDirectorInspector : UserControl
    {
        private readonly TextBlock _summaryText = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
        private SceneDirectorSessionController? _sessionController;

        public SceneDirectorInspector()
        {
            Content = _summaryText;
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
        }

        public void RefreshInspector()
        {
            var timeline = _sessionController?.ActiveTimeline;
            _summaryText.Text = timeline is null ? string.Empty : "Events: " + timeline.Events.Count;
        }
    }
}
