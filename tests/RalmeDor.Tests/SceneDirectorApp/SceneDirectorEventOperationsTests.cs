using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using Xunit;

namespace RalmeDor.Tests.SceneDirectorApp;

public class SceneDirectorEventOperationsTests
{
    /// <summary>
    /// Builds one session, selection and command coordinator and wires every operations dependency
    /// to them; it is internal static so other test classes can reuse it.
    /// </summary>
    internal static (SceneDirectorSessionController Session, SceneDirectorCommandCoordinator Commands, SceneDirectorEventOperationsService Operations) Open(VideoStoryCardData? story = null, double durationSeconds = 10.0)
    {
        var session = new SceneDirectorSessionController();
        session.Open(story ?? new VideoStoryCardData(), "card-1", "unit-1", durationSeconds);
        var selection = new SceneDirectorSelectionService();
        var commands = new SceneDirectorCommandCoordinator();
        commands.Attach(Guid.NewGuid(), session, selection);
        var toys = new SceneToyCatalog();
        var behaviors = new StoryBehaviorCatalog();
        var causeChain = new SceneDirectorCauseChainService(toys);
        var echoes = new SceneDirectorEchoPlanner();
        var operations = new SceneDirectorEventOperationsService(
            session, selection, commands, toys, behaviors,
            new StoryBehaviorExpander(behaviors, toys, causeChain, echoes),
            causeChain, echoes, new SceneDirectorMutationService(), new SceneDirectorClipboardService());
        return (session, commands, operations);
    }

    [Fact]
    public void BeatEffectIsPlacedMovedRestyledDeletedAndUndone()
    {
        var (session, commands, operations) = Open();
        // Beat effects are placed at the playhead, so the new event must start at 2.0 s.
        session.SessionState.PlayheadSeconds = 2.0;

        Assert.True(operations.ApplyBeatEffectToScene("BeatPunch"));
        var beat = Assert.Single(session.ActiveTimeline!.Events.OfType<SceneDirectorLocalEffectEvent>());
        Assert.Equal(2.0, beat.StartTimeSeconds, 3);
        Assert.Equal(beat.EventId, session.SessionState.Selection.SelectedEventId);

        Assert.True(operations.SetSelectedEventTimeRangeSeconds(4.0, 4.5));
        Assert.True(operations.SetSelectedLocalEffectStyle("ember"));
        var edited = (SceneDirectorLocalEffectEvent)session.ActiveTimeline.FindEvent(beat.EventId)!;
        Assert.Equal(4.0, edited.StartTimeSeconds, 3);
        Assert.Equal("ember", edited.StringParams["StylePresetId"]);

        // The undo stack is place, move, restyle, delete: the first undo brings the deleted event
        // back still styled, and the second undoes the style change.
        Assert.True(commands.DeleteSelection());
        Assert.Null(session.ActiveTimeline.FindEvent(beat.EventId));
        Assert.True(commands.Undo());
        Assert.Equal("ember", ((SceneDirectorLocalEffectEvent)session.ActiveTimeline.FindEvent(beat.EventId)!).StringParams["StylePresetId"]);
        Assert.True(commands.Undo());
        Assert.False(((SceneDirectorLocalEffectEvent)session.ActiveTimeline.FindEvent(beat.EventId)!).StringParams.ContainsKey("StylePresetId"));
    }

    [Fact]
    public void AnUnknownToyAndARangePastTheEndAreHandledWithoutLeavingTheTimeline()
    {
        var (session, _, operations) = Open();

        // An unknown toy id returns false and adds nothing.
        Assert.False(operations.ApplyBeatEffectToScene("NoSuchToy"));
        Assert.Empty(session.ActiveTimeline!.Events);

        Assert.True(operations.ApplyBeatEffectToScene("BeatFlash"));
        // A 9.9–14 s range in a 10 s timeline is clamped: the end stays at or below 10 s and the
        // start stays before the end.
        Assert.True(operations.SetSelectedEventTimeRangeSeconds(9.9, 14.0));
        var beat = Assert.Single(session.ActiveTimeline.Events);
        Assert.True(beat.EndTimeSeconds <= 10.0 + 1e-9);
        Assert.True(beat.StartTimeSeconds < beat.EndTimeSeconds);
    }

    [Fact]
    public void PastedEventsEndingInANullAreAddedAndTheLastRealOneIsSelected()
    {
        var (session, commands, _) = Open();
        var first = new SceneDirectorLocalEffectEvent { EffectId = "BeatPunch", StartTimeSeconds = 1.0, EndTimeSeconds = 1.5 };
        var second = new SceneDirectorLocalEffectEvent { EffectId = "BeatFlash", StartTimeSeconds = 3.0, EndTimeSeconds = 3.5 };

        // The trailing null in the batch is skipped, and with Guid.Empty as the selected id the
        // last non-null event, second, becomes the selection.
        Assert.True(commands.UpsertEvents(new SceneDirectorEventBase[] { first, second, null! }, Guid.Empty, "Test", "Paste"));

        Assert.Equal(2, session.ActiveTimeline!.Events.Count);
        Assert.Equal(second.EventId, session.SessionState.Selection.SelectedEventId);
    }

    // The inspector's behaviour buttons: a catalog behaviour applied to the selected effect on a
    // picked target adds its events and selects one of them; undo takes them off again.
    [Fact]
    public void InspectorBehaviourIsAppliedToTheSelectedEventAndUndone()
    {
        var (session, commands, operations) = Open();
        session.SessionState.PlayheadSeconds = 2.0;
        var target = session.UpsertTarget(new SceneDirectorTargetBinding { Kind = SceneDirectorTargetKind.Circle, XNorm = 0.4, YNorm = 0.6, RadiusNorm = 0.12 });
        // The selection service writes into the session's own selection state, so a fresh instance
        // here selects the target the toy is applied to.
        new SceneDirectorSelectionService().SelectTarget(session.SessionState.Selection, target.TargetId);
        Assert.True(operations.ApplyToyToSelection("RevealPulse"));
        var beat = Assert.Single(session.ActiveTimeline!.Events);
        Assert.Equal(beat.EventId, session.SessionState.Selection.SelectedEventId);
        var behavior = new StoryBehaviorCatalog().GetInspectorDefinitions().First();

        Assert.True(operations.ApplyBehaviorToSelection(behavior.BehaviorId));
        var added = session.ActiveTimeline.Events.Where(x => x.EventId != beat.EventId).ToList();
        Assert.NotEmpty(added);
        Assert.Contains(added, x => x.EventId == session.SessionState.Selection.SelectedEventId);

        // The number of undo steps one behaviour takes is not fixed, so undo runs until only the
        // beat remains.
        while (session.ActiveTimeline.Events.Count > 1)
            Assert.True(commands.Undo());
        Assert.Equal(beat.EventId, Assert.Single(session.ActiveTimeline.Events).EventId);
        // An unknown behaviour id returns false.
        Assert.False(operations.ApplyBehaviorToSelection("NoSuchBehaviour"));
    }
}
