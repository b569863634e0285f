/*
 * Removes one attention field from a scene-director timeline and can put it back. The constructor
 * keeps a copy of the field as it was. Execute removes the field by AttentionFieldId and logs a
 * skip if nothing was found, and Undo upserts a fresh copy of the saved field.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Infrastructure.Commands.SceneDirector;

public sealed class DeleteSceneDirectorAttentionFieldCommand : ICommand
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "DeleteSceneDirectorAttentionFieldCommand");
    private readonly SceneDirectorTimeline _timeline;
    private readonly SceneDirectorAttentionField _fieldBackup;
    private readonly double? _currentTimeSeconds;
    private readonly string? _mediaUnitId;

    public string Name => "SceneDirector.DeleteAttentionField";

    public EngineCommandContext Context { get; }

    public DeleteSceneDirectorAttentionFieldCommand(
        SceneDirectorTimeline timeline,
        SceneDirectorAttentionField fieldBackup,
        EngineCommandContext context,
        double? currentTimeSeconds,
        string? mediaUnitId)
    {
        _timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
        // Copied so the backup keeps the values from construction time, even if the caller or the
        // timeline later edits the original object.
        _fieldBackup = fieldBackup?.Clone() ?? throw new ArgumentNullException(nameof(fieldBackup));
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _currentTimeSeconds = currentTimeSeconds;
        _mediaUnitId = mediaUnitId;
    }

    public void Execute()
    {
        if (!_timeline.RemoveAttentionField(_fieldBackup.AttentionFieldId, _currentTimeSeconds, _mediaUnitId))
        {
            Log.Warning(
                "[SCENE_DIRECTOR_CMD_DELETE_ATTENTION_SKIP] CardId={CardId} AttentionFieldId={AttentionFieldId} Reason=MissingField",
                Context.TargetCardId,
                _fieldBackup.AttentionFieldId);
            return;
        }

        Log.Information(
            "[SCENE_DIRECTOR_CMD_DELETE_ATTENTION] CardId={CardId} AttentionFieldId={AttentionFieldId} AttentionId={AttentionId}",
            Context.TargetCardId,
            _fieldBackup.AttentionFieldId,
            _fieldBackup.AttentionId);
    }

    public void Undo()
    {
        // Undo does not depend on whether Execute removed anything; it upserts the saved field
        // either way. A new copy is passed each time, so repeated undo and redo never hand the
        // timeline the backup instance itself.
        _timeline.UpsertAttentionField(_fieldBackup.Clone(), _currentTimeSeconds, _mediaUnitId);
        Log.Information(
            "[SCENE_DIRECTOR_CMD_DELETE_ATTENTION_UNDO] CardId={CardId} AttentionFieldId={AttentionFieldId} AttentionId={AttentionId}",
            Context.TargetCardId,
            _fieldBackup.AttentionFieldId,
            _fieldBackup.AttentionId);
    }
}
