/*
 * Inserts or replaces one attention field on a scene-director timeline and reverts that change.
 * The constructor stores copies of the new field and of the field it replaces, if any. Execute
 * upserts a copy of the new field. Undo either upserts the previous field again or, when there was
 * none, removes the new one.
 */
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Infrastructure.Commands.SceneDirector;

public sealed class UpsertSceneDirectorAttentionFieldCommand : ICommand
{
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", "UpsertSceneDirectorAttentionFieldCommand");
    private readonly SceneDirectorTimeline _timeline;
    private readonly SceneDirectorAttentionField _replacement;
    private readonly SceneDirectorAttentionField? _previous;
    private readonly bool _hadPrevious;
    private readonly double? _currentTimeSeconds;
    private readonly string? _mediaUnitId;

    public string Name => "SceneDirector.UpsertAttentionField";

    public EngineCommandContext Context { get; }

    public UpsertSceneDirectorAttentionFieldCommand(
        SceneDirectorTimeline timeline,
        SceneDirectorAttentionField replacement,
        SceneDirectorAttentionField? previous,
        EngineCommandContext context,
        double? currentTimeSeconds,
        string? mediaUnitId)
    {
        _timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
        _replacement = replacement?.Clone() ?? throw new ArgumentNullException(nameof(replacement));
        _previous = previous?.Clone();
        // Recorded from the argument itself, so HadPrevious in the log shows whether a previous
        // field was passed in.
        _hadPrevious = previous != null;
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _currentTimeSeconds = currentTimeSeconds;
        _mediaUnitId = mediaUnitId;
    }

    public void Execute()
    {
        _timeline.UpsertAttentionField(_replacement.Clone(), _currentTimeSeconds, _mediaUnitId);
        Log.Information(
            "[SCENE_DIRECTOR_CMD_ATTENTION_UPSERT] CardId={CardId} AttentionFieldId={AttentionFieldId} HadPrevious={HadPrevious}",
            Context.TargetCardId,
            _replacement.AttentionFieldId,
            _hadPrevious);
    }

    public void Undo()
    {
        if (_hadPrevious && _previous != null)
        {
            _timeline.UpsertAttentionField(_previous.Clone(), _currentTimeSeconds, _mediaUnitId);
            return;
        }

        // With no previous field, the insert is undone by finding the field by its
        // AttentionFieldId and removing it straight from the AttentionFields collection.
        var existing = _timeline.FindAttentionField(_replacement.AttentionFieldId);
        if (existing != null)
        {
            _timeline.AttentionFields.Remove(existing);
        }

        // Because the removal edits the collection directly, the dirty mark is set here, and it
        // runs even when no matching field was found.
        _timeline.MarkDirty(_currentTimeSeconds, _mediaUnitId);
    }
}
