/*
 * Deletes a scene-director target together with everything bound to it, and restores the whole
 * group on undo. The constructor snapshots copies of the target, of the related events supplied by
 * the caller, and of the mood and attention fields the timeline reports as bound to the target.
 * Execute removes the events, then the mood fields, then the attention fields, and the target
 * last. Undo re-adds the target first, then the fields, then the events in a fixed order.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.Core.Infrastructure.Commands.SceneDirector;

public sealed class DeleteSceneDirectorTargetCommand : ICommand
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "DeleteSceneDirectorTargetCommand");
    private readonly SceneDirectorTimeline _timeline;
    private readonly SceneDirectorTargetBinding _targetBackup;
    /// <summary>
    /// Events come from the caller, whereas the mood and attention fields below are queried from
    /// the timeline.
    /// </summary>
    private readonly List<SceneDirectorEventBase> _relatedEvents;
    private readonly List<SceneDirectorMoodField> _relatedMoodFields;
    private readonly List<SceneDirectorAttentionField> _relatedAttentionFields;
    private readonly double? _currentTimeSeconds;
    private readonly string? _mediaUnitId;

    public string Name => "SceneDirector.DeleteTarget";

    public EngineCommandContext Context { get; }

    public DeleteSceneDirectorTargetCommand(
        SceneDirectorTimeline timeline,
        SceneDirectorTargetBinding targetBackup,
        IEnumerable<SceneDirectorEventBase> relatedEvents,
        EngineCommandContext context,
        double? currentTimeSeconds,
        string? mediaUnitId)
    {
        _timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
        _targetBackup = targetBackup?.Clone() ?? throw new ArgumentNullException(nameof(targetBackup));
        _relatedEvents = (relatedEvents ?? throw new ArgumentNullException(nameof(relatedEvents)))
            .Select(SceneDirectorEventCloneUtility.Clone)
            .ToList();
        // Queried at construction, so a field bound to the target after the command is built is
        // neither removed by Execute nor restored by Undo.
        _relatedMoodFields = _timeline.GetMoodFieldsBoundToTarget(_targetBackup.TargetId).Select(x => x.Clone()).ToList();
        _relatedAttentionFields = _timeline.GetAttentionFieldsBoundToTarget(_targetBackup.TargetId).Select(x => x.Clone()).ToList();
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _currentTimeSeconds = currentTimeSeconds;
        _mediaUnitId = mediaUnitId;
    }

    public void Execute()
    {
        // Each counter counts only removals that the timeline reports as successful, so ids that
        // are already gone do not add to the logged totals.
        int relatedEventCount = 0;
        foreach (var item in _relatedEvents)
        {
            if (_timeline.RemoveEvent(item.EventId, _currentTimeSeconds, _mediaUnitId))
            {
                relatedEventCount++;
            }
        }

        int relatedMoodFieldCount = 0;
        foreach (var field in _relatedMoodFields)
        {
            if (_timeline.RemoveMoodField(field.MoodFieldId, _currentTimeSeconds, _mediaUnitId))
            {
                relatedMoodFieldCount++;
            }
        }

        int relatedAttentionFieldCount = 0;
        foreach (var field in _relatedAttentionFields)
        {
            if (_timeline.RemoveAttentionField(field.AttentionFieldId, _currentTimeSeconds, _mediaUnitId))
            {
                relatedAttentionFieldCount++;
            }
        }

        // The dependents above are already removed when the target turns out to be missing. This
        // path only logs a warning and does not put them back.
        if (!_timeline.RemoveTarget(_targetBackup.TargetId, _currentTimeSeconds, _mediaUnitId))
        {
            Log.Warning(
                "[SCENE_DIRECTOR_CMD_DELETE_TARGET_SKIP] CardId={CardId} TargetId={TargetId} Reason=MissingTarget",
                Context.TargetCardId,
                _targetBackup.TargetId);
            return;
        }

        Log.Information(
            "[SCENE_DIRECTOR_CMD_DELETE_TARGET] CardId={CardId} TargetId={TargetId} RelatedEvents={RelatedEventCount} RelatedMoodFields={RelatedMoodFieldCount} RelatedAttentionFields={RelatedAttentionFieldCount}",
            Context.TargetCardId,
            _targetBackup.TargetId,
            relatedEventCount,
            relatedMoodFieldCount,
            relatedAttentionFieldCount);
    }

    public void Undo()
    {
        _timeline.UpsertTarget(_targetBackup, _currentTimeSeconds, _mediaUnitId);

        foreach (var field in _relatedMoodFields)
        {
            _timeline.UpsertMoodField(field.Clone(), _currentTimeSeconds, _mediaUnitId);
        }

        foreach (var field in _relatedAttentionFields)
        {
            _timeline.UpsertAttentionField(field.Clone(), _currentTimeSeconds, _mediaUnitId);
        }

        // Events are re-added by start time, then StackOrder, then CreatedAtUtc. For example, of
        // two events that both start at 2.0 s with StackOrder 1 and 0, the StackOrder 0 event is
        // added first.
        foreach (var item in _relatedEvents.OrderBy(x => x.StartTimeSeconds).ThenBy(x => x.StackOrder).ThenBy(x => x.CreatedAtUtc))
        {
            _timeline.AddOrReplaceEvent(SceneDirectorEventCloneUtility.Clone(item), _currentTimeSeconds, _mediaUnitId);
        }

        // These counts are the snapshot sizes, not the number of items Execute actually removed.
        Log.Information(
            "[SCENE_DIRECTOR_CMD_DELETE_TARGET_UNDO] CardId={CardId} TargetId={TargetId} RelatedEvents={RelatedEventCount} RelatedMoodFields={RelatedMoodFieldCount} RelatedAttentionFields={RelatedAttentionFieldCount}",
            Context.TargetCardId,
            _targetBackup.TargetId,
            _relatedEvents.Count,
            _relatedMoodFields.Count,
            _relatedAttentionFields.Count);
    }
}
