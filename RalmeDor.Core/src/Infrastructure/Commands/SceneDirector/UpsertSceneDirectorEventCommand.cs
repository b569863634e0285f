/*
 * Records one add-or-replace of a Scene Director event on a timeline so that it can be executed
 * and undone. The constructor captures a clone of the new event and, when one is given, a clone of
 * the event it displaces. It also keeps the playhead time and media unit, which every timeline
 * call receives. Execute writes the replacement. Undo writes the earlier event back, or removes
 * the event by id when nothing was displaced.
 */
using System;
using System.Text.Json.Nodes;
using RalmeDor.Core;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using SceneDirectorTimelineModel = RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTimeline;

namespace RalmeDor.Core.Infrastructure.Commands.SceneDirector;

/// <summary>
/// Adds or replaces one Scene Director event as a reversible command.
/// Command history stores the event model directly so redo no longer depends on reparsing node widgets.
/// </summary>
public sealed class UpsertSceneDirectorEventCommand : ICommand
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", "UpsertSceneDirectorEventCommand");
    private readonly SceneDirectorTimelineModel _timeline;
    private readonly SceneDirectorEventBase _replacement;
    private readonly SceneDirectorEventBase _previous;
    /// <summary>
    /// Kept apart from _previous because _previous is assigned null! when there is no earlier
    /// event; Undo branches on this flag to choose between restoring and removing.
    /// </summary>
    private readonly bool _hadPrevious;
    private readonly double? _currentTimeSeconds;
    private readonly string _mediaUnitId;

    public string Name => "SceneDirector.UpsertEvent";
    public EngineCommandContext Context { get; }

    public UpsertSceneDirectorEventCommand(
        SceneDirectorTimelineModel timeline,
        SceneDirectorEventBase replacement,
        SceneDirectorEventBase? previous,
        EngineCommandContext context,
        double? currentTimeSeconds,
        string? mediaUnitId)
    {
        _timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
        _replacement = SceneDirectorEventCloneUtility.Clone(replacement ?? throw new ArgumentNullException(nameof(replacement)));
        _previous = previous is null ? null! : SceneDirectorEventCloneUtility.Clone(previous);
        _hadPrevious = previous is not null;
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _currentTimeSeconds = currentTimeSeconds;
        _mediaUnitId = mediaUnitId;
    }

    public void Execute()
    {
        // Passes the result of Clone rather than the stored field, so each Execute, including a
        // redo after Undo, starts from the event as captured at construction.
        _timeline.AddOrReplaceEvent(SceneDirectorEventCloneUtility.Clone(_replacement), _currentTimeSeconds, _mediaUnitId);
        Log.Information("[SCENE_DIRECTOR_CMD_EVENT_UPSERT] CardId={CardId} EventId={EventId} HadPrevious={HadPrevious}", Context.TargetCardId, _replacement.EventId, _hadPrevious);
    }

    public void Undo()
    {
        if (_hadPrevious && _previous is not null)
        {
            _timeline.AddOrReplaceEvent(SceneDirectorEventCloneUtility.Clone(_previous), _currentTimeSeconds, _mediaUnitId);
        }
        else
        {
            // Removal goes by the replacement's EventId, so it relies on the event written by
            // Execute still carrying that id.
            _timeline.RemoveEvent(_replacement.EventId, _currentTimeSeconds, _mediaUnitId);
        }

        Log.Information("[SCENE_DIRECTOR_CMD_EVENT_UPSERT_UNDO] CardId={CardId} EventId={EventId} RestoredPrevious={RestoredPrevious}", Context.TargetCardId, _replacement.EventId, _hadPrevious);
    }
}
