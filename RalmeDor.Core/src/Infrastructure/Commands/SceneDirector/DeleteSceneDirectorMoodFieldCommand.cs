/*
 * Removes one mood field from a scene-director timeline and can restore it. A copy of the field is
 * taken at construction. Execute removes the field by MoodFieldId and only logs a warning if the
 * timeline has no such field, while Undo upserts a new copy of the saved field.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Infrastructure.Commands.SceneDirector;

public sealed class DeleteSceneDirectorMoodFieldCommand : ICommand
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "DeleteSceneDirectorMoodFieldCommand");
    private readonly SceneDirectorTimeline _timeline;
    private readonly SceneDirectorMoodField _fieldBackup;
    private readonly double? _currentTimeSeconds;
    private readonly string? _mediaUnitId;

    public string Name => "SceneDirector.DeleteMoodField";

    public EngineCommandContext Context { get; }

    public DeleteSceneDirectorMoodFieldCommand(
        SceneDirectorTimeline timeline,
        SceneDirectorMoodField fieldBackup,
        EngineCommandContext context,
        double? currentTimeSeconds,
        string? mediaUnitId)
    {
        _timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
        // The copy fixes the field's values at construction, so Undo restores the state from that
        // moment, not the state just before Execute ran.
        _fieldBackup = fieldBackup?.Clone() ?? throw new ArgumentNullException(nameof(fieldBackup));
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _currentTimeSeconds = currentTimeSeconds;
        _mediaUnitId = mediaUnitId;
    }

    public void Execute()
    {
        if (!_timeline.RemoveMoodField(_fieldBackup.MoodFieldId, _currentTimeSeconds, _mediaUnitId))
        {
            Log.Warning(
                "[SCENE_DIRECTOR_CMD_DELETE_MOOD_SKIP] CardId={CardId} MoodFieldId={MoodFieldId} Reason=MissingField",
                Context.TargetCardId,
                _fieldBackup.MoodFieldId);
            return;
        }

        Log.Information(
            "[SCENE_DIRECTOR_CMD_DELETE_MOOD] CardId={CardId} MoodFieldId={MoodFieldId} MoodId={MoodId}",
            Context.TargetCardId,
            _fieldBackup.MoodFieldId,
            _fieldBackup.MoodId);
    }

    public void Undo()
    {
        // Undo does not check Execute's outcome, so if Execute skipped, Undo still inserts the
        // saved field. Passing a fresh copy keeps the backup private across repeated undo and
        // redo.
        _timeline.UpsertMoodField(_fieldBackup.Clone(), _currentTimeSeconds, _mediaUnitId);
        Log.Information(
            "[SCENE_DIRECTOR_CMD_DELETE_MOOD_UNDO] CardId={CardId} MoodFieldId={MoodFieldId} MoodId={MoodId}",
            Context.TargetCardId,
            _fieldBackup.MoodFieldId,
            _fieldBackup.MoodId);
    }
}
