using System.Text.Json;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Infrastructure.Commands.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using Xunit;

namespace RalmeDor.Tests.SceneDirector;

public class SceneDirectorTimelineTests
{
    private static SceneDirectorTargetBinding Target(double x = 0.4, double y = 0.5) => new()
    {
        Kind = SceneDirectorTargetKind.Circle,
        XNorm = x,
        YNorm = y,
        RadiusNorm = 0.1
    };

    /// <summary>
    /// Each event gets its own clone of the target, so later edits to one event's binding never
    /// reach another. Ownership follows the source.
    /// </summary>
    private static SceneDirectorLocalEffectEvent Local(SceneDirectorTargetBinding target, double start, double end,
        SceneDirectorEventSource source = SceneDirectorEventSource.User) => new()
    {
        EffectId = "glow",
        ToyId = "RevealPulse",
        Source = source,
        OwnershipState = source == SceneDirectorEventSource.User ? SceneDirectorOwnershipState.UserCreated : SceneDirectorOwnershipState.AutoSuggested,
        StartTimeSeconds = start,
        EndTimeSeconds = end,
        TargetBinding = target.Clone()
    };

    private static EngineCommandContext Ctx() => new(Guid.NewGuid(), "Test");

    [Fact]
    public void Validation_reports_errors_and_keeps_warnings_apart()
    {
        var timeline = new SceneDirectorTimeline();
        var target = Target();
        timeline.UpsertTarget(target);
        timeline.AddOrReplaceEvent(Local(target, 1, 2));
        // The baseline with one event and its registered target must validate before any faults
        // are added.
        Assert.True(new SceneDirectorTimelineValidationService().Validate(timeline).IsValid);

        // A mood field without an id or render hint only warns; a reversed range and an
        // out-of-range target are errors.
        timeline.MoodFields.Add(new SceneDirectorMoodField { MoodId = " ", StartTimeSeconds = 5, EndTimeSeconds = 3, TargetBinding = Target() });
        // 1.5 lies outside the normalized 0..1 range.
        timeline.Targets.Add(new SceneDirectorTargetBinding { XNorm = 1.5 });
        var result = new SceneDirectorTimelineValidationService().Validate(timeline);

        Assert.False(result.IsValid);
        // Exactly two errors: the 5 → 3 mood range and the out-of-range target. The blank mood id
        // is only a warning and is not counted.
        Assert.Equal(2, result.ErrorCount);
        Assert.Contains(result.Issues, x => x.Code == "SCENE_DIRECTOR_MOOD_INVALID_TIME_RANGE");
        Assert.Contains(result.Issues, x => x.Code == "SCENE_DIRECTOR_TARGET_OUT_OF_RANGE");
        Assert.Contains(result.Issues, x => x.Code == "SCENE_DIRECTOR_MOOD_ID_MISSING" && x.Severity == SceneDirectorValidationSeverity.Warning);
        // A null timeline yields an invalid result instead of an exception.
        Assert.False(new SceneDirectorTimelineValidationService().Validate(null!).IsValid);
    }

    [Fact]
    public void Committed_projection_stamps_events_and_adds_unsupported_field_fallbacks()
    {
        var timeline = new SceneDirectorTimeline();
        var target = Target();
        timeline.AddOrReplaceEvent(Local(target, 1, 2));
        timeline.AddOrReplaceEvent(new SceneDirectorAudioEvent { StartTimeSeconds = 0, EndTimeSeconds = 3 });
        timeline.UpsertMoodField(new SceneDirectorMoodField { MoodId = "dread", Intensity = 0.6, StartTimeSeconds = 4, EndTimeSeconds = 6, TargetBinding = target.Clone() });

        // Unlike the validation test, the target is never upserted here, so projection does not
        // depend on the targets list.
        var plan = SceneDirectorRenderProjectionService.BuildCommitted(timeline);

        // Audio is never projected; the mood field has no supporting event, so a fallback toy is added.
        Assert.Equal(2, plan.RenderEventCount);
        // The plan records the revision of the timeline it was built from.
        Assert.Equal(timeline.Revision, plan.TimelineRevision);
        // The fallback is found by the mood field's start of 4 s. No timeline event starts there.
        var fallback = Assert.IsType<SceneDirectorLocalEffectEvent>(plan.RenderEvents.Single(x => x.StartTimeSeconds == 4));
        Assert.Equal("OminousPulse", fallback.ToyId);
        Assert.Equal("MoodField", fallback.StringParams["SceneDirectorFieldOrigin"]);
        // Every projected event, including the generated fallback, carries the visual-owner stamp
        // of 1.
        Assert.All(plan.RenderEvents, x => Assert.Equal(1, x.ProjectionNumericMetadata["SceneDirectorVisualOwner"]));
        // The timeline's own events are not stamped.
        Assert.DoesNotContain("SceneDirectorProjectionOrigin", timeline.Events.First().ProjectionStringMetadata.Keys);
    }

    [Fact]
    public void Committed_projection_keeps_field_fallbacks_that_only_a_disabled_event_matches()
    {
        var timeline = new SceneDirectorTimeline();
        var target = Target();
        // Same toy and the same 4–6 s span as the mood field below, but disabled.
        var disabled = Local(target, 4, 6);
        disabled.ToyId = "OminousPulse";
        disabled.IsEnabled = false;
        timeline.AddOrReplaceEvent(disabled);
        timeline.UpsertMoodField(new SceneDirectorMoodField { MoodId = "dread", FallbackToyId = "OminousPulse", StartTimeSeconds = 4, EndTimeSeconds = 6, TargetBinding = target.Clone() });

        var plan = SceneDirectorRenderProjectionService.BuildCommitted(timeline);

        // A disabled event is neither projected nor counted as support, so the only render event
        // is the field's fallback.
        var fallback = Assert.IsType<SceneDirectorLocalEffectEvent>(Assert.Single(plan.RenderEvents));
        Assert.Equal("MoodField", fallback.StringParams["SceneDirectorFieldOrigin"]);
    }

    [Fact]
    public void Merge_suppresses_hooks_that_clash_with_user_events_and_projection_follows_it()
    {
        var timeline = new SceneDirectorTimeline();
        var target = Target();
        timeline.AddOrReplaceEvent(Local(target, 1, 3));

        // Target at x 0.45, close to the user's 0.4, and 2–4 s overlaps the user's 1–3 s. It
        // clashes with a user-owned event.
        var clashing = Local(Target(0.45, 0.5), 2.0, 4, SceneDirectorEventSource.Hook);
        // Same target and lying inside the user's range, so it is treated as already accepted.
        var accepted = Local(target, 1.1, 2.5, SceneDirectorEventSource.Hook);
        // At 8 s it overlaps nothing and should stay visible.
        var free = new SceneDirectorTransitionEvent { TransitionEffectId = "whip", Source = SceneDirectorEventSource.Hook, StartTimeSeconds = 8, EndTimeSeconds = 8.5 };

        var merge = SceneDirectorHookMergeService.Build(timeline, new SceneDirectorEventBase[] { clashing, accepted, free }, suggestionsVisible: true);

        Assert.Equal(3, merge.HookSuggestionCount);
        // Two of the three hooks are suppressed, each with its own conflict reason.
        Assert.Equal(2, merge.SuppressedHookCount);
        Assert.Contains(merge.Conflicts, x => x.HookEventId == accepted.EventId && x.Reason == "AlreadyAccepted");
        Assert.Contains(merge.Conflicts, x => x.HookEventId == clashing.EventId && x.Reason == "ProtectedUserOverride");
        Assert.NotNull(merge.FindVisibleEvent(free.EventId));

        var plan = SceneDirectorRenderProjectionService.Build(timeline, merge);
        // Projection follows the merge: the user event plus the free hook, of which one is a hook.
        Assert.Equal(2, plan.RenderEventCount);
        Assert.Equal(1, plan.HookEventCount);

        // With suggestions hidden, even a hook with no conflict is not visible.
        var hidden = SceneDirectorHookMergeService.Build(timeline, new SceneDirectorEventBase[] { free }, suggestionsVisible: false);
        Assert.Null(hidden.FindVisibleEvent(free.EventId));
    }

    [Fact]
    public void Commands_undo_and_redo_on_the_timeline()
    {
        var timeline = new SceneDirectorTimeline();
        var stack = new CommandStack();
        var evt = Local(Target(), 1, 2);

        stack.ExecuteCommand(new UpsertSceneDirectorEventCommand(timeline, evt, null, Ctx(), 1, null));
        stack.ExecuteCommand(new UpdateSceneDirectorEventTimeRangeCommand(timeline, evt.EventId, 1, 2, 3, 4, Ctx(), null, null));
        Assert.Equal(3, timeline.FindEvent(evt.EventId)!.StartTimeSeconds);

        // Undo runs in reverse: first the range change (start back to 1), then the insert.
        Assert.True(stack.Undo());
        Assert.Equal(1, timeline.FindEvent(evt.EventId)!.StartTimeSeconds);
        Assert.True(stack.Undo());
        Assert.Null(timeline.FindEvent(evt.EventId));
        Assert.True(stack.Redo());
        Assert.NotNull(timeline.FindEvent(evt.EventId));
        Assert.True(stack.Redo());
        Assert.Equal(3, timeline.FindEvent(evt.EventId)!.StartTimeSeconds);

        // The delete captures the moved event, so undoing it restores the start of 3, not the
        // original 1.
        stack.ExecuteCommand(new DeleteSceneDirectorEventCommand(timeline, timeline.FindEvent(evt.EventId)!, Ctx(), null, null));
        Assert.False(timeline.HasAnyEvents());
        Assert.True(stack.Undo());
        Assert.Equal(3, timeline.FindEvent(evt.EventId)!.StartTimeSeconds);
    }

    [Fact]
    public void Hook_suggestions_follow_the_story_beats_and_yield_to_user_events()
    {
        var story = new VideoStoryCardData
        {
            Beat1EffectId = "glow",
            Beat1StartSeconds = 0.2,
            Beat2EffectId = "shake",
            Beat2StartSeconds = 3,
            Beat1TransitionEffectId = "whip",
            Beat1TransitionDurationSec = 0.5
        };

        var suggestions = SceneDirectorHookSuggestionService.BuildSuggestions(story, 10, "unit-1");
        // Beat hooks come before transition hooks in the list.
        Assert.Equal(new[] { "Hook Beat 1", "Hook Beat 2", "Hook Transition 1" }, suggestions.Select(x => x.Label));
        Assert.All(suggestions, x => Assert.Equal(SceneDirectorEventSource.Hook, x.Source));
        // Beat 1 runs until beat 2 starts, at 3 s.
        Assert.Equal(3, suggestions[0].EndTimeSeconds);
        Assert.Empty(SceneDirectorHookSuggestionService.BuildSuggestions(new VideoStoryCardData(), 10));
        // An empty story gives no suggestions unless fallbacks are allowed, which gives three.
        Assert.Equal(3, SceneDirectorHookSuggestionService.BuildSuggestions(new VideoStoryCardData(), 10, null, allowFallbackSuggestions: true).Count);

        // A user edit on the beat 2 spot replaces that hook; the others stay visible.
        var timeline = new SceneDirectorTimeline();
        var beat2 = (SceneDirectorLocalEffectEvent)suggestions[1];
        // A user event on beat 2's target, starting just after it, suppresses that hook only.
        timeline.AddOrReplaceEvent(Local(beat2.TargetBinding!, 3.1, 4));
        var merge = SceneDirectorHookMergeService.Build(timeline, suggestions, suggestionsVisible: true);
        Assert.Equal(new[] { beat2.EventId }, merge.SuppressedHookEvents.Select(x => x.EventId));
        // Three visible: the user event plus the two remaining hooks.
        Assert.Equal(3, merge.VisibleEventCount);
    }

    [Fact]
    public void Deleted_event_is_not_brought_back_by_a_hook_import()
    {
        var timeline = new SceneDirectorTimeline();
        var hook = Local(Target(), 1, 2, SceneDirectorEventSource.Hook);
        // Clones keep the timeline's instance apart from the hook used as the import source.
        timeline.AddOrReplaceEvent(SceneDirectorEventCloneUtility.Clone(hook));
        Assert.True(timeline.RemoveEvent(hook.EventId));

        // The removal left a tombstone, so the same event id arriving again as a hook is dropped.
        timeline.AddOrReplaceEvent(SceneDirectorEventCloneUtility.Clone(hook));
        Assert.Null(timeline.FindEvent(hook.EventId));

        // A user edit of the same event is let through and clears the tombstone.
        var edited = SceneDirectorEventCloneUtility.Clone(hook);
        SceneDirectorUserAuthorityCore.StampUserFinalAuthority(edited, "Test");
        timeline.AddOrReplaceEvent(edited);
        // A hook event stamped with user authority is accepted as hybrid, and the tombstone for
        // its id is cleared.
        Assert.Equal(SceneDirectorEventSource.Hybrid, timeline.FindEvent(hook.EventId)!.Source);
        Assert.Empty(timeline.DeletedUserEventTombstones);
    }

    [Fact]
    public void Timeline_survives_json_round_trip_with_event_type_tags()
    {
        var timeline = new SceneDirectorTimeline();
        var target = Target();
        timeline.AddOrReplaceEvent(Local(target, 1, 2));
        timeline.AddOrReplaceEvent(new SceneDirectorBehaviorEvent { BehaviorId = "breathe", StartTimeSeconds = 2, EndTimeSeconds = 3, TargetBinding = target.Clone() });
        timeline.AddOrReplaceEvent(new SceneDirectorTransitionEvent { TransitionEffectId = "whip", StartTimeSeconds = 4, EndTimeSeconds = 4.5 });
        timeline.UpsertMoodField(new SceneDirectorMoodField { MoodId = "dread", FallbackToyId = "OminousPulse", TargetBinding = target.Clone() });

        var json = JsonSerializer.Serialize(timeline);
        // The deserializer rebuilds concrete event types from these tag values, so changing them
        // changes the stored format.
        Assert.Contains("\"$sceneEventType\":\"local-effect\"", json);
        Assert.Contains("\"$sceneEventType\":\"transition\"", json);

        var restored = JsonSerializer.Deserialize<SceneDirectorTimeline>(json)!;
        // Deserialized data is normalized before any checks, as a loaded timeline would be.
        restored.Normalize();

        Assert.Equal(new[] { typeof(SceneDirectorLocalEffectEvent), typeof(SceneDirectorBehaviorEvent), typeof(SceneDirectorTransitionEvent) },
            restored.Events.Select(x => x.GetType()).ToArray());
        Assert.Equal(timeline.Events.Select(x => x.EventId), restored.Events.Select(x => x.EventId));
        Assert.Equal("dread", restored.MoodFields.Single().MoodId);
        Assert.Equal(target.TargetId, ((SceneDirectorLocalEffectEvent)restored.Events[0]).TargetBinding!.TargetId);
        Assert.True(new SceneDirectorTimelineValidationService().Validate(restored).IsValid);
    }
}
