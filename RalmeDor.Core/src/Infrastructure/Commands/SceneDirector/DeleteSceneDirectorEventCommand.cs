/*
 * Deletes one scene-director event from a timeline and restores it on undo. The event is copied
 * with SceneDirectorEventCloneUtility at construction. Execute removes it by EventId and logs a
 * skip when the timeline does not have it, and Undo adds back a tagged copy.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.Core.Infrastructure.Commands.SceneDirector;

public sealed class DeleteSceneDirectorEventCommand : ICommand
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "DeleteSceneDirectorEventCommand");
    private readonly SceneDirectorTimeline _timeline;
    private readonly SceneDirectorEventBase _eventBackup;
    private readonly double? _currentTimeSeconds;
    private readonly string? _mediaUnitId;

    public string Name => "SceneDirector.DeleteEvent";

    public EngineCommandContext Context { get; }

    public DeleteSceneDirectorEventCommand(
        SceneDirectorTimeline timeline,
        SceneDirectorEventBase eventBackup,
        EngineCommandContext context,
        double? currentTimeSeconds,
        string? mediaUnitId)
    {
        _timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
        // The null check runs before cloning, so a null argument throws ArgumentNullException
        // instead of reaching the clone utility.
        _eventBackup = SceneDirectorEventCloneUtility.Clone(eventBackup ?? throw new ArgumentNullException(nameof(eventBackup)));
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _currentTimeSeconds = currentTimeSeconds;
        _mediaUnitId = mediaUnitId;
    }

    public void Execute()
    {
        if (!_timeline.RemoveEvent(_eventBackup.EventId, _currentTimeSeconds, _mediaUnitId))
        {
            Log.Warning(
                "[SCENE_DIRECTOR_CMD_DELETE_EVENT_SKIP] CardId={CardId} EventId={EventId} Reason=MissingEvent",
                Context.TargetCardId,
                _eventBackup.EventId);
            return;
        }

        Log.Information(
            "[SCENE_DIRECTOR_CMD_DELETE_EVENT] CardId={CardId} EventId={EventId} Kind={EventKind}",
            Context.TargetCardId,
            _eventBackup.EventId,
            _eventBackup.Kind);
    }

    public void Undo()
    {
        var restore = SceneDirectorEventCloneUtility.Clone(_eventBackup);
        // The restored copy is tagged in both metadata maps, with "true" under the string key and
        // 1 under the numeric key. The saved backup itself stays untagged, so each Undo starts
        // from the same copy.
        restore.ProjectionStringMetadata["SceneDirectorRestoreDeletedUserEvent"] = "true";
        restore.ProjectionNumericMetadata["sceneDirectorRestoreDeletedUserEvent"] = 1d;
        // Undo adds the event back whether or not Execute found and removed it.
        _timeline.AddOrReplaceEvent(restore, _currentTimeSeconds, _mediaUnitId);
        Log.Information(
            "[SCENE_DIRECTOR_CMD_DELETE_EVENT_UNDO] CardId={CardId} EventId={EventId} Kind={EventKind}",
            Context.TargetCardId,
            _eventBackup.EventId,
            _eventBackup.Kind);
    }
}
