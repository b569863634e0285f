/*
 * Brings a video story card's Scene Director data up to the current model. When a card has no
 * timeline but carries legacy beat-marker fields, Normalize builds a seed timeline of transition
 * events from them and attaches it. Any timeline present is then normalized: Unknown source and
 * ownership are filled in, target bindings are registered in the target list, and events are
 * sorted. Media-boundary transitions lacking a boundary pair get one derived from the card's
 * still-image count. The committed snapshot's revisions are aligned, and the card is stamped with
 * the current model version.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;

namespace RalmeDor.Core.Obdemex.SceneDirector;

public static class SceneDirectorMigrationService
{
    /// <summary>
    /// Returns true only when legacy fields produced a seed timeline on this call; a null card
    /// returns false, and a card that already has a timeline is never reseeded. The enabled flag is
    /// only ever switched on here, never off. Version stamping and
    /// RefreshSceneDirectorPersistenceState run after every other change, whether or not a timeline
    /// exists.
    /// </summary>
    public static bool Normalize(VideoStoryCardData? data)
    {
        if (data == null)
        {
            return false;
        }

        bool importedSeed = false;
        // ShouldImportLegacyBeatState can be true with no beat start time set, for example only
        // BeatMarkersEnabled. In that case the builder returns null and the card stays without a
        // timeline.
        if (data.SceneDirector == null && ShouldImportLegacyBeatState(data))
        {
            var seeded = BuildLegacySeedTimeline(data);
            if (seeded != null && seeded.HasAnyEvents())
            {
                data.SceneDirector = seeded;
                data.SceneDirectorEnabled = true;
                importedSeed = true;
            }
        }

        // Normalization runs before boundary repair, so repair sees sorted events with filled-in
        // ownership. The flag is enabled once the timeline holds any event or target.
        if (data.SceneDirector != null)
        {
            NormalizeTimeline(data.SceneDirector);
            RepairTransitionBoundaries(data, data.SceneDirector);
            data.SceneDirectorEnabled = data.SceneDirectorEnabled || data.SceneDirector.HasAnyEvents() || data.SceneDirector.HasAnyTargets();
        }

        NormalizeCommittedSnapshot(data);

        data.SceneDirectorModelVersion = SceneDirectorModelVersions.Current;
        data.RefreshSceneDirectorPersistenceState();
        return importedSeed;
    }

    /// <summary>
    /// Stamps the current version and fills Unknown source and ownership. It also makes sure each
    /// local-effect or behavior binding's target appears once in Targets. A null timeline is
    /// ignored. The committed snapshot's timeline goes through the same steps.
    /// </summary>
    public static void NormalizeTimeline(SceneDirectorTimeline timeline)
    {
        if (timeline == null)
        {
            return;
        }

        timeline.ModelVersion = SceneDirectorModelVersions.Current;
        timeline.Normalize();

        // Seeded with the existing target IDs, so HashSet.Add returns false for a target already
        // listed and no ID is added twice.
        var targetIds = new HashSet<Guid>(timeline.Targets.Select(x => x.TargetId));

        foreach (var sceneEvent in timeline.Events)
        {
            // Source is inferred before ownership, so InferEventSource sees the stored ownership.
            // When both are Unknown, the source becomes User and the ownership then follows as
            // UserCreated.
            sceneEvent.Source = sceneEvent.Source == SceneDirectorEventSource.Unknown
                ? InferEventSource(sceneEvent)
                : sceneEvent.Source;
            sceneEvent.OwnershipState = sceneEvent.OwnershipState == SceneDirectorOwnershipState.Unknown
                ? InferOwnership(sceneEvent)
                : sceneEvent.OwnershipState;
            sceneEvent.LockState = sceneEvent.LockState;
            sceneEvent.NormalizeTimeRange(0.01);

            switch (sceneEvent)
            {
                case SceneDirectorLocalEffectEvent localEffect:
                    if (localEffect.TargetBinding == null)
                    {
                        break;
                    }

                    // The binding is normalized before its TargetId is read, so the set check uses
                    // the normalized ID; what goes into Targets is the binding's Clone() result.
                    localEffect.TargetBinding.Normalize();
                    if (targetIds.Add(localEffect.TargetBinding.TargetId))
                    {
                        timeline.Targets.Add(localEffect.TargetBinding.Clone());
                    }
                    break;
                case SceneDirectorBehaviorEvent behavior:
                    if (behavior.TargetBinding != null)
                    {
                        behavior.TargetBinding.Normalize();
                        if (targetIds.Add(behavior.TargetBinding.TargetId))
                        {
                            timeline.Targets.Add(behavior.TargetBinding.Clone());
                        }
                    }
                    break;
            }
        }

        timeline.SortEventsInPlace();
    }

    /// <summary>
    /// Revisions only move up. For example, a snapshot at revision 3 whose timeline is at revision
    /// 5 becomes 5, and a projected plan at revision 4 is then raised to 5. A null timeline counts
    /// as revision 0.
    /// </summary>
    private static void NormalizeCommittedSnapshot(VideoStoryCardData data)
    {
        var snapshot = data.SceneDirectorCommittedSnapshot;
        if (snapshot == null)
        {
            return;
        }

        snapshot.Version = SceneDirectorModelVersions.Normalize(snapshot.Version);
        snapshot.TimelineRevision = Math.Max(snapshot.TimelineRevision, snapshot.Timeline?.Revision ?? 0);
        if (snapshot.Timeline != null)
        {
            NormalizeTimeline(snapshot.Timeline);
        }

        if (snapshot.CommittedProjectedPlan != null)
        {
            snapshot.CommittedProjectedPlan.ModelVersion = SceneDirectorModelVersions.Current;
            snapshot.CommittedProjectedPlan.TimelineRevision = Math.Max(snapshot.CommittedProjectedPlan.TimelineRevision, snapshot.TimelineRevision);
        }
    }

    /// <summary>
    /// True when any legacy beat-marker field is set: the enabled flag, either later beat start
    /// time, or a non-blank transition effect ID.
    /// </summary>
    private static bool ShouldImportLegacyBeatState(VideoStoryCardData data)
    {
        return data.SceneDirector == null && (
            data.BeatMarkersEnabled ||
            data.Beat2StartSeconds.HasValue ||
            data.Beat3StartSeconds.HasValue ||
            !string.IsNullOrWhiteSpace(data.Beat1TransitionEffectId) ||
            !string.IsNullOrWhiteSpace(data.Beat2TransitionEffectId));
    }

    /// <summary>
    /// Beat 2's start seeds transition index 1 from the Beat1 transition fields, and Beat 3's start
    /// seeds index 2 from the Beat2 fields. Negative start times are clamped to 0. Returns null
    /// when neither start time is set.
    /// </summary>
    private static SceneDirectorTimeline? BuildLegacySeedTimeline(VideoStoryCardData data)
    {
        var timeline = new SceneDirectorTimeline
        {
            ModelVersion = SceneDirectorModelVersions.Current,
            SuggestionsVisible = true
        };

        var seeded = 0;
        if (data.Beat2StartSeconds.HasValue)
        {
            timeline.Events.Add(CreateLegacyTransitionEvent(
                data,
                beatIndex: 1,
                startTimeSeconds: Math.Max(0, data.Beat2StartSeconds.Value),
                effectId: data.Beat1TransitionEffectId,
                durationSeconds: data.Beat1TransitionDurationSec,
                fadeOutSeconds: data.Beat1TransitionFadeOutSec,
                intensity: data.Beat1TransitionIntensity));
            seeded++;
        }

        if (data.Beat3StartSeconds.HasValue)
        {
            timeline.Events.Add(CreateLegacyTransitionEvent(
                data,
                beatIndex: 2,
                startTimeSeconds: Math.Max(0, data.Beat3StartSeconds.Value),
                effectId: data.Beat2TransitionEffectId,
                durationSeconds: data.Beat2TransitionDurationSec,
                fadeOutSeconds: data.Beat2TransitionFadeOutSec,
                intensity: data.Beat2TransitionIntensity));
            seeded++;
        }

        if (seeded <= 0)
        {
            return null;
        }

        timeline.MarkDirty();
        timeline.MarkSaved();
        return timeline;
    }

    /// <summary>
    /// Fills defaults: a non-positive duration becomes 1.65 s, a blank effect ID becomes the
    /// built-in default, a non-positive intensity becomes 1, and a negative fade-out becomes 0. The
    /// span is at least 0.2 s, so a duration of 0.1 at start 4.0 ends at 4.2 while
    /// DurationSecondsOverride stays 0.1. StackOrder carries the beat index, which
    /// RepairTransitionBoundaries reuses.
    /// </summary>
    private static SceneDirectorTransitionEvent CreateLegacyTransitionEvent(
        VideoStoryCardData data,
        int beatIndex,
        double startTimeSeconds,
        string? effectId,
        double durationSeconds,
        double fadeOutSeconds,
        double intensity)
    {
        var resolvedDuration = durationSeconds > 0 ? durationSeconds : 1.65;
        var resolvedEffectId = string.IsNullOrWhiteSpace(effectId)
            ? "VS|Transition.CineThreeStageGate"
            : effectId.Trim();

        ResolveTransitionBoundaryPair(data, beatIndex, out var boundaryStartToken, out var boundaryEndToken);

        return new SceneDirectorTransitionEvent
        {
            Source = SceneDirectorEventSource.Hybrid,
            OwnershipState = SceneDirectorOwnershipState.AutoAccepted,
            LockState = SceneDirectorEventLockState.None,
            StartTimeSeconds = startTimeSeconds,
            EndTimeSeconds = startTimeSeconds + Math.Max(0.2, resolvedDuration),
            StackOrder = beatIndex,
            Label = $"Legacy Beat {beatIndex} transition",
            Notes = "Imported from legacy Beat Marker fields during Scene Director Wave 8 migration.",
            TransitionEffectId = resolvedEffectId,
            Placement = SceneDirectorTransitionPlacement.MediaBoundary,
            Intensity = intensity > 0 ? intensity : 1,
            DurationSecondsOverride = resolvedDuration,
            FadeOutSeconds = Math.Max(0, fadeOutSeconds),
            DirectionalHint = $"LegacyBeat{beatIndex}",
            BoundaryStartMediaUnitId = boundaryStartToken,
            BoundaryEndMediaUnitId = boundaryEndToken,
            ProjectionStringMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ImportedOrigin"] = "LegacyBeatMarker",
                ["SuggestionVisibility"] = "HideWithSuggestions"
            }
        };
    }

    /// <summary>
    /// Only MediaBoundary transitions without an explicit boundary pair are changed. The index is a
    /// positive StackOrder, or else it is inferred from the start time.
    /// </summary>
    private static void RepairTransitionBoundaries(VideoStoryCardData data, SceneDirectorTimeline timeline)
    {
        if (data == null || timeline == null)
        {
            return;
        }

        foreach (var sceneEvent in timeline.Events)
        {
            if (sceneEvent is not SceneDirectorTransitionEvent transitionEvent
                || transitionEvent.Placement != SceneDirectorTransitionPlacement.MediaBoundary
                || transitionEvent.HasExplicitBoundaryPair())
            {
                continue;
            }

            var transitionIndex = transitionEvent.StackOrder > 0
                ? transitionEvent.StackOrder
                : InferLegacyTransitionIndex(data, transitionEvent.StartTimeSeconds);
            ResolveTransitionBoundaryPair(data, transitionIndex, out var boundaryStartToken, out var boundaryEndToken);
            transitionEvent.BoundaryStartMediaUnitId = boundaryStartToken;
            transitionEvent.BoundaryEndMediaUnitId = boundaryEndToken;
        }
    }

    /// <summary>
    /// A start at or after 0.15 s before Beat 3's start counts as the second transition. For
    /// example, with Beat 3 at 10.0, a start at 9.85 or later gives 2 and an earlier one gives 1.
    /// Without a Beat 3 start, the result is always 1.
    /// </summary>
    private static int InferLegacyTransitionIndex(VideoStoryCardData data, double startTimeSeconds)
    {
        if (data.Beat3StartSeconds.HasValue && startTimeSeconds >= Math.Max(0, data.Beat3StartSeconds.Value - 0.15))
        {
            return 2;
        }

        return 1;
    }

    /// <summary>
    /// Counts ordered still images, excluding deferred external drafts; a null card counts as 0.
    /// Fewer than two images give symbolic tokens, and exactly two always give Node:0 to Node:1.
    /// With more images, the pair is two adjacent nodes.
    /// </summary>
    private static void ResolveTransitionBoundaryPair(
        VideoStoryCardData data,
        int transitionIndex,
        out string boundaryStartToken,
        out string boundaryEndToken)
    {
        var count = Math.Max(0, data?.GetOrderedStillImageCount(includeDeferredExternalDrafts: false) ?? 0);
        if (count < 2)
        {
            boundaryStartToken = "Start";
            boundaryEndToken = transitionIndex >= 2
                ? "End"
                : "Middle";
            return;
        }

        if (count == 2)
        {
            boundaryStartToken = "Node:0";
            boundaryEndToken = "Node:1";
            return;
        }

        // With 5 images, index 2 gives Node:1 to Node:2, and index 9 gives left min(3, 8) = 3, so
        // Node:3 to Node:4. Indices 0 and 1 both map to the first pair.
        var leftNodeIndex = transitionIndex <= 1
            ? 0
            : Math.Min(count - 2, transitionIndex - 1);
        var rightNodeIndex = Math.Min(count - 1, leftNodeIndex + 1);
        boundaryStartToken = $"Node:{leftNodeIndex}";
        boundaryEndToken = $"Node:{rightNodeIndex}";
    }

    /// <summary>
    /// Suggestions map to Hook; accepted, modified or disabled auto events map to Hybrid;
    /// user-created or locked events map to User. Any other ownership with an Unknown source yields
    /// User, which is the only case NormalizeTimeline reaches.
    /// </summary>
    private static SceneDirectorEventSource InferEventSource(SceneDirectorEventBase sceneEvent)
    {
        return sceneEvent.OwnershipState switch
        {
            SceneDirectorOwnershipState.AutoSuggested => SceneDirectorEventSource.Hook,
            SceneDirectorOwnershipState.AutoAccepted => SceneDirectorEventSource.Hybrid,
            SceneDirectorOwnershipState.UserCreated => SceneDirectorEventSource.User,
            SceneDirectorOwnershipState.UserModifiedAuto => SceneDirectorEventSource.Hybrid,
            SceneDirectorOwnershipState.UserLocked => SceneDirectorEventSource.User,
            SceneDirectorOwnershipState.AutoDisabledByUser => SceneDirectorEventSource.Hybrid,
            _ => sceneEvent.Source == SceneDirectorEventSource.Unknown ? SceneDirectorEventSource.User : sceneEvent.Source
        };
    }

    /// <summary>
    /// Any source other than Hook or Hybrid, Unknown included, becomes UserCreated.
    /// </summary>
    private static SceneDirectorOwnershipState InferOwnership(SceneDirectorEventBase sceneEvent)
    {
        return sceneEvent.Source switch
        {
            SceneDirectorEventSource.Hook => SceneDirectorOwnershipState.AutoSuggested,
            SceneDirectorEventSource.Hybrid => SceneDirectorOwnershipState.AutoAccepted,
            SceneDirectorEventSource.User => SceneDirectorOwnershipState.UserCreated,
            _ => SceneDirectorOwnershipState.UserCreated
        };
    }
}
