/*
 * Decides how scene-director transitions are placed and drawn, and keeps local effects out of the
 * clean zone around each transition. ResolveTransitionRoute gets a transition's phase keys, window
 * and scene phase in a fixed order: boundary keys stored on the event first, then a
 * boundary-carrying segment in the plan that overlaps the window, and otherwise a route with empty
 * keys. ResolveTransitionEffectId picks the effect, and ConfigureProfessionalTransitionSegment
 * stamps the corridor flags, reveal parameters and first-class spec onto the segment. A local
 * effect that overlaps a zone is split into before and after fragments marked as trimmed, unless
 * it is user-placed, in which case it is kept whole and marked as a conflict. Rounded dedupe keys
 * and small parameter readers support these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.RenderEngineV2.VideoStory.Transitions;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

internal static partial class SceneDirectorPlanOverlayService
{
    /// <summary>
    /// Only marks a user-placed segment that overlaps a clean zone; it never trims or drops it.
    /// Only the first overlapping zone in list order is recorded.
    /// </summary>
    private static void StampUserCleanZoneConflictIfNeeded(
        VideoStoryEffectSegment segment,
        IReadOnlyList<TransitionCleanZone> cleanZones,
        Guid eventId)
    {
        if (segment is null || cleanZones is null || cleanZones.Count == 0)
        {
            return;
        }

        // When no zone overlaps, FirstOrDefault yields the default zone, whose start equals its
        // end, so the guard below handles both the no-match case and zero-width or inverted zones.
        var cleanZone = cleanZones.FirstOrDefault(zone => segment.Overlaps(zone.StartSeconds, zone.EndSeconds));
        if (cleanZone.EndSeconds <= cleanZone.StartSeconds)
        {
            return;
        }

        // A missing dictionary is created case-insensitive, so readers of these keys match
        // regardless of casing.
        segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        segment.EffectParams["sceneDirectorTransitionCleanZoneConflict"] = 1.0;
        segment.EffectParams["sceneDirectorTransitionCleanZoneUserPreserved"] = 1.0;
        segment.EffectParams["sceneDirectorTransitionCleanZoneStart"] = cleanZone.StartSeconds;
        segment.EffectParams["sceneDirectorTransitionCleanZoneEnd"] = cleanZone.EndSeconds;

        // Each layer gets the same four stamps, so the flags can be read from a layer on its own
        // as well as from the segment.
        if (segment.EffectLayers is not null)
        {
            foreach (var layer in segment.EffectLayers)
            {
                layer.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                layer.EffectParams["sceneDirectorTransitionCleanZoneConflict"] = 1.0;
                layer.EffectParams["sceneDirectorTransitionCleanZoneUserPreserved"] = 1.0;
                layer.EffectParams["sceneDirectorTransitionCleanZoneStart"] = cleanZone.StartSeconds;
                layer.EffectParams["sceneDirectorTransitionCleanZoneEnd"] = cleanZone.EndSeconds;
            }
        }

        Log.Warning(
            "[SD_USER_EFFECT_CLEAN_ZONE_PRESERVED] EventId={EventId} Segment={SegmentId} Effect={Effect} Window={Start:F3}->{End:F3} Zone={ZoneStart:F3}->{ZoneEnd:F3} Transition={TransitionId} Reason=UserDecisionIsFinal_NoSilentTrim",
            eventId,
            segment.Id ?? "<none>",
            segment.EffectId ?? "<none>",
            segment.StartSeconds,
            segment.EndSeconds,
            cleanZone.StartSeconds,
            cleanZone.EndSeconds,
            cleanZone.TransitionEventId);
    }

    /// <summary>
    /// Writes to output either the segment unchanged, nothing, or one or two clipped copies that
    /// lie outside the zone. removed goes up once per dropped segment, and trimmed goes up once per
    /// fragment, so a single split can add 2.
    /// </summary>
    private static void AddFragmentsOutsideZone(
        VideoStoryEffectSegment segment,
        TransitionCleanZone zone,
        List<VideoStoryEffectSegment> output,
        ref int removed,
        ref int trimmed)
    {
        if (!segment.Overlaps(zone.StartSeconds, zone.EndSeconds))
        {
            output.Add(segment);
            return;
        }

        // Example: segment 2.0–5.0 and zone 3.0–4.0 give a before part of 2.0–3.0 and an after
        // part of 4.0–5.0. For a segment of 3.5–5.0, the before length is 3.0 − 3.5 = −0.5, so
        // that side can never be kept.
        var beforeStart = segment.StartSeconds;
        var beforeEnd = Math.Min(segment.EndSeconds, zone.StartSeconds);
        var afterStart = Math.Max(segment.StartSeconds, zone.EndSeconds);
        var afterEnd = segment.EndSeconds;
        // A side survives only if its length reaches TransitionCleanZoneMinimumLocalEffectSeconds.
        // Slivers and negative lengths are dropped.
        var keepBefore = beforeEnd - beforeStart >= TransitionCleanZoneMinimumLocalEffectSeconds;
        var keepAfter = afterEnd - afterStart >= TransitionCleanZoneMinimumLocalEffectSeconds;

        if (!keepBefore && !keepAfter)
        {
            removed++;
            Log.Debug(
                "[SD_TRANSITION_CLEAN_ZONE_LOCAL_REMOVED] Segment={SegmentId} Effect={Effect} Window={Start:F3}->{End:F3} Zone={ZoneStart:F3}->{ZoneEnd:F3} Transition={TransitionId} Reason=FullyInsideTransitionCleanZone",
                segment.Id ?? "<none>",
                segment.EffectId ?? "<none>",
                segment.StartSeconds,
                segment.EndSeconds,
                zone.StartSeconds,
                zone.EndSeconds,
                zone.TransitionEventId);
            return;
        }

        if (keepBefore)
        {
            // CloneClipped yields a new segment, so the original is never placed in output once it
            // overlaps the zone. Each fragment then gets a fresh id built from the source id and
            // the transition.
            var before = segment.CloneClipped(beforeStart, beforeEnd);
            before.Id = BuildCleanZoneFragmentId(segment.Id, "before", zone.TransitionEventId);
            StampCleanZoneTrim(before, zone);
            output.Add(before);
            trimmed++;
        }

        if (keepAfter)
        {
            var after = segment.CloneClipped(afterStart, afterEnd);
            after.Id = BuildCleanZoneFragmentId(segment.Id, "after", zone.TransitionEventId);
            StampCleanZoneTrim(after, zone);
            output.Add(after);
            trimmed++;
        }

        // Logged for a one-sided split as well as a two-sided one. The Before and After flags tell
        // which fragments were kept.
        Log.Debug(
            "[SD_TRANSITION_CLEAN_ZONE_LOCAL_SPLIT] Segment={SegmentId} Effect={Effect} Window={Start:F3}->{End:F3} Zone={ZoneStart:F3}->{ZoneEnd:F3} Transition={TransitionId} Before={HasBefore} After={HasAfter} Reason=KeepBothValidFragmentsForEditableTimelineAndFinalParity",
            segment.Id ?? "<none>",
            segment.EffectId ?? "<none>",
            segment.StartSeconds,
            segment.EndSeconds,
            zone.StartSeconds,
            zone.EndSeconds,
            zone.TransitionEventId,
            keepBefore,
            keepAfter);
    }

    /// <summary>
    /// A segment counts as a local visual only if it is not a transition by role or by catalog id.
    /// It must then carry a sceneDirectorApplied flag of at least 0.5, or have an effect id that
    /// contains "SD.Local" in any casing.
    /// </summary>
    private static bool IsSceneDirectorLocalVisual(VideoStoryEffectSegment segment)
    {
        if (segment is null)
        {
            return false;
        }

        if (segment.Role == VideoStoryEffectRole.Transition || VideoStoryEffectCatalog.IsTransition(segment.EffectId))
        {
            return false;
        }

        if (segment.EffectParams is not null &&
            segment.EffectParams.TryGetValue("sceneDirectorApplied", out var applied) &&
            applied >= 0.5)
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(segment.EffectId) &&
               segment.EffectId.IndexOf("SD.Local", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Builds the identity of a prepared segment from its effect, canonical phase pair, times
    /// rounded to two decimals, target and the event's CreatorRecipeKey. Segments whose start times
    /// round the same, such as 1.234 and 1.2349 (both 1.23), therefore collide.
    /// </summary>
    private static string BuildPreparedDedupeKey(SceneDirectorEventBase sceneEvent, VideoStoryEffectSegment segment)
    {
        var effectId = segment.EffectId ?? string.Empty;
        var primaryPhaseKey = CanonicalizePhaseKey(segment.PrimaryPhaseKey);
        var secondaryPhaseKey = CanonicalizePhaseKey(segment.SecondaryPhaseKey);
        // Math.Round defaults to round-half-to-even, so an exact 1.125 becomes 1.12 rather than
        // 1.13.
        var start = Math.Round(segment.StartSeconds, 2);
        var end = Math.Round(segment.EndSeconds, 2);
        var targetKey = ResolvePreparedTargetKey(sceneEvent, segment);
        // A missing CreatorRecipeKey becomes an empty trailing field rather than a missing one, so
        // the key always has the same number of separators.
        var creatorRecipeKey = sceneEvent.ProjectionStringMetadata.TryGetValue("CreatorRecipeKey", out var recipeKey) ? recipeKey : string.Empty;
        return $"{effectId}|{primaryPhaseKey}>{secondaryPhaseKey}|{start:0.00}|{end:0.00}|{targetKey}|{creatorRecipeKey}";
    }

    /// <summary>
    /// Prefers the event's ownership target, written with prefix T: and five rounded values.
    /// Otherwise it uses segment parameters, written with prefix P: and three values. If neither
    /// exists it returns "none". The prefixes keep the two sources from producing equal strings.
    /// </summary>
    private static string ResolvePreparedTargetKey(SceneDirectorEventBase sceneEvent, VideoStoryEffectSegment segment)
    {
        var target = SceneDirectorOwnershipRules.GetTarget(sceneEvent);
        if (target is not null)
        {
            return $"T:{Math.Round(target.XNorm, 2):0.00},{Math.Round(target.YNorm, 2):0.00},{Math.Round(target.RadiusNorm, 2):0.00},{Math.Round(target.WidthNorm, 2):0.00},{Math.Round(target.HeightNorm, 2):0.00}";
        }

        if (segment.EffectParams is not null)
        {
            // A sceneDirector-prefixed key wins over the plain key, and 0.0 is used when both are
            // absent or not finite. The inner fallback is computed first in every case.
            var targetX = ReadParam(segment.EffectParams, "sceneDirectorTargetX", ReadParam(segment.EffectParams, "targetX", 0.0));
            var targetY = ReadParam(segment.EffectParams, "sceneDirectorTargetY", ReadParam(segment.EffectParams, "targetY", 0.0));
            var radius = ReadParam(segment.EffectParams, "sceneDirectorTargetRadius", ReadParam(segment.EffectParams, "radius", 0.0));
            return $"P:{Math.Round(targetX, 2):0.00},{Math.Round(targetY, 2):0.00},{Math.Round(radius, 2):0.00}";
        }

        return "none";
    }

    /// <summary>
    /// Marks a clipped fragment as trimmed and records the zone window on it and on every layer.
    /// Dictionaries are created when missing.
    /// </summary>
    private static void StampCleanZoneTrim(VideoStoryEffectSegment segment, TransitionCleanZone zone)
    {
        segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        segment.EffectParams["sceneDirectorTransitionCleanZoneTrimmed"] = 1.0;
        segment.EffectParams["sceneDirectorTransitionCleanZoneStart"] = zone.StartSeconds;
        segment.EffectParams["sceneDirectorTransitionCleanZoneEnd"] = zone.EndSeconds;

        if (segment.EffectLayers is null)
        {
            return;
        }

        foreach (var layer in segment.EffectLayers)
        {
            layer.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            layer.EffectParams["sceneDirectorTransitionCleanZoneTrimmed"] = 1.0;
            layer.EffectParams["sceneDirectorTransitionCleanZoneStart"] = zone.StartSeconds;
            layer.EffectParams["sceneDirectorTransitionCleanZoneEnd"] = zone.EndSeconds;
        }
    }

    /// <summary>
    /// Example: id "seg7" with suffix "before" gives "seg7-cz-before-" plus 32 hex digits of the
    /// transition id. A blank id is replaced by a new random Guid, so that fragment id differs on
    /// every run.
    /// </summary>
    private static string BuildCleanZoneFragmentId(string? segmentId, string suffix, Guid transitionEventId)
    {
        var clean = string.IsNullOrWhiteSpace(segmentId) ? Guid.NewGuid().ToString("N") : segmentId.Trim();
        return $"{clean}-cz-{suffix}-{transitionEventId:N}";
    }

    /// <summary>
    /// A NaN or infinite stored value is treated as absent and replaced by the fallback. The
    /// dictionary itself must not be null here, unlike in ReadFinite.
    /// </summary>
    private static double ReadParam(IReadOnlyDictionary<string, double> values, string key, double fallback)
    {
        return values.TryGetValue(key, out var value) && double.IsFinite(value) ? value : fallback;
    }

    /// <summary>
    /// Makes the transition segment a self-contained corridor. Its layers are replaced with an
    /// empty list, override and window protection are set, and flags, timing values, reveal
    /// parameters and the built spec are written into its parameters and string metadata.
    /// </summary>
    private static void ConfigureProfessionalTransitionSegment(
        VideoStoryEffectSegment segment,
        SceneDirectorTransitionEvent transitionEvent,
        SceneDirectorTransitionRoute route)
    {
        if (segment is null || transitionEvent is null)
        {
            return;
        }

        segment.EffectLayers = new List<VideoStoryEffectLayer>();
        segment.ProtectTransitionWindow = true;
        segment.AllowClipOverride = false;
        segment.ExecutorSummary = AppendToken(segment.ExecutorSummary, "AtomicTransitionCleanCorridor");
        segment.PhaseExplainabilitySummary = AppendToken(segment.PhaseExplainabilitySummary, "TransitionProgressSingleTruth");
        segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var values = segment.EffectParams;
        // Duration is floored at 0.18 s. Example: segment 10.0–10.4 gives duration 0.4 and a
        // default boundary of 10.2. Segment 10.0–10.1 gives duration 0.18 and a boundary of 10.09,
        // which lies past the segment's end.
        var duration = Math.Max(0.18d, segment.EndSeconds - segment.StartSeconds);
        var boundaryTime = ReadFinite(values, "TransitionBoundaryTimeSeconds", segment.StartSeconds + (duration * 0.5d));

        // Transition is the only thing allowed to draw over its own boundary.
        values["sceneDirectorTransitionAtomicClean"] = 1.0;
        values["sceneDirectorTransitionNoLocalStack"] = 1.0;
        values["sceneDirectorTransitionCleanCorridor"] = 1.0;
        values["sceneDirectorTransitionPayloadForbidden"] = 1.0;
        values["sceneDirectorTransitionPhaseStable"] = 1.0;
        values["sceneDirectorTransitionSingleProgressTruth"] = 1.0;
        values["sceneDirectorTransitionBoundaryTimeSeconds"] = boundaryTime;
        values["sceneDirectorTransitionGlobalStartSeconds"] = segment.StartSeconds;
        values["sceneDirectorTransitionGlobalEndSeconds"] = segment.EndSeconds;
        values["sceneDirectorTransitionGlobalDurationSeconds"] = duration;
        values["sceneDirectorTransitionCleanPaddingBefore"] = TransitionCleanZonePaddingBeforeSeconds;
        values["sceneDirectorTransitionCleanPaddingAfter"] = TransitionCleanZonePaddingAfterSeconds;
        // Once a route or an earlier pass has set the snapped flag, it stays set. An unsnapped
        // route keeps any finite value already stored, defaulting to 0.
        values["sceneDirectorTransitionSnapped"] = route.WasSnapped ? 1.0d : ReadFinite(values, "sceneDirectorTransitionSnapped", 0.0d);

        // Ultra-fast B reveal: keep a barely-perceivable delay, then expose B early in the corridor.
        values["targetRevealDelay"] = Math.Min(ReadFinite(values, "targetRevealDelay", ReadFinite(values, "ParamO", 0.06d)), 0.10d);
        // The reveal delay comes from targetRevealDelay, then ParamO, then 0.06, and is capped at
        // 0.10. It is mirrored into ParamO so both keys agree. A stored value of 0.2 becomes 0.10.
        values["ParamO"] = values["targetRevealDelay"];
        // Gamma uses the same lookup chain with ParamP and a default of 1.05, clamped to
        // 0.75–1.35. For example, 1.6 becomes 1.35 and is mirrored into ParamP.
        values["targetRevealGamma"] = Math.Clamp(ReadFinite(values, "targetRevealGamma", ReadFinite(values, "ParamP", 1.05d)), 0.75d, 1.35d);
        values["ParamP"] = values["targetRevealGamma"];
        values["transitionDominanceClamp"] = 1.0;
        values["transitionHardCommitLock"] = 1.0;
        values["stageCommitLock"] = 1.0;

        // The spec is built from the final effect id and window. It is applied after the fixed
        // values above, so if it writes any of the same keys, its values are the ones kept.
        var transitionSpec = SceneDirectorFirstClassTransitionSpecBuilder.Build(
            transitionEvent,
            segment.EffectId,
            segment.StartSeconds,
            segment.EndSeconds);
        transitionSpec.ApplyTo(values, preview: false);
        segment.StringMetadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var metadata = segment.StringMetadata;
        metadata["SceneDirectorTransitionAtomicClean"] = "true";
        metadata["SceneDirectorTransitionNoLocalStack"] = "true";
        metadata["SceneDirectorTransitionProgressTruth"] = "GlobalTransitionRange";
        metadata["SceneDirectorTransitionPrimaryPhase"] = route.PrimaryPhaseKey ?? string.Empty;
        metadata["SceneDirectorTransitionSecondaryPhase"] = route.SecondaryPhaseKey ?? string.Empty;
        metadata["SceneDirectorTransitionSnapReason"] = route.SnapReason ?? string.Empty;
        metadata["SceneDirectorFinalProofStage"] = "TransitionAtomicCleanPayload";
        transitionSpec.ApplyMetadata(metadata);

        Log.Information(
            "[SD_TRANSITION_ATOMIC_CLEAN_READY] EventId={EventId} Effect={EffectId} Start={Start:F3}s End={End:F3}s Primary={Primary} Secondary={Secondary} Snapped={Snapped} Layers={Layers} Reason=TransitionOwnsCleanCorridorNoLocalPayload",
            transitionEvent.EventId,
            segment.EffectId ?? "<none>",
            segment.StartSeconds,
            segment.EndSeconds,
            segment.PrimaryPhaseKey ?? "<none>",
            segment.SecondaryPhaseKey ?? "<none>",
            route.WasSnapped,
            segment.EffectLayers?.Count ?? 0);
        Log.Information(
            "[FIRST_CLASS_TRANSITION_SPEC_READY] EventId={EventId} Effect={EffectId} Family={Family} SpecHash={SpecHash} Duration={Duration:F3}s Direction=({DirectionX:F3},{DirectionY:F3}) Anchor=({AnchorX:F3},{AnchorY:F3}) Target=({TargetX:F3},{TargetY:F3}) MotionBlur={MotionBlur:F3} SeamSoftness={SeamSoftness:F3} LumaMatch={LumaMatch:F3} CommitLock={CommitLock:F3} PreviewParity={PreviewParity:F1}",
            transitionEvent.EventId,
            segment.EffectId ?? "<none>",
            transitionSpec.FamilyToken,
            transitionSpec.SpecHash,
            transitionSpec.DurationSeconds,
            transitionSpec.DirectionX,
            transitionSpec.DirectionY,
            transitionSpec.AnchorX,
            transitionSpec.AnchorY,
            transitionSpec.TargetX,
            transitionSpec.TargetY,
            transitionSpec.MotionBlurStrength,
            transitionSpec.SeamSoftness,
            transitionSpec.LumaMatchStrength,
            transitionSpec.CommitLockStrength,
            transitionSpec.PreviewParity);
    }

    /// <summary>
    /// Appends a token to a summary with "; " between them, at most once. The presence check is a
    /// case-insensitive substring test, so a token already contained inside a longer existing token
    /// is not added again. A blank token leaves the value unchanged, with null turned into an empty
    /// string.
    /// </summary>
    private static string AppendToken(string? value, string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return value ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return token;
        }

        return value.IndexOf(token, StringComparison.OrdinalIgnoreCase) < 0
            ? value + "; " + token
            : value;
    }

    /// <summary>
    /// Same finite-value lookup as ReadParam, but a null dictionary simply yields the fallback.
    /// </summary>
    private static double ReadFinite(IReadOnlyDictionary<string, double>? values, string key, double fallback)
    {
        return values is not null && values.TryGetValue(key, out var value) && double.IsFinite(value)
            ? value
            : fallback;
    }

    /// <summary>
    /// Resolution order matters: stored boundary keys on the event win, and a structural boundary
    /// overlapping the window comes next. Neither path marks the route as snapped. Only when both
    /// fail is a warning logged and a route with empty phase keys returned.
    /// </summary>
    private static SceneDirectorTransitionRoute ResolveTransitionRoute(
        VideoStoryEffectPlan plan,
        SceneDirectorTransitionEvent transitionEvent,
        double start,
        double end)
    {
        // Stored keys are used only when both are non-blank after canonicalizing and differ from
        // each other. Otherwise the method falls through to the structural lookup. The event's own
        // start and end are kept unchanged.
        if (transitionEvent.TryGetBoundaryPhaseKeys(out var boundaryPrimaryPhaseKey, out var boundarySecondaryPhaseKey))
        {
            boundaryPrimaryPhaseKey = CanonicalizePhaseKey(boundaryPrimaryPhaseKey);
            boundarySecondaryPhaseKey = CanonicalizePhaseKey(boundarySecondaryPhaseKey);
            if (!string.IsNullOrWhiteSpace(boundaryPrimaryPhaseKey) &&
                !string.IsNullOrWhiteSpace(boundarySecondaryPhaseKey) &&
                !PhaseKeyEquals(boundaryPrimaryPhaseKey, boundarySecondaryPhaseKey))
            {
                Log.Debug(
                    "[SD_TRANSITION_ROUTE_BOUNDARY_BINDING] EventId={EventId} Primary={Primary} Secondary={Secondary} Start={Start:F3}s End={End:F3}s Reason=StoredBoundaryTokensAreTruth",
                    transitionEvent.EventId,
                    boundaryPrimaryPhaseKey,
                    boundarySecondaryPhaseKey,
                    start,
                    end);
                return new SceneDirectorTransitionRoute(
                    ResolvePhase(plan, start, end, transition: true),
                    boundaryPrimaryPhaseKey,
                    boundarySecondaryPhaseKey,
                    start,
                    end,
                    false,
                    "StoredBoundaryBinding");
            }
        }

        // A true result guarantees a non-null boundary with valid, distinct phase keys.
        if (TryResolveBoundarySegmentFromStructure(plan, start, end, out var exactWindowBoundary))
        {
            return BuildTransitionRouteFromBoundary(
                plan,
                transitionEvent,
                exactWindowBoundary,
                start,
                end,
                false,
                "ExactBoundaryWindow");
        }

        Log.Warning(
            "[SCENE_DIRECTOR_TRANSITION_BOUNDARY_MISSING] EventId={EventId} Start={Start:F3}s End={End:F3}s Action=SkipTransitionSegment Reason=NoStoredBoundaryBinding",
            transitionEvent.EventId,
            start,
            end);
        // The phase is still computed from the window, so callers get a usable scene phase even
        // without phase keys. The reason string names the missing binding.
        return new SceneDirectorTransitionRoute(
            ResolvePhase(plan, start, end, transition: true),
            string.Empty,
            string.Empty,
            start,
            end,
            false,
            "NoStoredBoundaryBinding");
    }

    /// <summary>
    /// Adopts the boundary segment's window and canonical keys in place of the original window. The
    /// original window matters only when the boundary's end is not after its start.
    /// </summary>
    private static SceneDirectorTransitionRoute BuildTransitionRouteFromBoundary(
        VideoStoryEffectPlan plan,
        SceneDirectorTransitionEvent transitionEvent,
        VideoStoryEffectSegment boundary,
        double originalStart,
        double originalEnd,
        bool wasSnapped,
        string snapReason)
    {
        var primaryPhaseKey = CanonicalizePhaseKey(boundary.PrimaryPhaseKey);
        var secondaryPhaseKey = CanonicalizePhaseKey(boundary.SecondaryPhaseKey);
        var start = boundary.StartSeconds;
        var end = boundary.EndSeconds;
        // Example: boundary 5.0–5.0 with original 4.9–5.3 gives start 5.0 and end 5.4. A boundary
        // starting below zero is moved to 0 before the original duration, floored at 0.18 s, is
        // added.
        if (end <= start)
        {
            var duration = Math.Max(0.18, originalEnd - originalStart);
            start = Math.Max(0d, boundary.StartSeconds);
            end = start + duration;
        }

        if (wasSnapped)
        {
            Log.Debug(
                "[SD_TRANSITION_SNAPPED_TO_HOOK_BOUNDARY] EventId={EventId} Primary={Primary} Secondary={Secondary} OldStart={OldStart:F3}s OldEnd={OldEnd:F3}s NewStart={NewStart:F3}s NewEnd={NewEnd:F3}s Reason={Reason}",
                transitionEvent.EventId,
                primaryPhaseKey,
                secondaryPhaseKey,
                originalStart,
                originalEnd,
                start,
                end,
                snapReason ?? string.Empty);
        }

        // The phase is resolved from the adopted window, not the original one.
        return new SceneDirectorTransitionRoute(
            ResolvePhase(plan, start, end, transition: true),
            primaryPhaseKey,
            secondaryPhaseKey,
            start,
            end,
            wasSnapped,
            snapReason ?? string.Empty);
    }

    /// <summary>
    /// Priority order: an explicit id in the VS|Transition.SD. family is returned as is. Any other
    /// catalog transition id is promoted through the plan builder. Ids that are neither fall
    /// through to keyword matching, where the id itself is one of the hint sources.
    /// </summary>
    private static string ResolveTransitionEffectId(
        VideoStoryEffectPlan plan,
        SceneDirectorTransitionEvent transitionEvent,
        string? secondaryPhaseKey)
    {
        var fallback = string.Equals(secondaryPhaseKey, "End", StringComparison.OrdinalIgnoreCase)
            ? "VS|Transition.CineThreeStageGate"
            : "VS|Transition.CineThreeStageGate";

        if (!string.IsNullOrWhiteSpace(transitionEvent.TransitionEffectId))
        {
            if (transitionEvent.TransitionEffectId.StartsWith("VS|Transition.SD.", StringComparison.OrdinalIgnoreCase))
            {
                return transitionEvent.TransitionEffectId;
            }

            if (VideoStoryEffectCatalog.IsTransition(transitionEvent.TransitionEffectId))
            {
                return VideoStoryEffectPlanBuilder.PromoteStandardTransitionEffect(transitionEvent.TransitionEffectId, fallback);
            }
        }

        // The hint text combines the effect id, label, notes, directional hint and gesture tokens.
        // Gesture values are skipped when there is no gesture.
        var hintProbe = BuildEffectHintToken(
            transitionEvent.TransitionEffectId,
            transitionEvent.Label,
            transitionEvent.Notes,
            transitionEvent.DirectionalHint,
            transitionEvent.Gesture?.GestureToken,
            transitionEvent.Gesture?.StyleToken);

        // Tear-like words are checked first, so a hint such as "diagonal push" selects
        // DiagonalTear and not ForwardPush.
        if (hintProbe.Contains("tear") || hintProbe.Contains("crack") || hintProbe.Contains("rip") || hintProbe.Contains("diagonal") || hintProbe.Contains("slash"))
        {
            return "VS|Transition.SD.DiagonalTear";
        }

        // Contains is an ordinal substring test, so short words like "up" and "right" also match
        // inside longer words such as "setup" or "bright".
        if (hintProbe.Contains("sweep") || hintProbe.Contains("push") || hintProbe.Contains("slide") || hintProbe.Contains("forward") || hintProbe.Contains("up") || hintProbe.Contains("down") || hintProbe.Contains("left") || hintProbe.Contains("right"))
        {
            return "VS|Transition.SD.ForwardPush";
        }

        return "VS|Transition.SD.Gate";
    }

    /// <summary>
    /// Beat times fall back to fractions of the total length. Example with a total of 10 s: beat2 =
    /// max(0.8, 4.2) = 4.2 and beat3 = max(5.0, 7.8) = 7.8.
    /// </summary>
    private static VideoStoryScenePhase ResolvePhase(VideoStoryEffectPlan plan, double start, double end, bool transition)
    {
        var beat2 = plan.Beat2Seconds ?? Math.Max(0.8, plan.TotalDurationSeconds * 0.42);
        var beat3 = plan.Beat3Seconds ?? Math.Max(beat2 + 0.8, plan.TotalDurationSeconds * 0.78);

        // A transition ignores end and is routed by start alone. With beat3 = 7.8, a start below
        // 7.65 gives RevealToB, and 7.65 or later gives RevealToC.
        if (transition)
        {
            return start < beat3 - 0.15
                ? VideoStoryScenePhase.RevealToB
                : VideoStoryScenePhase.RevealToC;
        }

        // With beat2 = 4.2, a segment ending by 4.2 is PreHook if it starts by max(0.35, 1.47) =
        // 1.47, and SceneA otherwise.
        if (end <= beat2)
        {
            return start <= Math.Max(0.35, beat2 * 0.35)
                ? VideoStoryScenePhase.PreHook
                : VideoStoryScenePhase.SceneA;
        }
        // Only a segment that straddles a beat is a reveal. One starting exactly at beat2 falls
        // through to SceneB or later.
        if (start < beat2 && end > beat2)
        {
            return VideoStoryScenePhase.RevealToB;
        }

        if (end <= beat3)
        {
            return VideoStoryScenePhase.SceneB;
        }

        if (start < beat3 && end > beat3)
        {
            return VideoStoryScenePhase.RevealToC;
        }

        return VideoStoryScenePhase.Payoff;
    }

    /// <summary>
    /// Returns an empty string when no active phase is found, while the secondary resolver returns
    /// null. Callers see different empty values from the two.
    /// </summary>
    private static string ResolvePrimaryPhaseKey(VideoStoryEffectPlan plan, double start)
    {
        return TryResolveActivePhaseKeyFromStructure(plan, start, out var phaseKey)
            ? phaseKey
            : string.Empty;
    }

    private static string? ResolveSecondaryPhaseKey(VideoStoryEffectPlan plan, double start)
    {
        return TryResolveNextPhaseKeyFromStructure(plan, start, out var phaseKey)
            ? phaseKey
            : null;
    }

    /// <summary>
    /// Considers only non-null base boundary carriers overlapping the window and ranks them by
    /// window distance, then by earliest start. Validity is checked on the single top candidate, so
    /// an invalid nearest carrier makes the result false rather than falling through to the next
    /// one. The out value keeps that candidate even when false is returned.
    /// </summary>
    private static bool TryResolveBoundarySegmentFromStructure(
        VideoStoryEffectPlan plan,
        double start,
        double end,
        out VideoStoryEffectSegment? boundary)
    {
        boundary = null;
        if (plan is null)
        {
            return false;
        }

        boundary = plan.Segments
            .Where(static x => x is not null)
            .Where(IsBaseBoundaryCarrier)
            .Where(x => x.Overlaps(start, end))
            .OrderBy(x => ResolveBoundaryWindowDistanceSeconds(x, start, end))
            .ThenBy(x => x.StartSeconds)
            .FirstOrDefault();

        return IsValidBoundaryCarrier(boundary);
    }

    /// <summary>
    /// Looks up the earliest boundary carrier whose stored phase pair matches the given keys. Blank
    /// or equal keys return false without scanning the plan.
    /// </summary>
    private static bool TryResolveStoredBoundarySegmentFromStructure(
        VideoStoryEffectPlan plan,
        string? primaryPhaseKey,
        string? secondaryPhaseKey,
        out VideoStoryEffectSegment? boundary)
    {
        boundary = null;
        if (plan is null)
        {
            return false;
        }

        primaryPhaseKey = CanonicalizePhaseKey(primaryPhaseKey);
        secondaryPhaseKey = CanonicalizePhaseKey(secondaryPhaseKey);
        if (string.IsNullOrWhiteSpace(primaryPhaseKey) ||
            string.IsNullOrWhiteSpace(secondaryPhaseKey) ||
            PhaseKeyEquals(primaryPhaseKey, secondaryPhaseKey))
        {
            return false;
        }

        boundary = plan.Segments
            .Where(static x => x is not null)
            .Where(IsBaseBoundaryCarrier)
            .Where(x =>
                PhaseKeyEquals(x.PrimaryPhaseKey, primaryPhaseKey) &&
                PhaseKeyEquals(x.SecondaryPhaseKey, secondaryPhaseKey))
            .OrderBy(x => x.StartSeconds)
            .FirstOrDefault();

        return IsValidBoundaryCarrier(boundary);
    }

    /// <summary>
    /// Same ranking as the exact-window lookup, but with no overlap filter, so any carrier in the
    /// plan can be chosen however far it lies from the window.
    /// </summary>
    private static bool TryResolveNearestBoundarySegmentFromStructure(
        VideoStoryEffectPlan plan,
        double start,
        double end,
        out VideoStoryEffectSegment? boundary)
    {
        boundary = null;
        if (plan is null)
        {
            return false;
        }

        boundary = plan.Segments
            .Where(static x => x is not null)
            .Where(IsBaseBoundaryCarrier)
            .OrderBy(x => ResolveBoundaryWindowDistanceSeconds(x, start, end))
            .ThenBy(x => x.StartSeconds)
            .FirstOrDefault();

        return IsValidBoundaryCarrier(boundary);
    }

    /// <summary>
    /// A usable carrier has two non-blank canonical phase keys that are not equal under
    /// PhaseKeyEquals. The same rule gates the stored-key path in ResolveTransitionRoute.
    /// </summary>
    private static bool IsValidBoundaryCarrier(VideoStoryEffectSegment? boundary)
    {
        if (boundary is null)
        {
            return false;
        }

        var primary = CanonicalizePhaseKey(boundary.PrimaryPhaseKey);
        var secondary = CanonicalizePhaseKey(boundary.SecondaryPhaseKey);
        return !string.IsNullOrWhiteSpace(primary)
               && !string.IsNullOrWhiteSpace(secondary)
               && !PhaseKeyEquals(primary, secondary);
    }
}
