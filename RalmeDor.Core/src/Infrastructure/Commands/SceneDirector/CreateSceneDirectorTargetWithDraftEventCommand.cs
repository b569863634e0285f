/*
 * Adds a scene-director target to a timeline, optionally with one draft local-effect event, as a
 * single undoable step. The constructor copies both inputs. Execute upserts the target and then
 * adds a fresh copy of the event. Undo removes the event before the target, and every call is
 * scoped by the same current time and media unit id.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.Core.Infrastructure.Commands.SceneDirector;

public sealed class CreateSceneDirectorTargetWithDraftEventCommand : ICommand
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "CreateSceneDirectorTargetWithDraftEventCommand");
    private readonly SceneDirectorTimeline _timeline;
    private readonly SceneDirectorTargetBinding _target;
    private readonly SceneDirectorLocalEffectEvent? _draftEvent;
    private readonly double? _currentTimeSeconds;
    private readonly string? _mediaUnitId;

    public string Name => "SceneDirector.CreateTargetWithDraftEvent";

    public EngineCommandContext Context { get; }

    public CreateSceneDirectorTargetWithDraftEventCommand(
        SceneDirectorTimeline timeline,
        SceneDirectorTargetBinding target,
        SceneDirectorLocalEffectEvent? draftEvent,
        EngineCommandContext context,
        double? currentTimeSeconds,
        string? mediaUnitId)
    {
        _timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
        // Target and draft are copied at construction, so later edits by the caller to the objects
        // it passed in do not change what Execute inserts.
        _target = target?.Clone() ?? throw new ArgumentNullException(nameof(target));
        _draftEvent = draftEvent == null ? null : (SceneDirectorLocalEffectEvent)SceneDirectorEventCloneUtility.Clone(draftEvent);
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _currentTimeSeconds = currentTimeSeconds;
        _mediaUnitId = mediaUnitId;
    }

    public void Execute()
    {
        _timeline.UpsertTarget(_target, _currentTimeSeconds, _mediaUnitId);
        if (_draftEvent != null)
        {
            // Each Execute inserts a new copy, so the timeline never holds _draftEvent itself, and
            // a redo after Undo adds the same unchanged data again.
            var clone = SceneDirectorEventCloneUtility.Clone(_draftEvent);
            _timeline.AddOrReplaceEvent(clone, _currentTimeSeconds, _mediaUnitId);
        }

        Log.Information(
            "[SCENE_DIRECTOR_CMD_CREATE_TARGET] CardId={CardId} TargetId={TargetId} EventId={EventId}",
            Context.TargetCardId,
            _target.TargetId,
            _draftEvent?.EventId);
    }

    public void Undo()
    {
        if (_draftEvent != null)
        {
            // Removal uses the id of the stored copy, and the results of both removals are not
            // checked.
            _timeline.RemoveEvent(_draftEvent.EventId, _currentTimeSeconds, _mediaUnitId);
        }

        _timeline.RemoveTarget(_target.TargetId, _currentTimeSeconds, _mediaUnitId);
        Log.Information(
            "[SCENE_DIRECTOR_CMD_CREATE_TARGET_UNDO] CardId={CardId} TargetId={TargetId} EventId={EventId}",
            Context.TargetCardId,
            _target.TargetId,
            _draftEvent?.EventId);
    }
}
