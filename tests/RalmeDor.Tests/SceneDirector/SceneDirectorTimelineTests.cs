using System.Text.Json;
using RalmeDor.Core.Infrastructure;
using RalmeDor.Core.Infrastructure.Commands.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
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
        Assert.True(new SceneDirectorTimelineValidationService().Validate(timeline).IsValid);

        // A mood field without an id or render hint only warns; a reversed range and an
        // out-of-range target are errors.
        timeline.MoodFields.Add(new SceneDirectorMoodField { MoodId = " ", StartTimeSeconds = 5, EndTimeSeconds = 3, TargetBinding = Target() });
        timeline.Targets.Add(new SceneDirectorTargetBinding { XNorm = 1.5 });
        var result = new SceneDirectorTimelineValidationService().Validate(timeline);

        Assert.False(result.IsValid);
        Assert.Equal(2, result.ErrorCount);
        Assert.Contains(result.Issues, x => x.Code == "SCENE_DIRECTOR_MOOD_INVALID_TIME_RANGE");
        Assert.Contains(result.Issues, x => x.Code == "SCENE_DIRECTOR_TARGET_OUT_OF_RANGE");
        Assert.Contains(result.Issues, x => x.Code == "SCENE_DIRECTOR_MOOD_ID_MISSING" && x.Severity == SceneDirectorValidationSeverity.Warning);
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

        var plan = SceneDirectorRenderProjectionService.BuildCommitted(timeline);

        // Audio is never projected; the mood field has no supporting event, so a fallback toy is added.
        Assert.Equal(2, plan.RenderEventCount);
        Assert.Equal(timeline.Revision, plan.TimelineRevision);
        var fallback = Assert.IsType<SceneDirectorLocalEffectEvent>(plan.RenderEvents.Single(x => x.StartTimeSeconds == 4));
        Assert.Equal("OminousPulse", fallback.ToyId);
        Assert.Equal("MoodField", fallback.StringParams["SceneDirectorFieldOrigin"]);
        Assert.All(plan.RenderEvents, x => Assert.Equal(1, x.ProjectionNumericMetadata["SceneDirectorVisualOwner"]));
        // The timeline's own events are not stamped.
        Assert.DoesNotContain("SceneDirectorProjectionOrigin", timeline.Events.First().ProjectionStringMetadata.Keys);
    }

    [Fact]
    public void Merge_suppresses_hooks_that_clash_with_user_events_and_projection_follows_it()
    {
        var timeline = new SceneDirectorTimeline();
        var target = Target();
        timeline.AddOrReplaceEvent(Local(target, 1, 3));

        var clashing = Local(Target(0.45, 0.5), 2.0, 4, SceneDirectorEventSource.Hook);
        var accepted = Local(target, 1.1, 2.5, SceneDirectorEventSource.Hook);
        var free = new SceneDirectorTransitionEvent { TransitionEffectId = "whip", Source = SceneDirectorEventSource.Hook, StartTimeSeconds = 8, EndTimeSeconds = 8.5 };

        var merge = SceneDirectorHookMergeService.Build(timeline, new SceneDirectorEventBase[] { clashing, accepted, free }, suggestionsVisible: true);

        Assert.Equal(3, merge.HookSuggestionCount);
        Assert.Equal(2, merge.SuppressedHookCount);
        Assert.Contains(merge.Conflicts, x => x.HookEventId == accepted.EventId && x.Reason == "AlreadyAccepted");
        Assert.Contains(merge.Conflicts, x => x.HookEventId == clashing.EventId && x.Reason == "ProtectedUserOverride");
        Assert.NotNull(merge.FindVisibleEvent(free.EventId));

        var plan = SceneDirectorRenderProjectionService.Build(timeline, merge);
        Assert.Equal(2, plan.RenderEventCount);
        Assert.Equal(1, plan.HookEventCount);

        var hidden = SceneDirectorHookMergeService.Build(timeline, new SceneDirectorEventBase[] { free }, suggestionsVisible: false);
        Assert.Null(hidden.FindVisibleEvent(free.EventId));
    }

    [Fact]
    public void Commands_undo_and_redo_on_the_timeline()
    {
        var timeline = new SceneDirectorTimeline();
        var target = Target();
        var evt = Local(target, 1, 2);

        var upsert = new UpsertSceneDirectorEventCommand(timeline, evt, null, Ctx(), 1, null);
        upsert.Execute();
        Assert.NotNull(timeline.FindEvent(evt.EventId));
        upsert.Undo();
        Assert.Null(timeline.FindEvent(evt.EventId));
        upsert.Execute();
        Assert.NotNull(timeline.FindEvent(evt.EventId));

        var move = new UpdateSceneDirectorEventTimeRangeCommand(timeline, evt.EventId, 1, 2, 3, 4, Ctx(), null, null);
        move.Execute();
        Assert.Equal(3, timeline.FindEvent(evt.EventId)!.StartTimeSeconds);
        move.Undo();
        Assert.Equal(1, timeline.FindEvent(evt.EventId)!.StartTimeSeconds);

        var delete = new DeleteSceneDirectorEventCommand(timeline, timeline.FindEvent(evt.EventId)!, Ctx(), null, null);
        delete.Execute();
        Assert.False(timeline.HasAnyEvents());
        delete.Undo();
        Assert.NotNull(timeline.FindEvent(evt.EventId));
    }

    [Fact]
    public void Deleted_event_is_not_brought_back_by_a_hook_import()
    {
        var timeline = new SceneDirectorTimeline();
        var hook = Local(Target(), 1, 2, SceneDirectorEventSource.Hook);
        timeline.AddOrReplaceEvent(SceneDirectorEventCloneUtility.Clone(hook));
        Assert.True(timeline.RemoveEvent(hook.EventId));

        timeline.AddOrReplaceEvent(SceneDirectorEventCloneUtility.Clone(hook));
        Assert.Null(timeline.FindEvent(hook.EventId));

        // A user edit of the same event is let through and clears the tombstone.
        var edited = SceneDirectorEventCloneUtility.Clone(hook);
        SceneDirectorUserAuthorityCore.StampUserFinalAuthority(edited, "Test");
        timeline.AddOrReplaceEvent(edited);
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
        Assert.Contains("\"$sceneEventType\":\"local-effect\"", json);
        Assert.Contains("\"$sceneEventType\":\"transition\"", json);

        var restored = JsonSerializer.Deserialize<SceneDirectorTimeline>(json)!;
        restored.Normalize();

        Assert.Equal(new[] { typeof(SceneDirectorLocalEffectEvent), typeof(SceneDirectorBehaviorEvent), typeof(SceneDirectorTransitionEvent) },
            restored.Events.Select(x => x.GetType()).ToArray());
        Assert.Equal(timeline.Events.Select(x => x.EventId), restored.Events.Select(x => x.EventId));
        Assert.Equal("dread", restored.MoodFields.Single().MoodId);
        Assert.Equal(target.TargetId, ((SceneDirectorLocalEffectEvent)restored.Events[0]).TargetBinding!.TargetId);
        Assert.True(new SceneDirectorTimelineValidationService().Validate(restored).IsValid);
    }
}
