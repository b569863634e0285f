/*
 * Changes the start and end time of one scene-director event and can set them back. Execute and
 * Undo both go through Apply, with the new or the old pair of times. Apply finds the event by id,
 * writes and normalizes the range, stamps the event as a user edit, re-sorts the timeline's events
 * and marks the timeline dirty.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.Core.Infrastructure.Commands.SceneDirector;

public sealed class UpdateSceneDirectorEventTimeRangeCommand : ICommand
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "UpdateSceneDirectorEventTimeRangeCommand");
    private readonly SceneDirectorTimeline _timeline;
    private readonly Guid _eventId;
    /// <summary>
    /// The old range is supplied by the caller, not read from the event, so Undo writes exactly
    /// these two values.
    /// </summary>
    private readonly double _oldStartTimeSeconds;
    private readonly double _oldEndTimeSeconds;
    private readonly double _newStartTimeSeconds;
    private readonly double _newEndTimeSeconds;
    private readonly double? _currentTimeSeconds;
    private readonly string? _mediaUnitId;

    public string Name => "SceneDirector.UpdateEventTimeRange";

    public EngineCommandContext Context { get; }

    public UpdateSceneDirectorEventTimeRangeCommand(
        SceneDirectorTimeline timeline,
        Guid eventId,
        double oldStartTimeSeconds,
        double oldEndTimeSeconds,
        double newStartTimeSeconds,
        double newEndTimeSeconds,
        EngineCommandContext context,
        double? currentTimeSeconds,
        string? mediaUnitId)
    {
        _timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
        _eventId = eventId;
        _oldStartTimeSeconds = oldStartTimeSeconds;
        _oldEndTimeSeconds = oldEndTimeSeconds;
        _newStartTimeSeconds = newStartTimeSeconds;
        _newEndTimeSeconds = newEndTimeSeconds;
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _currentTimeSeconds = currentTimeSeconds;
        _mediaUnitId = mediaUnitId;
    }

    public void Execute()
    {
        Apply(_newStartTimeSeconds, _newEndTimeSeconds, "[SCENE_DIRECTOR_CMD_UPDATE_EVENT_RANGE]");
    }

    public void Undo()
    {
        Apply(_oldStartTimeSeconds, _oldEndTimeSeconds, "[SCENE_DIRECTOR_CMD_UPDATE_EVENT_RANGE_UNDO]");
    }

    private void Apply(double startTimeSeconds, double endTimeSeconds, string message)
    {
        // The event is looked up on every call rather than held, so the command still acts on
        // whatever object currently has this id. If no event is found, nothing is changed or
        // marked dirty.
        var evt = _timeline.FindEvent(_eventId);
        if (evt == null)
        {
            Log.Warning(
                "[SCENE_DIRECTOR_CMD_UPDATE_EVENT_RANGE_SKIP] CardId={CardId} EventId={EventId} Reason=MissingEvent",
                Context.TargetCardId,
                _eventId);
            return;
        }

        evt.StartTimeSeconds = startTimeSeconds;
        evt.EndTimeSeconds = endTimeSeconds;
        // Normalization may alter the values just written, and the log below reports the values
        // after it.
        evt.NormalizeTimeRange(0.01);
        // Undo also passes through here, so restoring the old range is stamped as a
        // TimelineRangeEdit as well.
        SceneDirectorUserAuthorityCore.StampUserFinalAuthority(evt, "TimelineRangeEdit");
        evt.Touch();
        // Events are re-sorted after every range change, before the timeline is marked dirty.
        _timeline.SortEventsInPlace();
        _timeline.MarkDirty(_currentTimeSeconds, _mediaUnitId);
        Log.Information(
            message + " CardId={CardId} EventId={EventId} Start={Start:F3} End={End:F3}",
            Context.TargetCardId,
            _eventId,
            evt.StartTimeSeconds,
            evt.EndTimeSeconds);
    }
}
