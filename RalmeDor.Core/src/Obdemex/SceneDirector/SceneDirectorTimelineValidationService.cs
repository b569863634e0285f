/*
 * Checks a Scene Director timeline and gathers the problems it finds into one result as coded
 * errors and warnings, without stopping at the first one. Validate rejects a null timeline,
 * records an unsupported model version, then runs the target, field and event checks in turn, each
 * appending to the same result object. The event checks build a set of the timeline's target ids,
 * which the local effect and behavior checks use to warn about references to unregistered targets.
 * Extra checks for each event are chosen by the event's runtime type.
 */
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Obdemex.SceneDirector;

public sealed class SceneDirectorTimelineValidationService
{
    public SceneDirectorValidationResult Validate(SceneDirectorTimeline timeline)
    {
        // A new result is created on every call, and the class has no fields, so one instance can
        // serve many validations.
        SceneDirectorValidationResult result = new();
        // A null timeline gives exactly one error and returns early, because every later check
        // reads members of the timeline.
        if (timeline == null)
        {
            result.AddError("SCENE_DIRECTOR_NULL_TIMELINE", "Scene Director timeline is null.");
            return result;
        }

        // An unsupported version is recorded but does not end validation, so the caller still sees
        // any structural problems alongside it.
        if (!SceneDirectorModelVersions.IsSupported(timeline.ModelVersion))
        {
            result.AddError("SCENE_DIRECTOR_UNSUPPORTED_VERSION", $"Scene Director model version {timeline.ModelVersion} is not supported.");
        }

        // The order of these three calls decides only the order of messages in the result; each
        // check reads the timeline on its own.
        ValidateTargets(timeline, result);
        ValidateFields(timeline, result);
        ValidateEvents(timeline, result);
        return result;
    }

    private static void ValidateTargets(SceneDirectorTimeline timeline, SceneDirectorValidationResult result)
    {
        // Each duplicated id is reported once, however often it repeats: ids A, A, A, B give one
        // duplicate error for A. Guid.Empty is left out here because the loop below reports each
        // empty id separately.
        foreach (Guid duplicateTargetId in timeline.Targets
                     .GroupBy(x => x.TargetId)
                     .Where(x => x.Key != Guid.Empty && x.Count() > 1)
                     .Select(x => x.Key)
                     .ToList())
        {
            result.AddError("SCENE_DIRECTOR_DUPLICATE_TARGET_ID", $"Scene Director target id '{duplicateTargetId}' appears more than once.");
        }

        foreach (SceneDirectorTargetBinding target in timeline.Targets)
        {
            // Every empty-id target adds its own error, so three empty targets give three errors.
            if (target.TargetId == Guid.Empty)
            {
                result.AddError("SCENE_DIRECTOR_EMPTY_TARGET_ID", "Scene Director target id is empty.");
            }

            if (!target.IsWithinUnit())
            {
                result.AddError("SCENE_DIRECTOR_TARGET_OUT_OF_RANGE", $"Target '{target.TargetId}' contains normalized values outside the 0..1 range.");
            }
        }
    }

    private static void ValidateFields(SceneDirectorTimeline timeline, SceneDirectorValidationResult result)
    {
        // For mood fields, a binding out of range or a reversed time range is an error, while a
        // missing mood id or render hint is only a warning.
        foreach (SceneDirectorMoodField moodField in timeline.MoodFields)
        {
            if (!moodField.TargetBinding.IsWithinUnit())
            {
                result.AddError("SCENE_DIRECTOR_MOOD_TARGET_OUT_OF_RANGE", $"Mood field '{moodField.MoodFieldId}' contains target coordinates outside the 0..1 range.");
            }

            if (string.IsNullOrWhiteSpace(moodField.MoodId))
            {
                result.AddWarning("SCENE_DIRECTOR_MOOD_ID_MISSING", $"Mood field '{moodField.MoodFieldId}' is missing MoodId.");
            }

            // An end time of zero or less is never flagged. Start 5 with end 0 passes, while start
            // 5 with end 3 is an error.
            if (moodField.EndTimeSeconds > 0 && moodField.EndTimeSeconds < moodField.StartTimeSeconds)
            {
                result.AddError("SCENE_DIRECTOR_MOOD_INVALID_TIME_RANGE", $"Mood field '{moodField.MoodFieldId}' has an end time before its start time.");
            }

            // The warning needs both hints to be blank; either one on its own is enough to skip
            // it.
            if (string.IsNullOrWhiteSpace(moodField.SuggestedBehaviorId) && string.IsNullOrWhiteSpace(moodField.FallbackToyId))
            {
                result.AddWarning("SCENE_DIRECTOR_MOOD_RENDER_HINT_MISSING", $"Mood field '{moodField.MoodFieldId}' has no SuggestedBehaviorId or FallbackToyId for direct projection.");
            }
        }

        // Attention fields follow the mood field pattern, but the render hint is the single
        // SuggestedToyId.
        foreach (SceneDirectorAttentionField attentionField in timeline.AttentionFields)
        {
            if (!attentionField.TargetBinding.IsWithinUnit())
            {
                result.AddError("SCENE_DIRECTOR_ATTENTION_TARGET_OUT_OF_RANGE", $"Attention field '{attentionField.AttentionFieldId}' contains target coordinates outside the 0..1 range.");
            }

            if (string.IsNullOrWhiteSpace(attentionField.AttentionId))
            {
                result.AddWarning("SCENE_DIRECTOR_ATTENTION_ID_MISSING", $"Attention field '{attentionField.AttentionFieldId}' is missing AttentionId.");
            }

            // The same rule applies as for mood fields: an end time of zero or less is not checked
            // against the start.
            if (attentionField.EndTimeSeconds > 0 && attentionField.EndTimeSeconds < attentionField.StartTimeSeconds)
            {
                result.AddError("SCENE_DIRECTOR_ATTENTION_INVALID_TIME_RANGE", $"Attention field '{attentionField.AttentionFieldId}' has an end time before its start time.");
            }

            if (string.IsNullOrWhiteSpace(attentionField.SuggestedToyId))
            {
                result.AddWarning("SCENE_DIRECTOR_ATTENTION_RENDER_HINT_MISSING", $"Attention field '{attentionField.AttentionFieldId}' has no SuggestedToyId for direct projection.");
            }
        }
    }

    private static void ValidateEvents(SceneDirectorTimeline timeline, SceneDirectorValidationResult result)
    {
        // Duplicate event ids are found the same way as duplicate target ids, with empty ids left
        // to the per-event loop.
        foreach (Guid duplicateEventId in timeline.Events
                     .GroupBy(x => x.EventId)
                     .Where(x => x.Key != Guid.Empty && x.Count() > 1)
                     .Select(x => x.Key)
                     .ToList())
        {
            result.AddError("SCENE_DIRECTOR_DUPLICATE_EVENT_ID", $"Scene Director event id '{duplicateEventId}' appears more than once.");
        }

        // The set takes every target id, including Guid.Empty. A binding with an empty id
        // therefore counts as registered whenever some target also has an empty id.
        HashSet<Guid> registryTargetIds = new(timeline.Targets.Select(x => x.TargetId));

        foreach (SceneDirectorEventBase nodeEvent in timeline.Events)
        {
            if (nodeEvent.EventId == Guid.Empty)
            {
                result.AddError("SCENE_DIRECTOR_EMPTY_EVENT_ID", "Scene Director event id is empty.");
            }

            // Unlike fields, events get no exemption for a zero end: start 2 with end 0 is an
            // error here.
            if (nodeEvent.EndTimeSeconds < nodeEvent.StartTimeSeconds)
            {
                result.AddError("SCENE_DIRECTOR_INVALID_TIME_RANGE", $"Event '{nodeEvent.EventId}' has an end time before its start time.");
            }

            // Event types that match no case get only the id and time checks above.
            switch (nodeEvent)
            {
                case SceneDirectorLocalEffectEvent local:
                    ValidateLocalEffectEvent(local, registryTargetIds, result);
                    break;
                case SceneDirectorTransitionEvent transition:
                    ValidateTransitionEvent(transition, result);
                    break;
                case SceneDirectorBehaviorEvent behavior:
                    ValidateBehaviorEvent(behavior, registryTargetIds, result);
                    break;
                case SceneDirectorVideoEvent video:
                    ValidateVideoEvent(video, result);
                    break;
            }
        }
    }

    private static void ValidateLocalEffectEvent(SceneDirectorLocalEffectEvent local, HashSet<Guid> registryTargetIds, SceneDirectorValidationResult result)
    {
        if (string.IsNullOrWhiteSpace(local.EffectId))
        {
            result.AddError("SCENE_DIRECTOR_LOCAL_EFFECT_ID_MISSING", $"Local effect event '{local.EventId}' is missing EffectId.");
        }

        // A missing binding is accepted only for full-frame local effects; returning there skips
        // the range and registry checks, which need a binding.
        if (local.TargetBinding == null)
        {
            if (IsValidFullFrameLocalEffect(local))
            {
                return;
            }

            // With no binding there is nothing more to check, so the method returns after the
            // error.
            result.AddError("SCENE_DIRECTOR_LOCAL_EFFECT_TARGET_MISSING", $"Local effect event '{local.EventId}' is missing a target binding.");
            return;
        }

        if (!local.TargetBinding.IsWithinUnit())
        {
            result.AddError("SCENE_DIRECTOR_LOCAL_EFFECT_TARGET_OUT_OF_RANGE", $"Local effect event '{local.EventId}' contains target coordinates outside the 0..1 range.");
        }

        // An unregistered target is only a warning, so a timeline can still pass with bindings to
        // targets missing from its target list.
        if (!registryTargetIds.Contains(local.TargetBinding.TargetId))
        {
            result.AddWarning("SCENE_DIRECTOR_LOCAL_EFFECT_TARGET_NOT_REGISTERED", $"Local effect event '{local.EventId}' references target '{local.TargetBinding.TargetId}' that is not present in the target registry.");
        }
    }

    /// <summary>
    /// Any one of three signals marks a local effect as full frame: an EffectId prefix, a string
    /// parameter, or a numeric flag.
    /// </summary>
    private static bool IsValidFullFrameLocalEffect(SceneDirectorLocalEffectEvent local)
    {
        if (local == null)
        {
            return false;
        }

        // The prefix match ignores case, so an id starting "vs|sd.beat." qualifies too.
        bool hasFullFrameBeatEffect = !string.IsNullOrWhiteSpace(local.EffectId) &&
                                      local.EffectId.StartsWith("VS|SD.Beat.", StringComparison.OrdinalIgnoreCase);

        // Either StagePresentation set to FullFrame or TargetPolicy set to NoneFullFrame
        // qualifies. The values are compared ignoring case, but the keys are matched by the
        // dictionary's own comparer.
        bool hasFullFrameStringHint =
            (local.StringParams != null &&
             local.StringParams.TryGetValue("StagePresentation", out string? stagePresentation) &&
             string.Equals(stagePresentation, "FullFrame", StringComparison.OrdinalIgnoreCase)) ||
            (local.StringParams != null &&
             local.StringParams.TryGetValue("TargetPolicy", out string? targetPolicy) &&
             string.Equals(targetPolicy, "NoneFullFrame", StringComparison.OrdinalIgnoreCase));

        // The numeric flag counts as set at 0.5 or above: 1.0 qualifies, 0.4 does not.
        bool hasFullFrameNumericHint =
            local.NumericParams != null &&
            local.NumericParams.TryGetValue("sceneDirectorFullFrame", out double fullFrame) &&
            fullFrame >= 0.5;

        return hasFullFrameBeatEffect || hasFullFrameStringHint || hasFullFrameNumericHint;
    }

    private static void ValidateVideoEvent(SceneDirectorVideoEvent video, SceneDirectorValidationResult result)
    {
        // A null video event returns without adding any message.
        if (video == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(video.SourcePath))
        {
            result.AddError("SCENE_DIRECTOR_VIDEO_SOURCE_MISSING", $"Video clip '{video.EventId}' is missing its source path.");
        }

        // A zero-length source range is also invalid: in 3 and out 3 give an error.
        if (video.SourceOutSeconds <= video.SourceInSeconds)
        {
            result.AddError("SCENE_DIRECTOR_VIDEO_SOURCE_RANGE_INVALID", $"Video clip '{video.EventId}' has an invalid source range.");
        }
    }

    private static void ValidateTransitionEvent(SceneDirectorTransitionEvent transition, SceneDirectorValidationResult result)
    {
        if (string.IsNullOrWhiteSpace(transition.TransitionEffectId))
        {
            result.AddError("SCENE_DIRECTOR_TRANSITION_ID_MISSING", $"Transition event '{transition.EventId}' is missing TransitionEffectId.");
        }

        // Only values below zero warn; an intensity of zero is accepted.
        if (transition.Intensity < 0)
        {
            result.AddWarning("SCENE_DIRECTOR_TRANSITION_NEGATIVE_INTENSITY", $"Transition event '{transition.EventId}' uses a negative intensity value.");
        }

        // A MediaBoundary transition needs a boundary pair whose two keys differ ignoring case.
        // Placements other than MediaBoundary and IntraScene get no placement check.
        if (transition.Placement == SceneDirectorTransitionPlacement.MediaBoundary)
        {
            if (!transition.TryGetBoundaryPhaseKeys(out string primaryKey, out string secondaryKey))
            {
                result.AddError("SCENE_DIRECTOR_TRANSITION_BOUNDARY_MISSING", $"Transition event '{transition.EventId}' is marked as MediaBoundary but does not define a valid boundary pair.");
            }
            else if (string.Equals(primaryKey, secondaryKey, StringComparison.OrdinalIgnoreCase))
            {
                result.AddError("SCENE_DIRECTOR_TRANSITION_BOUNDARY_DUPLICATE", $"Transition event '{transition.EventId}' resolves to the same primary and secondary boundary token.");
            }
        }
        else if (transition.Placement == SceneDirectorTransitionPlacement.IntraScene)
        {
            // IntraScene placement only adds a warning and never fails the timeline on its own.
            result.AddWarning("SCENE_DIRECTOR_TRANSITION_INTRA_SCENE_UNSAFE", $"Transition event '{transition.EventId}' uses IntraScene placement and may not resolve clean media routing in render.");
        }
    }

    private static void ValidateBehaviorEvent(SceneDirectorBehaviorEvent behavior, HashSet<Guid> registryTargetIds, SceneDirectorValidationResult result)
    {
        if (string.IsNullOrWhiteSpace(behavior.BehaviorId))
        {
            result.AddError("SCENE_DIRECTOR_BEHAVIOR_ID_MISSING", $"Behavior event '{behavior.EventId}' is missing BehaviorId.");
        }

        // A missing behavior binding is only a warning, unlike a local effect, where it is an
        // error unless the effect is full frame. Returning skips the range and registry checks.
        if (behavior.TargetBinding == null)
        {
            result.AddWarning("SCENE_DIRECTOR_BEHAVIOR_TARGET_MISSING", $"Behavior event '{behavior.EventId}' has no target binding yet.");
            return;
        }

        if (!behavior.TargetBinding.IsWithinUnit())
        {
            result.AddError("SCENE_DIRECTOR_BEHAVIOR_TARGET_OUT_OF_RANGE", $"Behavior event '{behavior.EventId}' contains target coordinates outside the 0..1 range.");
        }

        // As with local effects, an unregistered target is reported as a warning rather than an
        // error.
        if (!registryTargetIds.Contains(behavior.TargetBinding.TargetId))
        {
            result.AddWarning("SCENE_DIRECTOR_BEHAVIOR_TARGET_NOT_REGISTERED", $"Behavior event '{behavior.EventId}' references target '{behavior.TargetBinding.TargetId}' that is not present in the target registry.");
        }
    }
}
