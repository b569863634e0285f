using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Preview;
using RalmeDor.App.Features.Story.Guidance;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    /// <summary>
    /// Side panel of the Scene Director window: shows the selected event and offers the moods and
    /// attention fields that can be painted on the stage. Picking one asks the window to arm it on
    /// the stage. It also offers the story behaviours and the event operations on the selection
    /// (echo, cause chain, mutate, lock, duration, intensity, creator controls and a drag-to-evolve
    /// pad); each reports its outcome through InspectorStatusChanged.
    /// </summary>
    public class SceneDirectorInspector : UserControl
    {
        private readonly TextBlock _summaryText = new() { TextWrapping = TextWrapping.Wrap };
        private readonly WrapPanel _moodButtons = new();
        private readonly WrapPanel _attentionButtons = new();
        private readonly WrapPanel _behaviorButtons = new();
        private readonly WrapPanel _eventButtons = new();
        private readonly StackPanel _creatorControls = new();
        private readonly Border _evolvePad = new()
        {
            Height = 48,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = "Drag to evolve", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        private SceneDirectorSessionController? _sessionController;
        private SceneDirectorEventOperationsService? _eventOperationsService;
        private SceneDirectorDragEvolveService? _dragEvolveService;
        private SceneDirectorDiagnosticsService? _diagnosticsService;
        private StoryCardRecoveryService? _recoveryService;
        private SceneDirectorParityVerifier? _parityVerifier;
        private Point? _evolveStart;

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
                    _attentionButtons,
                    new TextBlock { Text = "Story behaviours", FontWeight = FontWeights.Bold },
                    _behaviorButtons,
                    new TextBlock { Text = "Selected event", FontWeight = FontWeights.Bold },
                    _eventButtons,
                    _creatorControls,
                    _evolvePad
                }
            };

            _evolvePad.MouseLeftButtonDown += (_, e) =>
            {
                _evolveStart = e.GetPosition(_evolvePad);
                _evolvePad.CaptureMouse();
            };
            _evolvePad.MouseMove += (_, e) =>
            {
                if (_evolveStart is { } start && _dragEvolveService is not null && SelectedEvent() is { } selected)
                {
                    var (dx, dy) = EvolveDelta(start, e.GetPosition(_evolvePad));
                    InspectorStatusChanged?.Invoke(_dragEvolveService.BuildPreviewMessage(selected, dx, dy));
                }
            };
            _evolvePad.MouseLeftButtonUp += (_, e) =>
            {
                var start = _evolveStart;
                _evolveStart = null;
                _evolvePad.ReleaseMouseCapture();
                if (start is null || _dragEvolveService is null || SelectedEvent() is not { } selected)
                {
                    return;
                }

                var (dx, dy) = EvolveDelta(start.Value, e.GetPosition(_evolvePad));
                Report(_dragEvolveService.Apply(selected, dx, dy), "Event evolved.", "The event could not be evolved.");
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
            _eventOperationsService = eventOperationsService;
            _dragEvolveService = dragEvolveService;
            _diagnosticsService = diagnosticsService;
            _recoveryService = recoveryService;
            _parityVerifier = parityVerifier;

            _behaviorButtons.Children.Clear();
            foreach (var behavior in behaviorCatalog.GetInspectorDefinitions())
            {
                var button = new Button { Content = behavior.DisplayName, Tag = behavior.BehaviorId, ToolTip = behavior.InspectorHint };
                button.Click += (_, _) => Run(
                    ops => ops.ApplyBehaviorToSelection(behavior.BehaviorId),
                    behavior.DisplayName + " applied.",
                    "Select a target or event before applying " + behavior.DisplayName + ".");
                _behaviorButtons.Children.Add(button);
            }

            _eventButtons.Children.Clear();
            AddEventButton("Echo", ops => ops.AddEchoToSelection(), "Echo added.");
            AddEventButton("Cause chain", ops => ops.AddCauseChainToSelection(), "Cause chain added.");
            AddEventButton("Mutate", ops => ops.MutateSelectedEvent(), "Event mutated.");
            AddEventButton("Lock", ops => ops.ToggleLockSelectedEvent(), "Lock toggled.");
            AddEventButton("Shorter", ops => ops.NudgeSelectedEventDurationSeconds(-0.25), "Event shortened.");
            AddEventButton("Longer", ops => ops.NudgeSelectedEventDurationSeconds(0.25), "Event lengthened.");
            AddEventButton("Calmer", ops => ops.NudgeSelectedEventIntensity(-0.1), "Event calmer.");
            AddEventButton("Stronger", ops => ops.NudgeSelectedEventIntensity(0.1), "Event stronger.");

            _creatorControls.Children.Clear();
            foreach (var kind in Enum.GetValues<SceneDirectorCreatorControlKind>())
            {
                if (kind is SceneDirectorCreatorControlKind.KeepCaptionsClear or SceneDirectorCreatorControlKind.ProtectSubject)
                {
                    var toggle = new CheckBox { Content = kind.ToString() };
                    toggle.Click += (_, _) => Run(
                        ops => ops.SetSelectedCreatorControl(kind, toggle.IsChecked == true ? 1.0 : 0.0),
                        kind + " set.",
                        "Select a placed effect to set " + kind + ".");
                    _creatorControls.Children.Add(toggle);
                    continue;
                }

                var slider = new Slider { Minimum = 0, Maximum = 1, Value = 0.5, ToolTip = kind.ToString() };
                slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => Run(
                    ops => ops.SetSelectedCreatorControl(kind, slider.Value),
                    kind + " set to " + slider.Value.ToString("0.00") + ".",
                    "Select a placed effect to set " + kind + ".")));
                _creatorControls.Children.Add(new TextBlock { Text = kind.ToString() });
                _creatorControls.Children.Add(slider);
            }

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

            var diagnostics = _diagnosticsService?.Build(_sessionController);
            var parity = _parityVerifier?.Build(_sessionController);
            var recovery = _recoveryService?.Build(null, _sessionController.ActiveStoryData);
            var notes = new[] { diagnostics?.Headline, parity?.Summary, recovery?.HasIssues == true ? recovery.Headline : null }
                .Where(x => !string.IsNullOrWhiteSpace(x));
            _summaryText.Text = string.Join(Environment.NewLine, new[] { _summaryText.Text }.Concat(notes));
        }

        private SceneDirectorEventBase? SelectedEvent()
        {
            var selectedId = _sessionController?.SessionState.Selection.SelectedEventId;
            return selectedId.HasValue ? _sessionController!.FindVisibleEvent(selectedId.Value) : null;
        }

        private void AddEventButton(string label, Func<SceneDirectorEventOperationsService, bool> operation, string doneMessage)
        {
            var button = new Button { Content = label };
            button.Click += (_, _) => Run(operation, doneMessage, label + " needs a selected event.");
            _eventButtons.Children.Add(button);
        }

        private void Run(Func<SceneDirectorEventOperationsService, bool> operation, string doneMessage, string failedMessage)
        {
            Report(_eventOperationsService is not null && operation(_eventOperationsService), doneMessage, failedMessage);
        }

        private void Report(bool done, string doneMessage, string failedMessage)
        {
            InspectorStatusChanged?.Invoke(done ? doneMessage : failedMessage);
        }

        /// <summary>
        /// The drag on the pad as a share of its size: right lengthens, up strengthens.
        /// </summary>
        private (double DeltaX, double DeltaY) EvolveDelta(Point start, Point end)
        {
            var width = Math.Max(1, _evolvePad.ActualWidth);
            var height = Math.Max(1, _evolvePad.ActualHeight);
            return ((end.X - start.X) / width, (end.Y - start.Y) / height);
        }
    }
}
