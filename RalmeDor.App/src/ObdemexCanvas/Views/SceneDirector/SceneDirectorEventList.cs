using System;
using System.Linq;
using System.Windows.Controls;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.ObdemexCanvas.Views.SceneDirector
{
    /// <summary>
    /// Lists the timeline's events in start order. Choosing one selects it in the session and
    /// raises <see cref="EventChosen"/>.
    /// </summary>
    public class SceneDirectorEventList : UserControl
    {
        private readonly ListBox _list = new();
        private SceneDirectorSessionController? _sessionController;
        private SceneDirectorSelectionService? _selectionService;
        private bool _refreshing;

        public SceneDirectorEventList()
        {
            Content = _list;
            _list.SelectionChanged += OnListSelectionChanged;
        }

        public event EventHandler<Guid>? EventChosen;
        public event EventHandler<string>? EventListStatusChanged;

        public void Attach(
            SceneDirectorSessionController sessionController,
            SceneDirectorCompareService compareService,
            SceneDirectorHintService hintService,
            SceneDirectorSelectionService selectionService,
            SceneDirectorCommandCoordinator commandCoordinator,
            SceneDirectorEventOperationsService? eventOperationsService)
        {
            _sessionController = sessionController ?? throw new ArgumentNullException(nameof(sessionController));
            _selectionService = selectionService ?? throw new ArgumentNullException(nameof(selectionService));
        }

        public void RefreshList()
        {
            var timeline = _sessionController?.ActiveTimeline;
            _refreshing = true;
            try
            {
                _list.Items.Clear();
                if (timeline is null)
                {
                    return;
                }

                var selectedId = _sessionController!.SessionState.Selection.SelectedEventId;
                foreach (var sceneEvent in timeline.Events.OrderBy(x => x.StartTimeSeconds))
                {
                    var item = new ListBoxItem
                    {
                        Content = $"{sceneEvent.StartTimeSeconds:0.00}s  {sceneEvent.Label}",
                        Tag = sceneEvent.EventId
                    };
                    _list.Items.Add(item);
                    if (sceneEvent.EventId == selectedId)
                    {
                        _list.SelectedItem = item;
                    }
                }
            }
            finally
            {
                _refreshing = false;
            }
        }

        private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshing || _sessionController is null || _selectionService is null ||
                _list.SelectedItem is not ListBoxItem { Tag: Guid eventId })
            {
                return;
            }

            _selectionService.SelectEvent(_sessionController.SessionState.Selection, eventId);
            EventChosen?.Invoke(this, eventId);
            EventListStatusChanged?.Invoke(this, "Event selected from the list.");
        }
    }
}
