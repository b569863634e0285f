/*
 * Tests of Scene Director session editing and saving. Each test opens a fresh session on a new
 * story with a 10-second duration and attaches a command coordinator that carries a selection
 * service. Edits go through the coordinator, and the tests check the session's timeline, the undo
 * and redo history, saves through the save service, and overlay visibility. Until a save succeeds,
 * the session edits the story's own timeline object; a successful save gives the story a separate
 * copy.
 */
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using Xunit;

namespace RalmeDor.Tests.SceneDirectorApp;

public class SceneDirectorSessionTests
{
    /// <summary>
    /// Each call creates a new story, session and coordinator, and attaches the coordinator with a
    /// new Guid, so tests share no per-session objects.
    /// </summary>
    private static (SceneDirectorSessionController Session, SceneDirectorCommandCoordinator Commands, VideoStoryCardData Story) Open()
    {
        var story = new VideoStoryCardData();
        var session = new SceneDirectorSessionController();
        session.Open(story, "card-1", "unit-1", 10.0);
        var commands = new SceneDirectorCommandCoordinator();
        commands.Attach(Guid.NewGuid(), session, new SceneDirectorSelectionService());
        return (session, commands, story);
    }

    /// <summary>
    /// The effect runs from 2 s to 3 s on a small circle at the centre of the frame; every call
    /// returns a new event object.
    /// </summary>
    private static SceneDirectorLocalEffectEvent Effect() => new()
    {
        EffectId = SceneDirectorEffectIds.LocalRevealPulse,
        StartTimeSeconds = 2.0,
        EndTimeSeconds = 3.0,
        TargetBinding = new SceneDirectorTargetBinding { Kind = SceneDirectorTargetKind.Circle, XNorm = 0.5, YNorm = 0.5, RadiusNorm = 0.1 }
    };

    [Fact]
    public void OpenBindsTheStoryTimelineToTheSession()
    {
        var (session, _, story) = Open();

        Assert.True(session.SessionState.IsOpen);
        // Assert.Same means the open session works directly on the story's timeline instance, not
        // on a copy.
        Assert.Same(story.SceneDirector, session.ActiveTimeline);
        Assert.True(story.SceneDirectorEnabled);
        Assert.Equal(10.0, session.SessionState.TotalDurationSeconds);
        // The two-argument overload of Open rejects a card id made only of whitespace with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => new SceneDirectorSessionController().Open(new VideoStoryCardData(), " "));
    }

    [Fact]
    public void EditsUndoAndRedoAndADragPastTheEndIsHeldInsideTheTimeline()
    {
        var (session, commands, _) = Open();
        var effect = Effect();
        // The undo history is the program's shared stack, so earlier tests may have left entries on it.
        int depth = commands.GetHistoryState().UndoDepth;

        Assert.True(commands.UpsertEvent(effect, "Test", "Add effect"));
        Assert.True(SceneDirectorUserAuthorityCore.IsUserFinal(session.ActiveTimeline!.FindEvent(effect.EventId)));

        // The drag asks for 9.99–12.0 s on a 10 s timeline. The test expects the end to be held at
        // 10.0 and the start pulled back to 9.95, leaving a 0.05 s event rather than keeping the
        // original 1 s length.
        Assert.True(commands.UpdateEventTimeRange(effect.EventId, 9.99, 12.0, "Test", "Drag past end"));
        var moved = session.ActiveTimeline.FindEvent(effect.EventId)!;
        Assert.Equal(9.95, moved.StartTimeSeconds, 3);
        Assert.Equal(10.0, moved.EndTimeSeconds, 3);

        // Undo runs newest first. The first undo restores the start at 2.0, the second removes the
        // added event and brings the depth back to its starting value, and Redo then adds the
        // event again.
        Assert.True(commands.Undo());
        Assert.Equal(2.0, session.ActiveTimeline.FindEvent(effect.EventId)!.StartTimeSeconds, 3);
        Assert.True(commands.Undo());
        Assert.Null(session.ActiveTimeline.FindEvent(effect.EventId));
        Assert.Equal(depth, commands.GetHistoryState().UndoDepth);
        Assert.True(commands.Redo());
        Assert.NotNull(session.ActiveTimeline.FindEvent(effect.EventId));
    }

    [Fact]
    public void SaveCommitsACopyOfTheTimelineToTheStory()
    {
        var (session, commands, story) = Open();
        var effect = Effect();
        commands.UpsertEvent(effect, "Test", "Add effect");

        var result = new SceneDirectorSaveService().Save(story, session);

        Assert.True(result.Ok, result.Message);
        Assert.False(session.SessionState.IsDirty);
        // After a successful save the story holds a different timeline object. Moving the event to
        // 5–6 s afterwards therefore leaves the saved copy's start at 2.0.
        Assert.NotSame(session.ActiveTimeline, story.SceneDirector);
        Assert.NotNull(story.SceneDirector!.FindEvent(effect.EventId));
        commands.UpdateEventTimeRange(effect.EventId, 5, 6, "Test", "Move after save");
        Assert.Equal(2.0, story.SceneDirector.FindEvent(effect.EventId)!.StartTimeSeconds, 3);

        // Saving from a controller that was never opened reports failure instead of throwing.
        Assert.False(new SceneDirectorSaveService().Save(story, new SceneDirectorSessionController()).Ok);
    }

    [Fact]
    public void SaveIsBlockedByAnEffectWithoutAnIdAndLeavesTheSessionDirty()
    {
        var (session, commands, story) = Open();
        var effect = Effect();
        // The empty effect id makes the save fail with the id-missing code. On that failure the
        // session stays dirty and the story still points at the live session timeline.
        effect.EffectId = "";
        commands.UpsertEvent(effect, "Test", "Add effect");

        var result = new SceneDirectorSaveService().Save(story, session);

        Assert.False(result.Ok);
        Assert.Contains("SCENE_DIRECTOR_LOCAL_EFFECT_ID_MISSING", result.Message);
        Assert.True(session.SessionState.IsDirty);
        Assert.Same(session.ActiveTimeline, story.SceneDirector);
    }

    [Fact]
    public void ShowAllOverlayModeKeepsAnEventFarFromThePlayheadOnStage()
    {
        var (session, commands, _) = Open();
        var effect = Effect();
        commands.UpsertEvent(effect, "Test", "Add effect");
        // The playhead at 8.0 s is 5 s past the effect's 3.0 s end, so the effect is far from the
        // playhead.
        session.SessionState.PlayheadSeconds = 8.0;

        // CycleOverlayVisibilityMode returns the mode it switched to, so this empty loop steps
        // through the modes until it reaches Everything.
        while (session.CycleOverlayVisibilityMode() != SceneDirectorOverlayVisibilityMode.Everything)
        {
        }

        Assert.Equal("show all", session.GetOverlayVisibilitySummary());
        Assert.Contains(session.GetStageVisibleEvents(), x => x.EventId == effect.EventId);
    }
}
