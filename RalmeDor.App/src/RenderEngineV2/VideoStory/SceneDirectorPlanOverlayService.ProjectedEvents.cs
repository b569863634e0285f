/*
 * Helpers for turning a scene director timeline into overlay-plan inputs. They choose a live
 * user-authority projection over the committed one, filter and de-duplicate timeline events, map
 * local-effect and behavior events to "VS|" effect ids by keyword matching on their text, and
 * normalize time windows and values. NormalizeProjectedSourceEvents is the main path: it uses
 * IsSupportedProjectedEvent to filter, BuildProjectedEventDedupKey to group, and
 * PreferProjectedEvent to pick one winner per key. The methods here keep no state of their own;
 * only RemoveExistingInjectedSegments changes its argument, by removing segments from
 * plan.Segments.
 */
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using Serilog;
using System.Collections;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

internal static partial class SceneDirectorPlanOverlayService
{
    /// <summary>
    /// Returns null when the timeline is missing or empty, has no user-authority event, or builds
    /// to zero render events. Otherwise it returns the live projection even when its revision is
    /// not newer than the committed one, because the staleness check is only logged. The committed
    /// projection feeds only that log line.
    /// </summary>
    private static SceneDirectorProjectedPlan TryBuildLiveUserAuthorityProjection(
        VideoStoryCardData story,
        SceneDirectorProjectedPlan committedProjection)
    {
        SceneDirectorTimeline timeline = story.SceneDirector;
        if (timeline is null || timeline.Events.Count == 0)
        {
            return null;
        }

        if (!timeline.Events.Any(SceneDirectorUserAuthorityGate.IsUserAuthorityEvent))
        {
            return null;
        }

        // Revision fallback chain: the committed projection's revision, then the snapshot
        // timeline's revision, then -1 when neither exists, so a missing commit never counts as
        // newer than the live timeline.
        int committedRevision = committedProjection?.TimelineRevision ??
                                story.SceneDirectorCommittedSnapshot?.Timeline?.Revision ??
                                -1;

        SceneDirectorProjectedPlan live = SceneDirectorRenderProjectionService.BuildCommitted(timeline);
        if (live.RenderEventCount <= 0)
        {
            return null;
        }

        // The lifted comparison is false when committedProjection is null. Example: live revision
        // 4, committed revision 5 with 3 render events gives true, and the live plan is still
        // returned.
        bool revisionLooksStale = timeline.Revision <= committedRevision && committedProjection?.RenderEventCount > 0;
        Log.Information(
            "[SD_USER_AUTHORITY_LIVE_PROJECTION_SELECTED] LiveRevision={LiveRevision} CommittedRevision={CommittedRevision} RevisionLooksStale={RevisionLooksStale} LiveEvents={LiveEvents} RenderEvents={RenderEvents} Reason=UserDecisionIsFinal_IgnorePossiblyStaleCommittedSnapshot",
            timeline.Revision,
            committedRevision,
            revisionLooksStale,
            timeline.Events.Count,
            live.RenderEventCount);
        return live;
    }

    /// <summary>
    /// Preview mode always reports the preview projection. Render mode keeps the hook label only
    /// when currentSource starts with "HOOK_EXECUTION" in any case; null or blank sources get the
    /// ordered story structure label.
    /// </summary>
    private static string BuildSceneDirectorOverlayPlanSource(string currentSource, bool renderPlan)
    {
        return renderPlan
            ? string.IsNullOrWhiteSpace(currentSource) || !currentSource.StartsWith("HOOK_EXECUTION", StringComparison.OrdinalIgnoreCase)
                ? "ORDERED_STORY_STRUCTURE+SCENE_DIRECTOR_VISUALS"
                : "HOOK_EXECUTION_STRUCTURE+SCENE_DIRECTOR_VISUALS"
            : "SCENE_DIRECTOR_PREVIEW_PROJECTION";
    }

    private static string BuildSceneDirectorOverlayPlanSummary(bool renderPlan, int injected, int removed, string projectionSource, int projectionEvents)
    {
        return renderPlan
            ? $"Mode=RENDER; Owner=HookExecutionStructure+SceneDirectorVisuals; ProjectionSource={projectionSource}; ProjectionEvents={projectionEvents}; Injected={injected}; Removed={removed}"
            : $"Mode=PREVIEW; Owner=SceneDirectorPreviewProjection; ProjectionSource={projectionSource}; ProjectionEvents={projectionEvents}; Injected={injected}; Removed={removed}";
    }

    /// <summary>
    /// Ids already carrying a "VS|" prefix (any case) pass through unchanged. Anything else is
    /// classified by substring rules checked in a fixed order, so the first rule that matches wins.
    /// For example, the label "Electric flicker" hits "flicker" in the first rule and becomes
    /// UnstableLight, not PowerSurge.
    /// </summary>
    private static string ResolveLocalEffectId(SceneDirectorLocalEffectEvent localEvent)
    {
        if (!string.IsNullOrWhiteSpace(localEvent.EffectId) &&
            localEvent.EffectId.StartsWith("VS|", StringComparison.OrdinalIgnoreCase))
        {
            return localEvent.EffectId;
        }

        // StringParams values join the hint, so a keyword stored only in a parameter value can
        // still pick the effect.
        string hint = BuildEffectHintToken(
            localEvent.EffectId,
            localEvent.ToyId,
            localEvent.BehaviorId,
            localEvent.Label,
            localEvent.Notes,
            localEvent.StringParams);

        if (hint.Contains("lightflicker") || hint.Contains("unstablelight") || hint.Contains("unstable light") || hint.Contains("flicker"))
        {
            return "VS|SD.Local.UnstableLight";
        }

        if (hint.Contains("powersurge") || hint.Contains("power surge") || hint.Contains("electric") || hint.Contains("energy") || hint.Contains("shock"))
        {
            return "VS|SD.Local.PowerSurge";
        }

        if (hint.Contains("ominouspulse") || hint.Contains("ominous pulse") || hint.Contains("hiddenpresence") || hint.Contains("hidden presence") || hint.Contains("presence") || hint.Contains("shadow") || hint.Contains("threat"))
        {
            return "VS|SD.Local.OminousPulse";
        }

        if (hint.Contains("dustburst") || hint.Contains("dust burst") || hint.Contains("atmospheric") || hint.Contains("mist") || hint.Contains("particle"))
        {
            return "VS|SD.Local.DustBurst";
        }

        if (hint.Contains("attentionsweep") || hint.Contains("attention sweep") || hint.Contains("attention") ||
            hint.Contains("viewer guidance") || hint.Contains("viewer-guidance") || hint.Contains("scanline") || hint.Contains("scan line"))
        {
            return "VS|SD.Local.AttentionSweep";
        }

        if (hint.Contains("revealpulse") || hint.Contains("reveal pulse") || hint.Contains("lookhere") || hint.Contains("look here") ||
            hint.Contains("focus") || hint.Contains("payofffocus") || hint.Contains("payoff focus"))
        {
            return "VS|SD.Local.RevealPulse";
        }

        // The GMAD rules run only after every SD rule has failed, so "shadow reflection" resolves
        // to OminousPulse through "shadow".
        if (hint.Contains("reflection"))
        {
            return "VS|GMAD.ReflectionMismatch";
        }

        if (hint.Contains("surface") || hint.Contains("ripple"))
        {
            return "VS|GMAD.SurfaceRipple";
        }

        if (hint.Contains("blink"))
        {
            return "VS|GMAD.LocalBlink";
        }

        // Text that matches no rule, including an empty hint, defaults to RevealPulse.
        return "VS|SD.Local.RevealPulse";
    }

    /// <summary>
    /// Unlike local effects, there is no "VS|" passthrough here and StringParams are not searched.
    /// Category text is included, and "dust" matches on its own, where the local-effect rules look
    /// for "dust burst" or "dustburst".
    /// </summary>
    private static string ResolveBehaviorEffectId(SceneDirectorBehaviorEvent behaviorEvent)
    {
        string hint = BuildEffectHintToken(
            behaviorEvent.BehaviorId,
            behaviorEvent.Category,
            behaviorEvent.Label,
            behaviorEvent.Notes,
            null);

        if (hint.Contains("hiddenpresence") || hint.Contains("hidden presence") || hint.Contains("presence") || hint.Contains("ritual") || hint.Contains("threat"))
        {
            return "VS|SD.Local.OminousPulse";
        }

        if (hint.Contains("pressurebuild") || hint.Contains("pressure build") || hint.Contains("electric") || hint.Contains("tunnelawakens") || hint.Contains("tunnel awakens"))
        {
            return "VS|SD.Local.PowerSurge";
        }

        if (hint.Contains("atmospheric") || hint.Contains("dust") || hint.Contains("mist") || hint.Contains("particle"))
        {
            return "VS|SD.Local.DustBurst";
        }

        if (hint.Contains("attentionsweep") || hint.Contains("attention sweep") || hint.Contains("attention") ||
            hint.Contains("viewer guidance") || hint.Contains("viewer-guidance") || hint.Contains("scanline") || hint.Contains("scan line"))
        {
            return "VS|SD.Local.AttentionSweep";
        }

        return "VS|SD.Local.RevealPulse";
    }

    /// <summary>
    /// Null parts are skipped. A string-valued read-only dictionary adds only its non-blank values,
    /// not its keys, and any other part adds its ToString text. The result is lowercased with the
    /// invariant culture, so the lowercase Contains checks in the resolvers act case-insensitively.
    /// </summary>
    private static string BuildEffectHintToken(params object[] parts)
    {
        var tokens = new List<string>();
        foreach (object part in parts)
        {
            if (part is null)
            {
                continue;
            }

            if (part is IReadOnlyDictionary<string, string> stringDictionary)
            {
                foreach (string value in stringDictionary.Values)
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        tokens.Add(value);
                    }
                }

                continue;
            }

            tokens.Add(part.ToString() ?? string.Empty);
        }

        return string.Join(" ", tokens).ToLowerInvariant();
    }

    /// <summary>
    /// The label falls back from the argument to the event's Label and then to its Kind. Times
    /// print with two decimals, e.g. "1.50-&gt;3.25s".
    /// </summary>
    private static string BuildExplainability(SceneDirectorEventBase sceneEvent, string label)
    {
        return $"SceneDirector override {sceneEvent.EventId:D} · {label ?? sceneEvent.Label ?? sceneEvent.Kind.ToString()} · {sceneEvent.StartTimeSeconds:0.00}->{sceneEvent.EndTimeSeconds:0.00}s";
    }

    /// <summary>
    /// Returns 0.70 when the dictionary is null or has no "Intensity" entry. Key matching follows
    /// the dictionary's own comparer.
    /// </summary>
    private static double TryGetIntensity(Dictionary<string, double> values)
    {
        return values is not null && values.TryGetValue("Intensity", out double intensity)
            ? intensity
            : 0.70;
    }

    /// <summary>
    /// Local effects must pass their own renderability check, transitions are always accepted, and
    /// behaviors must be renderable. Any other kind, or a null event, is rejected.
    /// </summary>
    private static bool IsSupportedProjectedEvent(SceneDirectorEventBase sceneEvent)
    {
        return sceneEvent is SceneDirectorLocalEffectEvent local
            ? IsRenderableProjectedLocalEffect(local)
            : sceneEvent is SceneDirectorTransitionEvent ||
              (sceneEvent is SceneDirectorBehaviorEvent behavior && IsRenderableBehaviorEvent(behavior));
    }

    private static bool IsRenderableProjectedLocalEffect(SceneDirectorLocalEffectEvent local)
    {
        if (local is null || !local.IsEnabled)
        {
            return false;
        }

        // A local effect needs at least one of effect, toy or behavior id; one with only a label
        // is dropped.
        if (string.IsNullOrWhiteSpace(local.EffectId) &&
            string.IsNullOrWhiteSpace(local.ToyId) &&
            string.IsNullOrWhiteSpace(local.BehaviorId))
        {
            return false;
        }

        // Plain label-only local editor markers should not be confused with real authored effects.
        if (LooksLikeEditorHelperLabel(local.Label))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Behaviors that are not expanded always render. An expanded behavior passes only when its
    /// constituent id list is null or empty.
    /// </summary>
    private static bool IsRenderableBehaviorEvent(SceneDirectorBehaviorEvent behavior)
    {
        if (!behavior.IsExpanded)
        {
            return true;
        }

        return behavior.ConstituentEventIds is null || behavior.ConstituentEventIds.Count is 0;
    }

    /// <summary>
    /// Null input yields an empty list. Events are sorted before grouping so they are always
    /// offered to PreferProjectedEvent in the same order. Keys compare case-insensitively, so
    /// labels that differ only in case collide. The output is sorted again because dictionary value
    /// order is not a sort order.
    /// </summary>
    private static List<SceneDirectorEventBase> NormalizeProjectedSourceEvents(IEnumerable<SceneDirectorEventBase> renderEvents)
    {
        if (renderEvents is null)
        {
            return new List<SceneDirectorEventBase>();
        }

        var selected = new Dictionary<string, SceneDirectorEventBase>(StringComparer.OrdinalIgnoreCase);

        foreach (SceneDirectorEventBase sceneEvent in renderEvents
                     .Where(IsSupportedProjectedEvent)
                     .Where(static x => x is not null && x.IsEnabled)
                     .OrderBy(static x => x.StartTimeSeconds)
                     .ThenBy(static x => x.EndTimeSeconds)
                     .ThenBy(static x => x.StackOrder)
                     .ThenBy(static x => x.EventId))
        {
            string dedupKey = BuildProjectedEventDedupKey(sceneEvent);
            if (string.IsNullOrWhiteSpace(dedupKey))
            {
                dedupKey = $"event:{sceneEvent.EventId:D}";
            }

            // The first event for a key is kept, and a later one replaces it only if
            // PreferProjectedEvent ranks it higher.
            if (!selected.TryGetValue(dedupKey, out SceneDirectorEventBase existing) || PreferProjectedEvent(sceneEvent, existing))
            {
                selected[dedupKey] = sceneEvent;
            }
        }

        return selected.Values
            .OrderBy(static x => x.StartTimeSeconds)
            .ThenBy(static x => x.EndTimeSeconds)
            .ThenBy(static x => x.StackOrder)
            .ThenBy(static x => x.EventId)
            .ToList();
    }

    /// <summary>
    /// Tie-break cascade: locked beats unlocked, then higher ownership rank, then higher source
    /// rank, then the later UpdatedAtUtc, then the higher StackOrder. Example: a locked preset
    /// event beats an unlocked user-owned one, because lock state is checked first.
    /// </summary>
    private static bool PreferProjectedEvent(SceneDirectorEventBase candidate, SceneDirectorEventBase existing)
    {
        if (candidate.IsLocked != existing.IsLocked)
        {
            return candidate.IsLocked;
        }

        int candidateOwnershipRank = GetProjectedEventOwnershipRank(candidate);
        int existingOwnershipRank = GetProjectedEventOwnershipRank(existing);
        int ownershipRankComparison = candidateOwnershipRank.CompareTo(existingOwnershipRank);
        if (ownershipRankComparison != 0)
        {
            return ownershipRankComparison > 0;
        }

        int sourceRankComparison = GetProjectedEventSourceRank(candidate.Source).CompareTo(GetProjectedEventSourceRank(existing.Source));
        if (sourceRankComparison != 0)
        {
            return sourceRankComparison > 0;
        }

        int updatedComparison = candidate.UpdatedAtUtc.CompareTo(existing.UpdatedAtUtc);
        if (updatedComparison != 0)
        {
            return updatedComparison > 0;
        }

        if (candidate.StackOrder != existing.StackOrder)
        {
            return candidate.StackOrder > existing.StackOrder;
        }

        // The last resort picks the ordinally smaller 32-hex-digit id, so two distinct events
        // never tie.
        return string.CompareOrdinal(candidate.EventId.ToString("N"), existing.EventId.ToString("N")) < 0;
    }

    /// <summary>
    /// UserOwned ranks highest at 6. A null event and any unlisted state both fall to 1.
    /// </summary>
    private static int GetProjectedEventOwnershipRank(SceneDirectorEventBase sceneEvent)
    {
        return sceneEvent?.OwnershipState switch
        {
            SceneDirectorOwnershipState.UserOwned => 6,
            SceneDirectorOwnershipState.Locked => 5,
            SceneDirectorOwnershipState.Pinned => 4,
            SceneDirectorOwnershipState.ProtectedManual => 3,
            SceneDirectorOwnershipState.KeptAcceptedSuggestion => 2,
            _ => 1
        };
    }

    /// <summary>
    /// User outranks Preset, and Preset outranks Suggestion; any other source ranks 1.
    /// </summary>
    private static int GetProjectedEventSourceRank(SceneDirectorEventSource source)
    {
        return source switch
        {
            SceneDirectorEventSource.User => 4,
            SceneDirectorEventSource.Preset => 3,
            SceneDirectorEventSource.Suggestion => 2,
            _ => 1
        };
    }

    /// <summary>
    /// Times are rounded to 3 decimals, so 1.0001 and 1.0004 both format as 1 and collide. The
    /// label is trimmed but keeps its case. Transition keys leave out StackOrder and target, so
    /// transitions with the same effect, phases, window and label merge whatever their stack order.
    /// </summary>
    private static string BuildProjectedEventDedupKey(SceneDirectorEventBase sceneEvent)
    {
        string label = (sceneEvent.Label ?? string.Empty).Trim();
        string start = Math.Round(sceneEvent.StartTimeSeconds, 3).ToString();
        string end = Math.Round(sceneEvent.EndTimeSeconds, 3).ToString();

        return sceneEvent switch
        {
            SceneDirectorLocalEffectEvent local =>
                $"local|{local.EffectId}|{local.ToyId}|{local.BehaviorId}|{GetProjectedTargetToken(local.TargetBinding)}|{start}|{end}|{sceneEvent.StackOrder}|{label}",
            SceneDirectorTransitionEvent transition =>
                $"transition|{transition.TransitionEffectId}|{GetTransitionPhaseKey(transition, "PrimaryPhaseKey")}|{GetTransitionPhaseKey(transition, "SecondaryPhaseKey")}|{start}|{end}|{label}",
            SceneDirectorBehaviorEvent behavior =>
                $"behavior|{behavior.BehaviorId}|{GetProjectedTargetToken(behavior.TargetBinding)}|{start}|{end}|{sceneEvent.StackOrder}|{label}",
            _ =>
                $"event|{sceneEvent.Kind}|{start}|{end}|{sceneEvent.StackOrder}|{label}"
        };
    }

    /// <summary>
    /// StringParams is boxed so that several dictionary interfaces can be tried in turn, for string
    /// or object values, read-only or mutable. A missing collection, a blank key, an absent entry
    /// or a null value all give an empty string.
    /// </summary>
    private static string GetTransitionPhaseKey(SceneDirectorTransitionEvent transition, string key)
    {
        if (transition.StringParams is null || string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        object boxed = transition.StringParams;
        if (boxed is IReadOnlyDictionary<string, string> stringDictionary &&
            stringDictionary.TryGetValue(key, out string stringValue))
        {
            return stringValue ?? string.Empty;
        }

        if (boxed is IDictionary<string, string> mutableStringDictionary &&
            mutableStringDictionary.TryGetValue(key, out string mutableStringValue))
        {
            return mutableStringValue ?? string.Empty;
        }

        if (boxed is IReadOnlyDictionary<string, object> objDictionary &&
            objDictionary.TryGetValue(key, out object objValue))
        {
            return objValue?.ToString() ?? string.Empty;
        }

        if (boxed is IDictionary<string, object> mutableObjDictionary &&
            mutableObjDictionary.TryGetValue(key, out object mutableObjValue))
        {
            return mutableObjValue?.ToString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>
    /// A null binding makes the first comparison false and the second true, so null and Guid.Empty
    /// targets both give an empty token.
    /// </summary>
    private static string GetProjectedTargetToken(SceneDirectorTargetBinding target)
    {
        return target?.TargetId == Guid.Empty || target?.TargetId is null
            ? string.Empty
            : target.TargetId.ToString("D");
    }

    /// <summary>
    /// Only whole-string matches count, ignoring case but not whitespace, so "Point event " with a
    /// trailing space is not treated as a helper label.
    /// </summary>
    private static bool LooksLikeEditorHelperLabel(string label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return false;
        }

        return string.Equals(label, "Point event", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(label, "Radius event", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(label, "Area event", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(label, "Point cue", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(label, "Circle cue", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(label, "Area cue", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matching segments are first copied to a list because plan.Segments is modified in the loop.
    /// Null entries are never removed. The count returned is the number removed.
    /// </summary>
    private static int RemoveExistingInjectedSegments(VideoStoryEffectPlan plan)
    {
        var toRemove = plan.Segments
            .Where(x => x is not null)
            .Where(IsSceneDirectorVisualSegment)
            .ToList();

        foreach (VideoStoryEffectSegment segment in toRemove)
        {
            plan.Segments.Remove(segment);
        }

        return toRemove.Count;
    }

    /// <summary>
    /// Negative times clamp to 0, a reversed window is swapped, and every window is at least 0.05 s
    /// long. Examples: 3→2 becomes 2→3, and 2→2 becomes 2→2.05. Math.Max passes NaN through, so NaN
    /// is still rejected, while negative infinity has already become 0 and is not rejected.
    /// </summary>
    private static bool TryResolveNormalizedWindow(SceneDirectorEventBase sceneEvent, out double start, out double end)
    {
        start = Math.Max(0, sceneEvent.StartTimeSeconds);
        end = Math.Max(0, sceneEvent.EndTimeSeconds);

        if (double.IsNaN(start) || double.IsInfinity(start) || double.IsNaN(end) || double.IsInfinity(end))
        {
            return false;
        }

        if (end < start)
        {
            (start, end) = (end, start);
        }

        end = Math.Max(start + 0.05, end);
        return true;
    }

    /// <summary>
    /// Non-finite input returns the fallback as given, without clamping; finite input is clamped to
    /// the range 0 to 1.
    /// </summary>
    private static double ClampNormalized(double value, double fallback)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return fallback;
        }

        return Math.Clamp(value, 0.0, 1.0);
    }

    /// <summary>
    /// A 32-bit FNV-1a hash over upper-invariant chars, so "ab" and "AB" hash the same, and unlike
    /// string.GetHashCode the value is the same in every process. Blank input returns 0. The
    /// multiply wraps in unchecked uint arithmetic, and the result is widened to double without
    /// loss.
    /// </summary>
    private static double StableOrdinalIgnoreCaseHash(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return 0;
        }

        uint hash = 2166136261;
        foreach (char c in value)
        {
            hash ^= char.ToUpperInvariant(c);
            hash *= 16777619;
        }

        return hash;
    }
}
