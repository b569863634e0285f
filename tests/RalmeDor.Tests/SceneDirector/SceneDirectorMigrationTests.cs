using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using Xunit;

namespace RalmeDor.Tests.SceneDirector;

public class SceneDirectorMigrationTests
{
    [Fact]
    public void Legacy_beat_fields_seed_a_timeline_once()
    {
        var story = new VideoStoryCardData
        {
            Beat2StartSeconds = 3,
            Beat3StartSeconds = 6,
            Beat1TransitionEffectId = "whip",
            Beat2TransitionEffectId = "zoom"
        };

        // True means the story was changed by seeding the timeline.
        Assert.True(SceneDirectorMigrationService.Normalize(story));

        var timeline = story.SceneDirector!;
        Assert.True(story.SceneDirectorEnabled);
        Assert.Equal(SceneDirectorModelVersions.Current, story.SceneDirectorModelVersion);
        Assert.Equal(new[] { "whip", "zoom" }, timeline.Events.OfType<SceneDirectorTransitionEvent>().Select(x => x.TransitionEffectId));
        // Only the two transitions become events. Beat 1's transition lands at the beat 2 start (3
        // s), and beat 2's lands at the beat 3 start (6 s).
        Assert.Equal(new double[] { 3, 6 }, timeline.Events.Select(x => x.StartTimeSeconds));
        // A timeline seeded by migration starts out clean, not dirty.
        Assert.False(timeline.HasUnsavedChanges);

        // A second pass keeps the existing timeline instead of seeding again.
        Assert.False(SceneDirectorMigrationService.Normalize(story));
        Assert.Same(timeline, story.SceneDirector);
        Assert.Equal(2, timeline.Events.Count);
        // A null story is a no-op that reports false rather than throwing.
        Assert.False(SceneDirectorMigrationService.Normalize(null));
    }

    [Fact]
    public void Normalizing_fills_unset_provenance_and_registers_event_targets()
    {
        var target = new SceneDirectorTargetBinding { Kind = SceneDirectorTargetKind.Circle, XNorm = 1.4, YNorm = 0.5, RadiusNorm = 0.1 };
        var timeline = new SceneDirectorTimeline { ModelVersion = 3 };
        timeline.Events.Add(new SceneDirectorLocalEffectEvent { EffectId = "glow", StartTimeSeconds = 2, EndTimeSeconds = 1, TargetBinding = target });
        timeline.Events.Add(new SceneDirectorBehaviorEvent { BehaviorId = "breathe", Source = SceneDirectorEventSource.Hook, StartTimeSeconds = 0.5, EndTimeSeconds = 1 });

        SceneDirectorMigrationService.NormalizeTimeline(timeline);

        // Normalizing raises any stored model version to Current.
        Assert.Equal(SceneDirectorModelVersions.Current, timeline.ModelVersion);
        var local = timeline.Events.OfType<SceneDirectorLocalEffectEvent>().Single();
        // An event with no source set is treated as a user event. The hook event keeps its source
        // and is marked auto-suggested.
        Assert.Equal(SceneDirectorEventSource.User, local.Source);
        Assert.Equal(SceneDirectorOwnershipState.UserCreated, local.OwnershipState);
        Assert.Equal(SceneDirectorOwnershipState.AutoSuggested, timeline.Events.OfType<SceneDirectorBehaviorEvent>().Single().OwnershipState);
        // The reversed 2 → 1 range is repaired so the end lies after the start.
        Assert.True(local.EndTimeSeconds > local.StartTimeSeconds);
        // XNorm 1.4 is clamped into the normalized 0..1 range.
        Assert.Equal(1, local.TargetBinding!.XNorm);
        // A target used only by an event is registered once in the timeline's target list, keeping
        // its id.
        Assert.Equal(target.TargetId, Assert.Single(timeline.Targets).TargetId);
        // Events are reordered by start time, so the behavior added second at 0.5 s comes first.
        Assert.Equal(0.5, timeline.Events[0].StartTimeSeconds);
    }
}
