/*
 * Builds a render plan from a scene director timeline. Build takes its events from a merge
 * result's visible events, and BuildCommitted takes them from the timeline's own events. Each
 * eligible event is cloned, stamped with projection metadata and deduplicated into
 * plan.RenderEvents. Then each attention field and each mood field gets a synthesized fallback
 * event, unless a qualifying explicit event already stands for it: same target, overlapping
 * window, and matching toy, behavior, support label or field id. Explicit events are added before
 * fallbacks, and a fallback reuses its field id as EventId, so an explicit event with that id wins
 * the EventId dedup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.Core.Obdemex.SceneDirector;

/// <summary>
/// Stateless, so every call builds a fresh plan and only reads the timeline and merge result it is
/// given; anything it writes goes to cloned events.
/// </summary>
public static class SceneDirectorRenderProjectionService
{
    /// <summary>
    /// Lead and tail size the default window used when a field's stored window is invalid or too
    /// short. For example, LastEditedAtSeconds 5.0 gives a window from 4.8 to 6.0.
    /// </summary>
    private const double DefaultFieldLeadSeconds = 0.2;
    private const double DefaultFieldTailSeconds = 1.2;

    /// <summary>
    /// A null timeline yields an empty base plan with revision 0. A null merge result, or null
    /// VisibleEvents, still projects the timeline's field fallbacks.
    /// </summary>
    public static SceneDirectorProjectedPlan Build(
        SceneDirectorTimeline? timeline,
        SceneDirectorMergeResult? mergeResult)
    {
        var plan = CreateBasePlan(timeline);
        if (timeline is null)
        {
            return plan;
        }

        var mergedEvents = mergeResult?.VisibleEvents
            ?.Where(x => x != null)
            .Cast<SceneDirectorEventBase>()
            .ToList()
            ?? new List<SceneDirectorEventBase>();
        // The support set is taken from the unprojected merged events, so it judges each event by
        // its own Source and ownership, not by the Source that PrepareProjectionEvent later
        // rewrites on the clone.
        var fieldFallbackSupportEvents = BuildFieldFallbackSupportEvents(mergedEvents);

        foreach (var sceneEvent in mergedEvents)
        {
            // Merged events go in first, so the EventId dedup keeps them over any later fallback
            // that carries the same id.
            TryAddProjectedEvent(plan, sceneEvent, "MergeResult");
        }

        // Fields are direct overrides, so preview/runtime projection must not wait for a merge/commit cycle.
        // Synthesize one timed event per unresolved field while ensuring a field may only be suppressed by
        // an event that represents the same field intent, such as a persisted attention/mood fallback action
        // or an AI/hook attention/mood chain already resolved into the current merge output.
        AddProjectedFieldFallbacks(plan, timeline, fieldFallbackSupportEvents);
        return plan;
    }

    /// <summary>
    /// Same pipeline as Build, but the timeline's committed events are the input. Each projected
    /// event is tagged with origin "Committed" instead of "MergeResult".
    /// </summary>
    public static SceneDirectorProjectedPlan BuildCommitted(SceneDirectorTimeline? timeline)
    {
        var plan = CreateBasePlan(timeline);
        if (timeline is null)
        {
            return plan;
        }

        var committedEvents = timeline.Events
            .Where(x => x != null)
            .Cast<SceneDirectorEventBase>()
            .ToList();

        foreach (var sceneEvent in committedEvents)
        {
            TryAddProjectedEvent(plan, sceneEvent, "Committed");
        }

        // Committed events are filtered for support, as in Build. Audio, disabled ones or hidden
        // hook events cannot suppress a field fallback.
        AddProjectedFieldFallbacks(plan, timeline, BuildFieldFallbackSupportEvents(committedEvents));
        return plan;
    }

    /// <summary>
    /// Null or empty input returns a shared empty array. Otherwise a new filtered list is returned,
    /// and the input is left unchanged.
    /// </summary>
    private static IReadOnlyCollection<SceneDirectorEventBase> BuildFieldFallbackSupportEvents(
        IReadOnlyCollection<SceneDirectorEventBase> visibleEvents)
    {
        if (visibleEvents is null || visibleEvents.Count == 0)
        {
            return Array.Empty<SceneDirectorEventBase>();
        }

        // Visible events are deliberately filtered here. Effect/chain fields only use this path as a fallback,
        // while AI/hook attention and mood commits remain visible and can represent the successful field write.
        return visibleEvents
            .Where(ShouldCountAsFieldSupportEvent)
            .ToList();
    }

    private static bool ShouldCountAsFieldSupportEvent(SceneDirectorEventBase sceneEvent)
    {
        // A disabled event never suppresses a field, even when its target, window and toy match.
        if (sceneEvent is null || !sceneEvent.IsEnabled)
        {
            return false;
        }

        // Audio never fulfills a visual attention/mood field, including hook-authored audio events.
        if (sceneEvent.Kind == SceneDirectorEventKind.Audio)
        {
            return false;
        }

        // Any non-hook source counts as support here once enabled and not audio; ownership state
        // is checked only for hook events.
        if (sceneEvent.Source != SceneDirectorEventSource.Hook)
        {
            // Manual and hybrid editor actions remain the single visible representation for an edited field.
            return true;
        }

        // AI/hook attention and mood commits are the source of truth that execution wrote the representative
        // SceneDirector field. Raw, sandboxed, settle-only, or other future hidden hook candidates do not qualify.
        return sceneEvent.OwnershipState == SceneDirectorOwnershipState.AutoAccepted ||
               sceneEvent.OwnershipState == SceneDirectorOwnershipState.UserModifiedAuto ||
               sceneEvent.OwnershipState == SceneDirectorOwnershipState.UserLocked ||
               sceneEvent.OwnershipState == SceneDirectorOwnershipState.HookOwned;
    }

    /// <summary>
    /// A non-null timeline with a null ModelVersion still gets SceneDirectorModelVersions.Current.
    /// Only a null timeline gives revision 0.
    /// </summary>
    private static SceneDirectorProjectedPlan CreateBasePlan(SceneDirectorTimeline? timeline)
    {
        return new SceneDirectorProjectedPlan
        {
            TimelineRevision = timeline?.Revision ?? 0,
            ModelVersion = timeline?.ModelVersion ?? SceneDirectorModelVersions.Current
        };
    }

    /// <summary>
    /// All attention fields are processed before any mood field. Each group is sorted by
    /// UpdatedAtUtc and then by id, so insertion order and dedup winners are deterministic across
    /// runs. Fallbacks carry Source User, so only an EventId collision can reject one.
    /// </summary>
    private static void AddProjectedFieldFallbacks(
        SceneDirectorProjectedPlan plan,
        SceneDirectorTimeline timeline,
        IReadOnlyCollection<SceneDirectorEventBase> explicitEvents)
    {
        foreach (var attentionField in timeline.AttentionFields
                     .OrderBy(x => x.UpdatedAtUtc)
                     .ThenBy(x => x.AttentionFieldId))
        {
            if (TryCreateAttentionFallbackEvent(timeline, attentionField, explicitEvents, out var fallback))
            {
                TryAddProjectedEvent(plan, fallback, "AttentionField");
            }
        }

        foreach (var moodField in timeline.MoodFields
                     .OrderBy(x => x.UpdatedAtUtc)
                     .ThenBy(x => x.MoodFieldId))
        {
            if (TryCreateMoodFallbackEvent(timeline, moodField, explicitEvents, out var fallback))
            {
                TryAddProjectedEvent(plan, fallback, "MoodField");
            }
        }
    }

    private static bool TryCreateAttentionFallbackEvent(
        SceneDirectorTimeline timeline,
        SceneDirectorAttentionField field,
        IReadOnlyCollection<SceneDirectorEventBase> explicitEvents,
        out SceneDirectorEventBase? projectedEvent)
    {
        projectedEvent = null;
        // The target binding is required, because both the support matching and the fallback's
        // TargetBinding dereference it.
        if (field is null || field.TargetBinding is null)
        {
            return false;
        }

        // The window is resolved before the support check, so overlap is tested against the same
        // window the fallback would get.
        ResolveFieldWindow(timeline, field.StartTimeSeconds, field.EndTimeSeconds, out var start, out var end);
        if (HasAttentionSupportEvent(explicitEvents, field, start, end))
        {
            return false;
        }

        // The fallback is a user-created local effect at StackOrder 900, labelled with the field
        // label plus " field". It uses toy "RevealPulse" when SuggestedToyId is blank or
        // whitespace.
        var fallback = new SceneDirectorLocalEffectEvent
        {
            EventId = field.AttentionFieldId,
            Kind = SceneDirectorEventKind.LocalEffect,
            Source = SceneDirectorEventSource.User,
            OwnershipState = SceneDirectorOwnershipState.UserCreated,
            LockState = SceneDirectorEventLockState.None,
            IsEnabled = true,
            StartTimeSeconds = start,
            EndTimeSeconds = end,
            StackOrder = 900,
            Label = field.Label + " field",
            Notes = field.Notes,
            MediaUnitId = field.MediaUnitId,
            EffectId = string.Empty,
            ToyId = string.IsNullOrWhiteSpace(field.SuggestedToyId) ? "RevealPulse" : field.SuggestedToyId,
            TargetBinding = field.TargetBinding.Clone(),
            PreviewMode = SceneDirectorPreviewQualityHint.Proxy,
            UsesSimplifiedLivePreview = true
        };
        // Weight is clamped into 0..1, so 1.4 becomes 1 and -0.2 becomes 0. The clamped value is
        // written both as Intensity and as AttentionWeight.
        fallback.NumericParams["Intensity"] = Clamp01(field.Weight);
        fallback.NumericParams["AttentionWeight"] = Clamp01(field.Weight);
        fallback.StringParams["SceneDirectorFieldOrigin"] = "AttentionField";
        // The "N" format (32 hex digits, no hyphens) matches the comparison in
        // HasAttentionSupportEvent. An event carrying this parameter is therefore recognized as
        // support for this field.
        fallback.StringParams["AttentionFieldId"] = field.AttentionFieldId.ToString("N");
        fallback.StringParams["AttentionId"] = field.AttentionId;
        projectedEvent = fallback;
        return true;
    }

    private static bool TryCreateMoodFallbackEvent(
        SceneDirectorTimeline timeline,
        SceneDirectorMoodField field,
        IReadOnlyCollection<SceneDirectorEventBase> explicitEvents,
        out SceneDirectorEventBase? projectedEvent)
    {
        projectedEvent = null;
        if (field is null || field.TargetBinding is null)
        {
            return false;
        }

        ResolveFieldWindow(timeline, field.StartTimeSeconds, field.EndTimeSeconds, out var start, out var end);
        if (HasMoodSupportEvent(explicitEvents, field, start, end))
        {
            return false;
        }

        // A mood with a non-blank SuggestedBehaviorId becomes a behavior event with Category set
        // to MoodId. It carries no numeric params and no preview mode, unlike the local-effect
        // path below.
        if (!string.IsNullOrWhiteSpace(field.SuggestedBehaviorId))
        {
            projectedEvent = new SceneDirectorBehaviorEvent
            {
                EventId = field.MoodFieldId,
                Kind = SceneDirectorEventKind.Behavior,
                Source = SceneDirectorEventSource.User,
                OwnershipState = SceneDirectorOwnershipState.UserCreated,
                LockState = SceneDirectorEventLockState.None,
                IsEnabled = true,
                StartTimeSeconds = start,
                EndTimeSeconds = end,
                StackOrder = 900,
                Label = field.Label + " field",
                Notes = field.Notes,
                MediaUnitId = field.MediaUnitId,
                BehaviorId = field.SuggestedBehaviorId,
                Category = field.MoodId,
                TargetBinding = field.TargetBinding.Clone(),
                UsesSimplifiedLivePreview = true
            };
            return true;
        }

        // Without a suggested behavior, the mood projects as a local effect, using FallbackToyId
        // or "OminousPulse" when that is blank.
        var fallback = new SceneDirectorLocalEffectEvent
        {
            EventId = field.MoodFieldId,
            Kind = SceneDirectorEventKind.LocalEffect,
            Source = SceneDirectorEventSource.User,
            OwnershipState = SceneDirectorOwnershipState.UserCreated,
            LockState = SceneDirectorEventLockState.None,
            IsEnabled = true,
            StartTimeSeconds = start,
            EndTimeSeconds = end,
            StackOrder = 900,
            Label = field.Label + " field",
            Notes = field.Notes,
            MediaUnitId = field.MediaUnitId,
            EffectId = string.Empty,
            ToyId = string.IsNullOrWhiteSpace(field.FallbackToyId) ? "OminousPulse" : field.FallbackToyId,
            TargetBinding = field.TargetBinding.Clone(),
            PreviewMode = SceneDirectorPreviewQualityHint.Proxy,
            UsesSimplifiedLivePreview = true
        };
        fallback.NumericParams["Intensity"] = Clamp01(field.Intensity);
        fallback.StringParams["SceneDirectorFieldOrigin"] = "MoodField";
        fallback.StringParams["MoodFieldId"] = field.MoodFieldId.ToString("N");
        fallback.StringParams["MoodId"] = field.MoodId;
        projectedEvent = fallback;
        return true;
    }

    /// <summary>
    /// NaN and infinite bounds become 0, and negatives are raised to 0. A window counts as valid
    /// only if end exceeds start by more than 0.01 s. So stored bounds -2 and 4 become 0 to 4 and
    /// are kept, while 3.0 and 3.005 fail and are replaced.
    /// </summary>
    private static void ResolveFieldWindow(SceneDirectorTimeline timeline, double storedStart, double storedEnd, out double start, out double end)
    {
        start = double.IsNaN(storedStart) || double.IsInfinity(storedStart) ? 0d : Math.Max(0d, storedStart);
        end = double.IsNaN(storedEnd) || double.IsInfinity(storedEnd) ? 0d : Math.Max(0d, storedEnd);
        if (end > start + 0.01)
        {
            return;
        }

        // A null LastEditedAtSeconds anchors at 0. An anchor of 0.1 gives start 0 (clamped) and
        // end 1.2, so the default window never starts below zero.
        var anchor = Math.Max(0d, timeline.LastEditedAtSeconds ?? 0d);
        start = Math.Max(0d, anchor - DefaultFieldLeadSeconds);
        end = start + DefaultFieldTailSeconds;
    }

    private static bool HasAttentionSupportEvent(
        IReadOnlyCollection<SceneDirectorEventBase> explicitEvents,
        SceneDirectorAttentionField field,
        double start,
        double end)
    {
        // Only local effects can support an attention field. Target and window must both match,
        // plus any one of toy id, the field label plus " support", or the field id stored in
        // StringParams.
        return explicitEvents.OfType<SceneDirectorLocalEffectEvent>().Any(localEvent =>
            TargetMatches(localEvent.TargetBinding, field.TargetBinding!) &&
            WindowsOverlap(localEvent.StartTimeSeconds, localEvent.EndTimeSeconds, start, end) &&
            (StringEquals(localEvent.ToyId, field.SuggestedToyId) ||
             StringEquals(localEvent.Label, field.Label + " support") ||
             StringEquals(localEvent.StringParams.TryGetValue("AttentionFieldId", out var fieldId) ? fieldId : null, field.AttentionFieldId.ToString("N"))));
    }

    private static bool HasMoodSupportEvent(
        IReadOnlyCollection<SceneDirectorEventBase> explicitEvents,
        SceneDirectorMoodField field,
        double start,
        double end)
    {
        // Behavior events are checked first and match by BehaviorId or support label. Local
        // effects then match by FallbackToyId, support label or the MoodFieldId parameter.
        if (explicitEvents.OfType<SceneDirectorBehaviorEvent>().Any(behaviorEvent =>
            TargetMatches(behaviorEvent.TargetBinding, field.TargetBinding!) &&
            WindowsOverlap(behaviorEvent.StartTimeSeconds, behaviorEvent.EndTimeSeconds, start, end) &&
            (StringEquals(behaviorEvent.BehaviorId, field.SuggestedBehaviorId) ||
             StringEquals(behaviorEvent.Label, field.Label + " support"))))
        {
            return true;
        }

        return explicitEvents.OfType<SceneDirectorLocalEffectEvent>().Any(localEvent =>
            TargetMatches(localEvent.TargetBinding, field.TargetBinding!) &&
            WindowsOverlap(localEvent.StartTimeSeconds, localEvent.EndTimeSeconds, start, end) &&
            (StringEquals(localEvent.ToyId, field.FallbackToyId) ||
             StringEquals(localEvent.Label, field.Label + " support") ||
             StringEquals(localEvent.StringParams.TryGetValue("MoodFieldId", out var fieldId) ? fieldId : null, field.MoodFieldId.ToString("N"))));
    }

    private static bool TargetMatches(SceneDirectorTargetBinding left, SceneDirectorTargetBinding right)
    {
        // A missing binding on either side never matches, so such an event cannot suppress a
        // field.
        if (left is null || right is null)
        {
            return false;
        }

        // Ids decide only when both sides have one. If either is Guid.Empty, kind and normalized
        // geometry must agree within 0.001, even when the other side has an id.
        if (left.TargetId != Guid.Empty && right.TargetId != Guid.Empty)
        {
            return left.TargetId == right.TargetId;
        }

        return left.Kind == right.Kind &&
               AreClose(left.XNorm, right.XNorm) &&
               AreClose(left.YNorm, right.YNorm) &&
               AreClose(left.WidthNorm, right.WidthNorm) &&
               AreClose(left.HeightNorm, right.HeightNorm) &&
               AreClose(left.RadiusNorm, right.RadiusNorm);
    }

    private static bool WindowsOverlap(double leftStart, double leftEnd, double rightStart, double rightEnd)
    {
        // Inclusive with 0.001 tolerance, so touching or nearly touching windows overlap. For
        // example, [1, 2] and [2.0005, 3] give 2.0005 ≤ 2.001.
        return Math.Max(leftStart, rightStart) <= Math.Min(leftEnd, rightEnd) + 0.001;
    }

    private static bool AreClose(double left, double right)
    {
        return Math.Abs(left - right) <= 0.001;
    }

    private static bool StringEquals(string? left, string? right)
    {
        // Trims both sides and compares ordinally, ignoring case. Two nulls are equal, but null
        // and a blank string are not, because only the blank one trims to "".
        return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static double Clamp01(double value)
    {
        // Values in range pass through. NaN fails both comparisons and is returned unchanged.
        return value < 0 ? 0 : value > 1 ? 1 : value;
    }

    /// <summary>
    /// Eligibility is checked on the source event. Dedup runs on the prepared clone, so it sees
    /// normalized times and the rewritten Source. Callers ignore the result.
    /// </summary>
    private static bool TryAddProjectedEvent(SceneDirectorProjectedPlan plan, SceneDirectorEventBase sceneEvent, string origin)
    {
        if (!IsEligible(sceneEvent))
        {
            return false;
        }

        var projected = SceneDirectorEventCloneUtility.Clone(sceneEvent);
        PrepareProjectionEvent(projected, plan.TimelineRevision, origin);
        if (IsDuplicateProjectedEvent(plan, projected))
        {
            return false;
        }

        plan.RenderEvents.Add(projected);
        return true;
    }

    private static bool IsDuplicateProjectedEvent(
        SceneDirectorProjectedPlan plan,
        SceneDirectorEventBase candidate)
    {
        // Fallback equivalence should not erase distinct persisted user/locked choices.
        // A real duplicate identifier is still rejected even for protected user rows.
        var preserveUserDistinction = SceneDirectorOwnershipRules.IsProtectedUserEvent(candidate) ||
                                      candidate.Source == SceneDirectorEventSource.User ||
                                      ReadNumeric(candidate.ProjectionNumericMetadata, "sceneDirectorUserOwned") >= 0.5;
        var candidateKey = BuildProjectionDedupKey(candidate);
        foreach (var existing in plan.RenderEvents)
        {
            if (existing.EventId == candidate.EventId)
            {
                return true;
            }

            if (!preserveUserDistinction &&
                string.Equals(BuildProjectionDedupKey(existing), candidateKey, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A missing dictionary or key, NaN or infinity all read as 0. The user-owned flag therefore
    /// counts only for a finite value of at least 0.5.
    /// </summary>
    private static double ReadNumeric(Dictionary<string, double> values, string key)
    {
        return values is not null &&
               values.TryGetValue(key, out var value) &&
               double.IsFinite(value)
            ? value
            : 0d;
    }

    /// <summary>
    /// Times are rounded to three decimals, so starts of 1.0004 and 1.0001 both key as 1. The
    /// type-specific part adds effect, toy, behavior or transition identity. Unknown subclasses
    /// fall back to the kind name alone.
    /// </summary>
    private static string BuildProjectionDedupKey(SceneDirectorEventBase sceneEvent)
    {
        var semanticKey = sceneEvent switch
        {
            SceneDirectorLocalEffectEvent local =>
                $"LOCAL|{local.EffectId}|{local.ToyId}|{local.BehaviorId}|{BuildTargetKey(local.TargetBinding)}",
            SceneDirectorBehaviorEvent behavior =>
                $"BEHAVIOR|{behavior.BehaviorId}|{behavior.Category}|{BuildTargetKey(behavior.TargetBinding)}",
            SceneDirectorTransitionEvent transition =>
                $"TRANSITION|{transition.TransitionEffectId}|{transition.Placement}|{transition.DirectionalHint}|{transition.BoundaryStartMediaUnitId}|{transition.BoundaryEndMediaUnitId}",
            _ => sceneEvent.Kind.ToString()
        };

        return string.Join("|", new object?[]
        {
            sceneEvent.Kind,
            Math.Round(sceneEvent.StartTimeSeconds, 3),
            Math.Round(sceneEvent.EndTimeSeconds, 3),
            sceneEvent.StackOrder,
            sceneEvent.MediaUnitId ?? string.Empty,
            sceneEvent.GroupId ?? string.Empty,
            sceneEvent.Label ?? string.Empty,
            semanticKey
        });
    }

    private static string BuildTargetKey(SceneDirectorTargetBinding target)
    {
        if (target is null)
        {
            return "<none>";
        }

        return string.Join(",", new object?[]
        {
            target.Kind,
            Math.Round(target.XNorm, 3),
            Math.Round(target.YNorm, 3),
            Math.Round(target.WidthNorm, 3),
            Math.Round(target.HeightNorm, 3),
            Math.Round(target.RadiusNorm, 3),
            target.SuggestedSemanticTag ?? string.Empty
        });
    }

    private static void PrepareProjectionEvent(SceneDirectorEventBase sceneEvent, int revision, string origin)
    {
        // Runs before dedup, so the dedup key is built from the normalized time range.
        sceneEvent.NormalizeTimeRange(0.01);

        var isUserOwned = SceneDirectorOwnershipRules.IsProtectedUserEvent(sceneEvent) ||
                          sceneEvent.Source == SceneDirectorEventSource.User ||
                          ReadNumeric(sceneEvent.ProjectionNumericMetadata, "sceneDirectorUserOwned") >= 0.5;
        // User-owned events are forced to User. Otherwise Hook and Hybrid are kept, and any other
        // source becomes User.
        sceneEvent.Source = isUserOwned ? SceneDirectorEventSource.User : NormalizeProjectedEventSource(sceneEvent.Source);

        sceneEvent.ProjectionNumericMetadata["SceneDirectorVisualOwner"] = 1;
        sceneEvent.ProjectionNumericMetadata["SceneDirectorProjectionRevision"] = revision;
        // Both replace flags are reset first, so exactly one ends up at 1. A transition gets
        // ReplaceOverlappingHookTransitions, and any other kind gets
        // ReplaceOverlappingHookVisuals.
        sceneEvent.ProjectionNumericMetadata["ReplaceOverlappingHookVisuals"] = 0;
        sceneEvent.ProjectionNumericMetadata["ReplaceOverlappingHookTransitions"] = 0;
        sceneEvent.ProjectionStringMetadata["SceneDirectorRenderMode"] = "ReplaceHookVisuals";
        sceneEvent.ProjectionStringMetadata["SceneDirectorProjectionOrigin"] = origin;
        if (sceneEvent is SceneDirectorTransitionEvent)
        {
            sceneEvent.ProjectionNumericMetadata["SceneDirectorTransitionOwner"] = 1;
            sceneEvent.ProjectionNumericMetadata["ReplaceOverlappingHookTransitions"] = 1;
        }
        else
        {
            sceneEvent.ProjectionNumericMetadata["ReplaceOverlappingHookVisuals"] = 1;
        }
    }

    private static SceneDirectorEventSource NormalizeProjectedEventSource(SceneDirectorEventSource source)
    {
        return source switch
        {
            SceneDirectorEventSource.Hook => SceneDirectorEventSource.Hook,
            SceneDirectorEventSource.Hybrid => SceneDirectorEventSource.Hybrid,
            _ => SceneDirectorEventSource.User
        };
    }

    /// <summary>
    /// Audio, video, unknown-kind and disabled events are never projected. The synthesized
    /// fallbacks are enabled local-effect or behavior events, so they always pass this check.
    /// </summary>
    private static bool IsEligible(SceneDirectorEventBase sceneEvent)
    {
        return sceneEvent is not null &&
               sceneEvent.IsEnabled &&
               sceneEvent.Kind != SceneDirectorEventKind.Unknown &&
               sceneEvent.Kind != SceneDirectorEventKind.Audio &&
               sceneEvent.Kind != SceneDirectorEventKind.Video;
    }
}
