/*
 * Records one add-or-replace of a Scene Director mood field so that it can be executed and undone.
 * The constructor stores clones of the new field and of any field it displaces, plus the time and
 * media unit passed to the timeline. Execute upserts the replacement. Undo upserts the earlier
 * field again; when there was none, it removes the field with the same MoodFieldId from MoodFields
 * and marks the timeline dirty itself.
 */
using System;
using RalmeDor.Core;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using SceneDirectorTimelineModel = RalmeDor.Core.Obdemex.Models.SceneDirector.SceneDirectorTimeline;

namespace RalmeDor.Core.Infrastructure.Commands.SceneDirector;

/// <summary>
/// Adds or replaces one Scene Director mood field as a reversible command.
/// Mood fields are stored directly in the timeline model; undo restores or removes the previous snapshot.
/// </summary>
public sealed class UpsertSceneDirectorMoodFieldCommand : ICommand
{
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", "UpsertSceneDirectorMoodFieldCommand");
    private readonly SceneDirectorTimelineModel _timeline;
    private readonly SceneDirectorMoodField _replacement;
    private readonly SceneDirectorMoodField? _previous;
    private readonly bool _hadPrevious;
    private readonly double? _currentTimeSeconds;
    private readonly string _mediaUnitId;

    public string Name => "SceneDirector.UpsertMoodField";
    public EngineCommandContext Context { get; }

    public UpsertSceneDirectorMoodFieldCommand(
        SceneDirectorTimelineModel timeline,
        SceneDirectorMoodField replacement,
        SceneDirectorMoodField? previous,
        EngineCommandContext context,
        double? currentTimeSeconds,
        string? mediaUnitId)
    {
        _timeline = timeline ?? throw new ArgumentNullException(nameof(timeline));
        // Throws ArgumentNullException when replacement is null; the null-conditional Clone lets
        // that null reach the throw.
        _replacement = (replacement?.Clone() ?? throw new ArgumentNullException(nameof(replacement)));
        _previous = previous?.Clone();
        _hadPrevious = previous is not null;
        Context = context ?? throw new ArgumentNullException(nameof(context));
        _currentTimeSeconds = currentTimeSeconds;
        _mediaUnitId = mediaUnitId;
    }

    public void Execute()
    {
        _timeline.UpsertMoodField(_replacement.Clone(), _currentTimeSeconds, _mediaUnitId);
        Log.Information("[SCENE_DIRECTOR_CMD_MOOD_UPSERT] CardId={CardId} MoodFieldId={MoodFieldId} HadPrevious={HadPrevious}", Context.TargetCardId, _replacement.MoodFieldId, _hadPrevious);
    }

    public void Undo()
    {
        if (_hadPrevious && _previous is not null)
        {
            _timeline.UpsertMoodField(_previous.Clone(), _currentTimeSeconds, _mediaUnitId);
        }
        else
        {
            // Looks the field up by id at undo time rather than holding a reference, so it removes
            // whatever instance the timeline now holds under that id; a missing field is simply
            // skipped.
            var existing = _timeline.FindMoodField(_replacement.MoodFieldId);
            if (existing is not null)
                _timeline.MoodFields.Remove(existing);
            // Runs even when no field was found, and is the only timeline call in this branch that
            // carries the time and media unit.
            _timeline.MarkDirty(_currentTimeSeconds, _mediaUnitId);
        }
    }
}
