/*
 * Turns Scene Director session, timeline, event and target data into pipe-joined cache keys and
 * clears preview cache entries when the scene changes. The two key builders combine card, media
 * unit, timeline revision and fingerprints of the event, the target and the overlapping events, so
 * a change in any of those values yields a different key. The invalidation methods normalize the
 * card id and return 0 when it is blank. Otherwise they clear by target or by card through the
 * cache's own methods and log only when something was removed. Text values pass through
 * NormalizeOptionalToken and most numbers through fixed invariant formats, so equal inputs give
 * identical keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;

namespace RalmeDor.App.Features.SceneDirector.Preview;

/// <summary>
/// Builds stable preview invalidation fingerprints and resolves which cache buckets must be cleared when the Scene Director changes.
/// </summary>
public sealed class SceneDirectorPreviewInvalidationService
{
    /// <summary>
    /// Placeholder written for null or blank values so key segments never collapse to empty; the
    /// invalidation methods also compare normalized card ids against it to detect a missing card.
    /// </summary>
    private const string MissingToken = "<none>";
    private static readonly ILogger Log = Serilog.Log.ForContext("Component", nameof(SceneDirectorPreviewInvalidationService));
    /// <summary>
    /// Invariant formatting keeps the decimal separator fixed, so a key does not change with the
    /// current culture.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds the preview cache key for scene-director toy audition playback. The cache bucket is intentionally
    /// card- and target-scoped because invalidation is target-local for the current preview UX.
    /// </summary>
    public string BuildToyAuditionCacheKey(
        SceneDirectorSessionState session,
        SceneDirectorTimeline timeline,
        string toyId,
        SceneDirectorTargetBinding target)
    {
        if (session == null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        if (timeline == null)
        {
            throw new ArgumentNullException(nameof(timeline));
        }

        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        // Unlike the card and media ids, the toy id is required: a null, empty or whitespace toy
        // id throws ArgumentException instead of becoming the placeholder.
        var normalizedToyId = NormalizeRequiredToken(toyId, nameof(toyId));
        return string.Join(
            "|",
            "Toy",
            NormalizeOptionalToken(session.ActiveCardId),
            NormalizeOptionalToken(session.ActiveMediaUnitId),
            timeline.Revision,
            BuildTargetFingerprint(target),
            normalizedToyId,
            FormatTime(session.PlayheadSeconds));
    }

    /// <summary>
    /// Builds the preview cache key for scene-director event playback. The cache bucket stays event-local
    /// and includes parallel event stack identity so renders only invalidate matching event/context changes.
    /// </summary>
    public string BuildEventAuditionCacheKey(
        SceneDirectorSessionState session,
        SceneDirectorTimeline timeline,
        SceneDirectorEventBase sceneEvent,
        SceneDirectorTargetBinding target)
    {
        if (session == null)
        {
            throw new ArgumentNullException(nameof(session));
        }

        if (timeline == null)
        {
            throw new ArgumentNullException(nameof(timeline));
        }

        if (sceneEvent == null)
        {
            throw new ArgumentNullException(nameof(sceneEvent));
        }

        if (target == null)
        {
            throw new ArgumentNullException(nameof(target));
        }

        // Unlike the toy key, this key has no playhead segment: it changes with the event's own
        // fields and times, the target, and the enabled events overlapping it, so moving the
        // playhead alone keeps the same key.
        return string.Join(
            "|",
            "Event",
            NormalizeOptionalToken(session.ActiveCardId),
            NormalizeOptionalToken(session.ActiveMediaUnitId),
            timeline.Revision,
            BuildEventFingerprint(sceneEvent),
            BuildTargetFingerprint(target),
            BuildParallelStackFingerprint(timeline, sceneEvent));
    }

    /// <summary>
    /// Timeline mutations can change event/action types or segment order and should hard-refresh timeline previews.
    /// Prefer the most specific invalidation available: if the event can be resolved to one target, clear only that
    /// target entry first and only broaden to the card bucket when no target-specific entry exists.
    /// </summary>
    public int InvalidateForTimelineMutation(SceneDirectorPreviewCache cache, string cardId, Guid? preferredTargetId = null)
    {
        if (cache == null)
        {
            throw new ArgumentNullException(nameof(cache));
        }

        // A card id that is null or whitespace leaves the cache untouched and reports 0 removals.
        var normalizedCardId = NormalizeOptionalToken(cardId);
        if (normalizedCardId == MissingToken)
        {
            return 0;
        }

        // Target first: a positive count from the target bucket returns at once, while a count of
        // 0 or no preferred target falls through to clearing the whole card.
        if (preferredTargetId != null)
        {
            var removedByTarget = cache.InvalidateByTarget(normalizedCardId, preferredTargetId);
            if (removedByTarget > 0)
            {
                Log.Debug(
                    "[SCENE_DIRECTOR_PREVIEW_INVALIDATED_TIMELINE_TARGET] CardId={CardId} TargetId={TargetId} Removed={Removed}",
                    normalizedCardId,
                    preferredTargetId.Value,
                    removedByTarget);
                return removedByTarget;
            }
        }

        // Reached either without a preferred target or when the target bucket had nothing to
        // remove.
        var removedByCard = cache.InvalidateByCard(normalizedCardId);
        if (removedByCard > 0)
        {
            Log.Debug(
                "[SCENE_DIRECTOR_PREVIEW_INVALIDATED_TIMELINE_CARD] CardId={CardId} Removed={Removed}",
                normalizedCardId,
                removedByCard);
        }

        return removedByCard;
    }

    /// <summary>
    /// Target deletion/identity mutations invalidate only the matching target cache entry,
    /// or the whole card bucket when no target is known.
    /// </summary>
    public int InvalidateForTargetMutation(SceneDirectorPreviewCache cache, string cardId, Guid? targetId)
    {
        if (cache == null)
        {
            throw new ArgumentNullException(nameof(cache));
        }

        var normalizedCardId = NormalizeOptionalToken(cardId);
        if (normalizedCardId == MissingToken)
        {
            return 0;
        }

        // A null target id clears the card's whole bucket; otherwise only that target is cleared,
        // and no card-wide fallback follows when that removes 0.
        var removed = targetId == null
            ? cache.InvalidateByCard(normalizedCardId)
            : cache.InvalidateByTarget(normalizedCardId, targetId);

        if (removed > 0)
        {
            Log.Debug(
                "[SCENE_DIRECTOR_PREVIEW_INVALIDATED_TARGET] CardId={CardId} TargetId={TargetId} Removed={Removed}",
                normalizedCardId,
                targetId,
                removed);
        }

        return removed;
    }

    /// <summary>
    /// Context switches should invalidate both the previous and next targets so no stale context bucket leaks.
    /// </summary>
    public int InvalidateForSelectionChange(SceneDirectorPreviewCache cache, string cardId, Guid? previousTargetId, Guid? nextTargetId)
    {
        if (cache == null)
        {
            throw new ArgumentNullException(nameof(cache));
        }

        var normalizedCardId = NormalizeOptionalToken(cardId);
        if (normalizedCardId == MissingToken)
        {
            return 0;
        }

        // The set collapses previous and next when they are the same target, so that target is
        // invalidated once; when both are null the method returns 0.
        var distinctTargets = new HashSet<Guid>();
        if (previousTargetId != null)
        {
            distinctTargets.Add(previousTargetId.Value);
        }

        if (nextTargetId != null)
        {
            distinctTargets.Add(nextTargetId.Value);
        }

        if (distinctTargets.Count == 0)
        {
            return 0;
        }

        var removed = 0;
        foreach (var target in distinctTargets)
        {
            // Counts from each target are summed into the single total that is logged and
            // returned.
            removed += cache.InvalidateByTarget(normalizedCardId, target);
        }

        if (removed > 0)
        {
            Log.Debug(
                "[SCENE_DIRECTOR_PREVIEW_INVALIDATED_SELECTION] CardId={CardId} Targets={Targets} Removed={Removed}",
                normalizedCardId,
                string.Join(",", distinctTargets.Select(x => x.ToString("D", Invariant))),
                removed);
        }

        return removed;
    }

    /// <summary>
    /// Field edits follow the target-mutation rule: clear the target's entries when a target id is
    /// given, otherwise the whole card.
    /// </summary>
    public int InvalidateForFieldMutation(SceneDirectorPreviewCache cache, string cardId, Guid? targetId)
    {
        if (cache == null)
        {
            throw new ArgumentNullException(nameof(cache));
        }

        return InvalidateForTargetMutation(cache, cardId, targetId);
    }

    private static string BuildEventFingerprint(SceneDirectorEventBase sceneEvent)
    {
        // Common event fields come first, then a type-specific segment, so edits to either change
        // the key; booleans and enums are written in their default string form and times with
        // three decimals.
        return string.Join(
            "|",
            sceneEvent.EventId,
            sceneEvent.Kind,
            sceneEvent.Source,
            sceneEvent.LockState,
            sceneEvent.IsEnabled,
            sceneEvent.StackOrder,
            NormalizeOptionalToken(sceneEvent.Label),
            FormatTime(sceneEvent.StartTimeSeconds),
            FormatTime(sceneEvent.EndTimeSeconds),
            BuildEventIdentitySegment(sceneEvent));
    }

    private static string BuildParallelStackFingerprint(SceneDirectorTimeline timeline, SceneDirectorEventBase sceneEvent)
    {
        // Lists only enabled events, other than this one, whose spans overlap it. They are sorted
        // by start, stack order and id so the text is stable, and capped at 12, so an overlapping
        // event past the twelfth in that order does not affect the key.
        var parallelEvents = timeline.Events
            .Where(x => x != null && x.IsEnabled && x.EventId != sceneEvent.EventId && Overlaps(sceneEvent, x))
            .OrderBy(x => x.StartTimeSeconds)
            .ThenBy(x => x.StackOrder)
            .ThenBy(x => x.EventId)
            .Take(12)
            .Select(x => string.Join(
                ":",
                x.EventId.ToString("N"),
                x.Kind,
                x.StackOrder,
                NormalizeOptionalToken(ResolveTargetIdToken(x)),
                NormalizeOptionalToken(ResolveEffectToken(x))))
            .ToList();

        // No overlapping events gives the placeholder rather than an empty segment.
        return parallelEvents.Count > 0
            ? string.Join(";", parallelEvents)
            : MissingToken;
    }

    private static bool Overlaps(SceneDirectorEventBase left, SceneDirectorEventBase right)
    {
        // Strict comparison: spans that only touch do not overlap, so events at 0–2 and 2–3 are
        // not parallel, while 0–2 and 1.5–3 are.
        return left.StartTimeSeconds < right.EndTimeSeconds && right.StartTimeSeconds < left.EndTimeSeconds;
    }

    private static string ResolveTargetIdToken(SceneDirectorEventBase sceneEvent)
    {
        // Local effects and behaviors give their bound target id, or null without a binding;
        // transitions give their gesture token instead; other types give null, which the caller
        // turns into the placeholder.
        return sceneEvent switch
        {
            SceneDirectorLocalEffectEvent local => local.TargetBinding?.TargetId.ToString("N"),
            SceneDirectorBehaviorEvent behavior => behavior.TargetBinding?.TargetId.ToString("N"),
            SceneDirectorTransitionEvent transition => transition.Gesture?.GestureToken,
            _ => null
        };
    }

    private static string ResolveEffectToken(SceneDirectorEventBase sceneEvent)
    {
        // Each type takes its first non-null identifier in the listed order; other event types
        // fall back to their label.
        return sceneEvent switch
        {
            SceneDirectorLocalEffectEvent local => local.EffectId ?? local.ToyId ?? local.BehaviorId,
            SceneDirectorBehaviorEvent behavior => behavior.BehaviorId ?? behavior.Category,
            SceneDirectorTransitionEvent transition => transition.TransitionEffectId ?? transition.DirectionalHint,
            _ => sceneEvent.Label
        };
    }

    private static string BuildEventIdentitySegment(SceneDirectorEventBase sceneEvent)
    {
        // Event types not matched here contribute only the placeholder, so for them only the
        // common fields feed the key.
        return sceneEvent switch
        {
            SceneDirectorLocalEffectEvent local => string.Join(
                "|",
                NormalizeOptionalToken(local.ToyId),
                NormalizeOptionalToken(local.BehaviorId),
                NormalizeOptionalToken(local.EffectId),
                local.PreviewMode,
                local.UsesSimplifiedLivePreview,
                BuildNumericParamsFingerprint(local.NumericParams),
                BuildStringParamsFingerprint(local.StringParams)),
            SceneDirectorBehaviorEvent behavior => string.Join(
                "|",
                NormalizeOptionalToken(behavior.BehaviorId),
                NormalizeOptionalToken(behavior.Category),
                behavior.IsExpanded,
                behavior.UsesSimplifiedLivePreview),
            SceneDirectorTransitionEvent transition => BuildTransitionEventFingerprint(transition),
            _ => MissingToken
        };
    }

    private static string BuildTransitionEventFingerprint(SceneDirectorTransitionEvent transition)
    {
        // StringParams is passed as an object: a string or double dictionary is expanded into
        // sorted pairs, and anything else is reduced to its trimmed ToString().
        return string.Join(
            "|",
            NormalizeOptionalToken(transition.TransitionEffectId),
            transition.Placement,
            FormatParameter(transition.Intensity),
            FormatTime(transition.DurationSecondsOverride),
            FormatTime(transition.FadeOutSeconds),
            NormalizeOptionalToken(transition.DirectionalHint),
            NormalizeOptionalToken(transition.BoundaryStartMediaUnitId),
            NormalizeOptionalToken(transition.BoundaryEndMediaUnitId),
            BuildTransitionGestureFingerprint(transition.Gesture),
            BuildNumericParamsFingerprint(transition.ProjectionNumericMetadata),
            BuildStringParamsFingerprint(transition.ProjectionStringMetadata),
            NormalizeObjectToken(transition.StringParams));
    }

    private static string BuildTransitionGestureFingerprint(SceneDirectorTransitionGesture? gesture)
    {
        // A transition without a gesture writes one placeholder segment in place of the nine
        // gesture fields.
        if (gesture == null)
        {
            return MissingToken;
        }

        return string.Join(
            "|",
            FormatCoordinate(gesture.StartXNorm),
            FormatCoordinate(gesture.StartYNorm),
            FormatCoordinate(gesture.EndXNorm),
            FormatCoordinate(gesture.EndYNorm),
            NormalizeOptionalToken(gesture.GestureToken),
            NormalizeOptionalToken(gesture.StyleToken),
            FormatParameter(gesture.Magnitude),
            FormatParameter(gesture.AngleDegrees),
            gesture.IsEdgeBiased);
    }

    private static string BuildTargetFingerprint(SceneDirectorTargetBinding target)
    {
        // Geometry is written with four decimals, so moves or resizes smaller than about 0.00005
        // in normalized units keep the same key.
        return string.Join(
            "|",
            target.TargetId,
            target.Kind,
            FormatCoordinate(target.XNorm),
            FormatCoordinate(target.YNorm),
            FormatCoordinate(target.WidthNorm),
            FormatCoordinate(target.HeightNorm),
            FormatCoordinate(target.RadiusNorm),
            NormalizeOptionalToken(target.SuggestedSemanticTag));
    }

    private static string BuildNumericParamsFingerprint(IReadOnlyDictionary<string, double>? values)
    {
        // Null and empty dictionaries both map to the placeholder and so produce the same key.
        if (values == null || values.Count == 0)
        {
            return MissingToken;
        }

        return string.Join(
            ";",
            values
                .OrderBy(x => x.Key, StringComparer.Ordinal)
                .Select(x => $"{x.Key}={x.Value.ToString("F4", Invariant)}"));
    }

    private static string BuildStringParamsFingerprint(IReadOnlyDictionary<string, string>? values)
    {
        if (values == null || values.Count == 0)
        {
            return MissingToken;
        }

        return string.Join(
            ";",
            values
                .OrderBy(x => x.Key, StringComparer.Ordinal)
                .Select(x => $"{x.Key}={NormalizeOptionalToken(x.Value)}"));
    }

    private static string NormalizeRequiredToken(string? value, string parameterName)
    {
        var normalized = NormalizeOptionalToken(value);
        return normalized != MissingToken
            ? normalized
            : throw new ArgumentException("Value cannot be empty.", parameterName);
    }

    private static string NormalizeOptionalToken(string? value)
    {
        // Surrounding whitespace is trimmed, so ' card-1 ' and 'card-1' give the same token;
        // letter case is kept as is.
        return string.IsNullOrWhiteSpace(value)
            ? MissingToken
            : value.Trim();
    }

    private static string NormalizeObjectToken(object? value)
    {
        // Dictionaries are matched by interface, with the string form checked first; any other
        // object falls back to its ToString().
        return value switch
        {
            null => MissingToken,
            IReadOnlyDictionary<string, string> s => BuildStringParamsFingerprint(s),
            IReadOnlyDictionary<string, double> n => BuildNumericParamsFingerprint(n),
            _ => NormalizeOptionalToken(value.ToString())
        };
    }

    private static string FormatParameter(double value)
    {
        // NaN and either infinity become the placeholder instead of their formatted symbols;
        // FormatTime and FormatCoordinate make no such check.
        return double.IsNaN(value) || double.IsInfinity(value)
            ? MissingToken
            : value.ToString("F4", Invariant);
    }

    private static string FormatTime(double value)
    {
        // Three decimals: 1.2344 and 1.2341 both give 1.234, so time changes below half a
        // millisecond do not change the key.
        return value.ToString("F3", Invariant);
    }

    private static string FormatCoordinate(double value)
    {
        return value.ToString("F4", Invariant);
    }
}
