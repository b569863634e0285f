/*
 * Turns scene director events into effect segments for a video story plan and removes existing
 * plan segments that those events displace. TryCreateSegment resolves a normalized time window,
 * then branches on the event type (transition, local effect or behavior) to build a segment. The
 * segment's numeric params come from BuildParams, and several stamping and audit helpers run on
 * the segment in a fixed order. Log lines go through a gate keyed by event, effect, window and
 * phase keys. RemoveConflicts and RemoveResidualHookOwnedSegments edit plan.Segments in place and
 * return how many entries they dropped, while phase keys are always compared in canonical form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.App.Features.SceneDirector;
using RalmeDor.App.Features.SceneDirector.Diagnostics;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

internal static partial class SceneDirectorPlanOverlayService
{
    /// <summary>
    /// Folds phase key spellings into one form so that different spellings compare equal. For
    /// example, " node:-3 " becomes "Node:0" because negative numbers clamp to 0, "Midpoint"
    /// becomes "Middle" and "Ending" becomes "End". Null or whitespace input gives an empty string,
    /// and any key matching no rule comes back trimmed but otherwise unchanged.
    /// </summary>
    private static string CanonicalizePhaseKey(string phaseKey)
    {
        if (string.IsNullOrWhiteSpace(phaseKey))
        {
            return string.Empty;
        }
        string trimmed = phaseKey.Trim();
        // Only a numeric suffix collapses here. "Node:x" fails the parse, matches none of the
        // later prefixes, and is returned trimmed as it is.
        if (trimmed.StartsWith("Node:", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(trimmed["Node:".Length..], out int n))
        {
            return $"Node:{Math.Max(0, n)}";
        }
        if (trimmed.StartsWith("Start", StringComparison.OrdinalIgnoreCase))
        {
            return "Start";
        }
        if (trimmed.StartsWith("Mid", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Middle", StringComparison.OrdinalIgnoreCase))
        {
            return "Middle";
        }
        if (trimmed.StartsWith("End", StringComparison.OrdinalIgnoreCase))
        {
            return "End";
        }
        return trimmed;
    }

    /// <summary>
    /// Both sides are canonicalized first, so "Mid" equals "middle". Two blank keys also count as
    /// equal, because each one becomes the empty string.
    /// </summary>
    private static bool PhaseKeyEquals(string left, string right)
        => string.Equals(
            CanonicalizePhaseKey(left),
            CanonicalizePhaseKey(right),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks plan segments whose time range overlaps the injected segment and that ShouldRemoveFor
    /// allows to be dropped. The list is materialized with ToList before anything is removed, so
    /// removal never happens while plan.Segments is being enumerated. Returns the number of
    /// segments removed.
    /// </summary>
    private static int RemoveConflicts(VideoStoryEffectPlan plan, SceneDirectorEventBase sourceEvent, VideoStoryEffectSegment injected, bool renderPlan)
    {
        var conflicts = plan.Segments
            .Where(x => x != null && x.Overlaps(injected.StartSeconds, injected.EndSeconds))
            .Where(x => ShouldRemoveFor(sourceEvent, x, renderPlan))
            .ToList();

        foreach (var conflict in conflicts)
        {
            plan.Segments.Remove(conflict);
        }

        return conflicts.Count;
    }

    /// <summary>
    /// Drops every non-null segment that is neither a scene director visual segment nor a
    /// structure-only carrier. Null entries and those two kinds stay in the plan. Returns the
    /// number of segments removed.
    /// </summary>
    private static int RemoveResidualHookOwnedSegments(VideoStoryEffectPlan plan)
    {
        var residuals = plan.Segments
            .Where(x => x != null)
            .Where(x => !IsSceneDirectorVisualSegment(x) && !IsStructureOnlyCarrier(x))
            .ToList();

        foreach (var residual in residuals)
        {
            plan.Segments.Remove(residual);
        }

        return residuals.Count;
    }

    /// <summary>
    /// A scene director visual segment is never removed. Outside a render plan, only
    /// transition-role segments are removed, and only when the source event is a transition. Inside
    /// a render plan, everything else is removed except structure-only carriers.
    /// </summary>
    private static bool ShouldRemoveFor(SceneDirectorEventBase sourceEvent, VideoStoryEffectSegment existing, bool renderPlan)
    {
        if (existing == null || IsSceneDirectorVisualSegment(existing))
        {
            return false;
        }

        if (!renderPlan)
        {
            return sourceEvent.Kind == SceneDirectorEventKind.Transition
                   && existing.Role == VideoStoryEffectRole.Transition;
        }

        if (IsStructureOnlyCarrier(existing))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns false with segment left null in four cases: the event is null or disabled, its
    /// window cannot be resolved, a transition has no distinct phase boundary, or the event is of a
    /// type not handled below.
    /// </summary>
    private static bool TryCreateSegment(
        VideoStoryEffectPlan plan,
        SceneDirectorEventBase e,
        out VideoStoryEffectSegment segment)
    {
        segment = null;
        if (e is null || !e.IsEnabled)
        {
            return false;
        }

        if (!TryResolveNormalizedWindow(e, out double start, out double end))
        {
            return false;
        }

        // The resolved route can replace the normalized window with a snapped one, so start and
        // end are reassigned before anything else reads them.
        if (e is SceneDirectorTransitionEvent transition)
        {
            SceneDirectorTransitionRoute route = ResolveTransitionRoute(plan, transition, start, end);
            start = route.StartSeconds;
            end = route.EndSeconds;

            // A transition needs two non-blank phase keys that differ after canonicalization. For
            // example, "Mid" and "Middle" are the same key, so such an event is skipped and logged
            // at both warning and error level.
            if (string.IsNullOrWhiteSpace(route.PrimaryPhaseKey)
                || string.IsNullOrWhiteSpace(route.SecondaryPhaseKey)
                || PhaseKeyEquals(route.PrimaryPhaseKey, route.SecondaryPhaseKey))
            {
                Log.Warning(
                    "[SCENE_DIRECTOR_TRANSITION_SKIPPED_NO_STRUCTURE_BOUNDARY] " +
                    "EventId={EventId} Effect={EffectId} Start={Start:F3}s End={End:F3}s " +
                    "Reason=CarrierReadOnlyBridgeRequiresHookBoundary",
                    transition.EventId,
                    transition.TransitionEffectId ?? "<none>",
                    start,
                    end);
                Log.Error(
                    "[SD_TRANSITION_RENDER_MISSING] " +
                    "EventId={EventId} Effect={EffectId} Start={Start:F3}s End={End:F3}s Reason=NoHookBoundary",
                    transition.EventId,
                    transition.TransitionEffectId ?? "<none>",
                    start,
                    end);
                return false;
            }

            segment = new VideoStoryEffectSegment
            {
                Id = e.EventId.ToString("N"),
                Role = VideoStoryEffectRole.Transition,
                Phase = route.Phase,
                Ownership = VideoStoryEffectOwnership.ClipOverride,
                StartSeconds = start,
                EndSeconds = end,
                EffectId = ResolveTransitionEffectId(plan, transition, route.SecondaryPhaseKey),
                FadeOutSeconds = transition.FadeOutSeconds > 0.01 ? transition.FadeOutSeconds : 0.180d,
                PrimaryPhaseKey = route.PrimaryPhaseKey,
                SecondaryPhaseKey = route.SecondaryPhaseKey,
                AllowClipOverride = false,
                ProtectTransitionWindow = true,
                ExecutorSummary = "SceneDirectorProjection",
                TransitionPurposeSummary = transition.Label ?? "Scene Director transition override",
                PhaseExplainabilitySummary = BuildExplainability(e, "Transition")
            };

            // The params dictionary must exist before the stamping calls that receive
            // segment.EffectParams. The snap flag and snap reason hash are written after
            // StampRenderLayer, so they override any value that call left under the same keys.
            segment.EffectParams = BuildParams(e, transition.Intensity, transition.DirectionalHint, null, start, end);
            StampSceneDirectorRenderStringMetadata(segment, e, "Transition");
            SceneDirectorFinalAuthorityContract.StampRenderLayer(e, null, segment.EffectParams, segment.StringMetadata, start, end, segment.EffectId);
            segment.EffectParams["sceneDirectorTransitionSnapped"] = route.WasSnapped ? 1d : 0d;
            segment.EffectParams["sceneDirectorTransitionSnapReasonHash"] = StableOrdinalIgnoreCaseHash(route.SnapReason);
            LogAuthorityPlanSnapshot(e, segment, "Transition");
            SceneDirectorEffectParityAudit.StampRenderParams(segment, e, "Transition", transition.TransitionEffectId ?? transition.DirectionalHint ?? transition.Gesture?.GestureToken);
            // This runs between the parity stamp and the parity log, so the logged segment
            // reflects the professional transition configuration.
            ConfigureProfessionalTransitionSegment(segment, transition, route);
            SceneDirectorEffectParityAudit.LogRenderSegment(e, segment, "Transition", transition.TransitionEffectId ?? transition.DirectionalHint ?? transition.Gesture?.GestureToken);
            // The gate key combines the event id, the effect, the window at millisecond precision
            // and both phase keys. Identical keys within 45 s are suppressed, and when a line does
            // get through, the count of suppressed repeats is summarized first.
            var logWindow = TimeSpan.FromSeconds(45);
            string key = $"{e.EventId:D}|{segment.EffectId}|{segment.StartSeconds:0.000}|{segment.EndSeconds:0.000}|{segment.PrimaryPhaseKey}|{segment.SecondaryPhaseKey}";
            if (SceneDirectorLogGate.ShouldLog("SD_TRANSITION_RENDER_MATERIALIZED", key, logWindow, out int suppressed))
            {
                SceneDirectorLogGate.WriteSuppressedSummary(Log, "SD_TRANSITION_RENDER_MATERIALIZED", key, suppressed, logWindow);
                Log.Debug(
                    "[SD_TRANSITION_RENDER_MATERIALIZED] " +
                    "EventId={EventId} Effect={EffectId} Start={Start:F3}s End={End:F3}s " +
                    "Primary={PrimaryPhase} Secondary={SecondaryPhase} Boundary={Boundary} " +
                    "Snapped={Snapped} SnapReason={SnapReason} Direction={Direction}",
                    e.EventId,
                    segment.EffectId ?? "<none>",
                    segment.StartSeconds,
                    segment.EndSeconds,
                    segment.PrimaryPhaseKey ?? "<none>",
                    segment.SecondaryPhaseKey ?? "<none>",
                    segment.PrimaryPhaseKey + "->" + segment.SecondaryPhaseKey,
                    route.WasSnapped,
                    route.SnapReason ?? string.Empty,
                    transition.DirectionalHint ?? transition.Gesture?.GestureToken ?? "<none>");
            }
            return true;
        }

        // Unlike a transition, a local effect keeps its normalized window unchanged. Its phase
        // keys are resolved from the start time alone, and it uses a fixed 0.42 s fade-out.
        if (e is SceneDirectorLocalEffectEvent local)
        {
            segment = new VideoStoryEffectSegment
            {
                Id = e.EventId.ToString("N"),
                Role = ResolveRole(plan, e, local.ToyId, local.Label),
                Phase = ResolvePhase(plan, start, end, false),
                Ownership = VideoStoryEffectOwnership.ClipOverride,
                StartSeconds = start,
                EndSeconds = end,
                EffectId = ResolveLocalEffectId(local),
                FadeOutSeconds = 0.42d,
                PrimaryPhaseKey = ResolvePrimaryPhaseKey(plan, start),
                SecondaryPhaseKey = ResolveSecondaryPhaseKey(plan, start),
                AllowClipOverride = false,
                ProtectTransitionWindow = false,
                ExecutorSummary = "SceneDirectorProjection",
                TransitionPurposeSummary = local.Label ?? "Scene Director local override",
                PhaseExplainabilitySummary = BuildExplainability(e, local.ToyId ?? local.EffectId)
            };
            // The event's own numeric params are copied after BuildParams, so they overwrite base
            // keys of the same name. Values that are NaN or infinite are skipped by the copy.
            segment.EffectParams = BuildParams(e, TryGetIntensity(local.NumericParams), null, local.TargetBinding, start, end);
            CopyNumericParams(local.NumericParams, segment.EffectParams);
            // With a target binding, BuildParams has already applied the geometry params. Without
            // one, geometry is applied only when the full-frame or beat-layer flag is at least 0.5
            // after the copy.
            if (local.TargetBinding == null
                && (Read(segment.EffectParams, "sceneDirectorFullFrame") >= 0.5
                    || Read(segment.EffectParams, "sceneDirectorBeatLayer") >= 0.5))
            {
                ApplySceneDirectorLocalGeometryParams(segment.EffectParams, null);
            }
            StampSceneDirectorRenderStringMetadata(segment, e, "LocalEffect");
            SceneDirectorFinalAuthorityContract.StampRenderLayer(e, local.TargetBinding, segment.EffectParams, segment.StringMetadata, start, end, segment.EffectId);
            SceneDirectorAtmosphereRenderContract.Apply(segment, local);
            // For ambient events, this runs after the atmosphere contract, so the visual-owner and
            // atmosphere-uptake flags end at 1 whatever Apply wrote. The dictionary is also
            // created here if it is null by this point.
            if (SceneDirectorAmbientLayerRules.IsAmbientEvent(local))
            {
                segment.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                segment.EffectParams["sceneDirectorVisualOwner"] = 1d;
                segment.EffectParams["sceneDirectorAtmosphereFinalStackUptake"] = 1d;
            }
            LogAuthorityPlanSnapshot(e, segment, SceneDirectorAmbientLayerRules.IsAmbientEvent(local) ? "Atmosphere" : "LocalEffect");
            SceneDirectorEffectParityAudit.StampRenderParams(segment, e, "LocalEffect", local.ToyId ?? local.EffectId ?? local.Label);
            segment.EnsureLayerModel();
            SceneDirectorEffectParityAudit.LogRenderSegment(e, segment, "LocalEffect", local.ToyId ?? local.EffectId ?? local.Label);
            var logWindow = TimeSpan.FromSeconds(45);
            string key = $"{e.EventId:D}|{segment.EffectId}|{segment.StartSeconds:0.000}|{segment.EndSeconds:0.000}|{segment.PrimaryPhaseKey}|{segment.SecondaryPhaseKey}";
            if (SceneDirectorLogGate.ShouldLog("SD_EFFECT_RENDER_MATERIALIZED", key, logWindow, out int suppressed))
            {
                SceneDirectorLogGate.WriteSuppressedSummary(Log, "SD_EFFECT_RENDER_MATERIALIZED", key, suppressed, logWindow);
                Log.Debug(
                    "[SD_EFFECT_RENDER_MATERIALIZED] " +
                    "EventId={EventId} Effect={EffectId} Toy={ToyId} Start={Start:F3}s End={End:F3}s " +
                    "Primary={PrimaryPhase} Secondary={SecondaryPhase} Label={Label}",
                    e.EventId,
                    segment.EffectId ?? "<none>",
                    local.ToyId ?? "<none>",
                    segment.StartSeconds,
                    segment.EndSeconds,
                    segment.PrimaryPhaseKey ?? "<none>",
                    segment.SecondaryPhaseKey ?? "<none>",
                    local.Label ?? "<none>");
            }
            return true;
        }

        // A behavior gets a fixed intensity of 0.7. Its category is passed in the directional hint
        // slot, so it lands hashed under sceneDirectorDirectionalHint.
        if (e is SceneDirectorBehaviorEvent behavior)
        {
            segment = new VideoStoryEffectSegment
            {
                Id = e.EventId.ToString("N"),
                Role = ResolveRole(plan, e, behavior.BehaviorId, behavior.Label),
                Phase = ResolvePhase(plan, start, end, false),
                Ownership = VideoStoryEffectOwnership.ClipOverride,
                StartSeconds = start,
                EndSeconds = end,
                EffectId = ResolveBehaviorEffectId(behavior),
                FadeOutSeconds = 0.42d,
                PrimaryPhaseKey = ResolvePrimaryPhaseKey(plan, start),
                SecondaryPhaseKey = ResolveSecondaryPhaseKey(plan, start),
                AllowClipOverride = false,
                ProtectTransitionWindow = false,
                ExecutorSummary = "SceneDirectorProjection",
                TransitionPurposeSummary = behavior.Label ?? "Scene Director behavior override",
                PhaseExplainabilitySummary = BuildExplainability(e, behavior.BehaviorId)
            };
            segment.EffectParams = BuildParams(e, 0.7d, behavior.Category, behavior.TargetBinding, start, end);
            StampSceneDirectorRenderStringMetadata(segment, e, "Behavior");
            SceneDirectorFinalAuthorityContract.StampRenderLayer(e, behavior.TargetBinding, segment.EffectParams, segment.StringMetadata, start, end, segment.EffectId);
            LogAuthorityPlanSnapshot(e, segment, "Behavior");
            SceneDirectorEffectParityAudit.StampRenderParams(segment, e, "Behavior", behavior.BehaviorId ?? behavior.Category ?? behavior.Label);
            segment.EnsureLayerModel();
            SceneDirectorEffectParityAudit.LogRenderSegment(e, segment, "Behavior", behavior.BehaviorId ?? behavior.Category ?? behavior.Label);
            var logWindow = TimeSpan.FromSeconds(45);
            string key = $"{e.EventId:D}|{segment.EffectId}|{segment.StartSeconds:0.000}|{segment.EndSeconds:0.000}|{segment.PrimaryPhaseKey}|{segment.SecondaryPhaseKey}";
            if (SceneDirectorLogGate.ShouldLog("SD_EFFECT_RENDER_MATERIALIZED", key, logWindow, out int suppressed))
            {
                SceneDirectorLogGate.WriteSuppressedSummary(Log, "SD_EFFECT_RENDER_MATERIALIZED", key, suppressed, logWindow);
                Log.Debug(
                    "[SD_EFFECT_RENDER_MATERIALIZED] " +
                    "EventId={EventId} Effect={EffectId} Behavior={BehaviorId} Start={Start:F3}s End={End:F3}s " +
                    "Primary={PrimaryPhase} Secondary={SecondaryPhase} Label={Label}",
                    e.EventId,
                    segment.EffectId ?? "<none>",
                    behavior.BehaviorId ?? "<none>",
                    segment.StartSeconds,
                    segment.EndSeconds,
                    segment.PrimaryPhaseKey ?? "<none>",
                    segment.SecondaryPhaseKey ?? "<none>",
                    behavior.Label ?? "<none>");
            }
            return true;
        }

        // An event that is enabled but of any other type yields no segment.
        return false;
    }

    /// <summary>
    /// Logs only for events that IsUserFinalEvent accepts. The authoring plan hash is read from the
    /// segment's params and logged as 0 when it is missing.
    /// </summary>
    private static void LogAuthorityPlanSnapshot(
        SceneDirectorEventBase sceneEvent,
        VideoStoryEffectSegment segment,
        string eventClass)
    {
        if (sceneEvent is null || segment is null || !SceneDirectorFinalAuthorityContract.IsUserFinalEvent(sceneEvent))
        {
            return;
        }

        double authoringHash = segment.EffectParams != null &&
                               segment.EffectParams.TryGetValue("sceneDirectorAuthoringPlanHash", out double hash)
            ? hash
            : 0d;
        Log.Debug(
            "[SD_AUTHORITY_PLAN_SNAPSHOT] EventId={EventId} Class={Class} Effect={Effect} Start={Start:F3} End={End:F3} Stack={Stack} Source={Source} Ownership={Ownership} AuthoringPlanHash={AuthoringPlanHash:F0} UserDecision=Final",
            sceneEvent.EventId,
            eventClass,
            segment.EffectId ?? "<none>",
            segment.StartSeconds,
            segment.EndSeconds,
            sceneEvent.StackOrder,
            sceneEvent.Source,
            sceneEvent.OwnershipState,
            authoringHash);
    }

    /// <summary>
    /// Checks are applied in order. Example with a total duration of 20 s and no Beat3: the payoff
    /// threshold is max(0, 14.4 − 0.2) = 14.2, so an event at 15 s is a PayoffAccent. Otherwise
    /// "payoff" in either hint also gives PayoffAccent, "reveal", "pulse" or "power" gives Reveal,
    /// and a start at or before max(0.4, 2.4) = 2.4 s gives PreHook. Anything else is a Reveal.
    /// Null hints concatenate as empty text.
    /// </summary>
    private static VideoStoryEffectRole ResolveRole(VideoStoryEffectPlan plan, SceneDirectorEventBase e, string hintA, string hintB)
    {
        string blob = (hintA + " " + hintB).ToLowerInvariant();
        if (e.StartTimeSeconds >= Math.Max(0d, (plan.Beat3Seconds ?? (plan.TotalDurationSeconds * 0.72d)) - 0.2d)
            || blob.Contains("payoff"))
        {
            return VideoStoryEffectRole.PayoffAccent;
        }

        if (blob.Contains("reveal") || blob.Contains("pulse") || blob.Contains("power"))
        {
            return VideoStoryEffectRole.Reveal;
        }

        return e.StartTimeSeconds <= Math.Max(0.40d, plan.TotalDurationSeconds * 0.12d)
            ? VideoStoryEffectRole.PreHook
            : VideoStoryEffectRole.Reveal;
    }

    /// <summary>
    /// Keys are case-insensitive and later writes win. The order is base flags, then the event's
    /// projection metadata, then the hint and target values, then proof params, and finally the
    /// transition block, whose constants overwrite any earlier keys with the same name.
    /// </summary>
    private static Dictionary<string, double> BuildParams(
        SceneDirectorEventBase e,
        double intensity,
        string directionalHint,
        SceneDirectorTargetBinding target,
        double start,
        double end)
    {
        var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["sceneDirectorApplied"] = 1d,
            ["sceneDirectorProjection"] = 1d,
            ["sceneDirectorVisualOwner"] = 1d,
            ["sceneDirectorLocked"] = e.IsLocked ? 1d : 0d,
            ["sceneDirectorUserOwned"] = SceneDirectorOwnershipRules.IsProtectedUserEvent(e) ? 1d : 0d,
            ["sceneDirectorStartSec"] = start,
            ["sceneDirectorEndSec"] = end,
            ["sceneDirectorKind"] = (double)e.Kind,
            ["sceneDirectorStackOrder"] = e.StackOrder,
            ["Intensity"] = Math.Clamp(intensity, 0.05d, 1.50d)
        };

        // Projection metadata is copied without filtering and can replace any base flag written
        // above.
        foreach (var pair in e.ProjectionNumericMetadata)
        {
            result[pair.Key] = pair.Value;
        }

        if (!string.IsNullOrWhiteSpace(directionalHint))
        {
            // The dictionary only holds doubles, so text hints are stored as stable
            // case-insensitive hashes.
            result["sceneDirectorDirectionalHint"] = StableOrdinalIgnoreCaseHash(directionalHint);
        }

        if (target != null)
        {
            result["targetKind"] = (double)target.Kind;
            result["sceneDirectorTargetKind"] = (double)target.Kind;
            result["sceneDirectorTargetX"] = ClampNormalized(target.XNorm, 0.5d);
            result["sceneDirectorTargetY"] = ClampNormalized(target.YNorm, 0.5d);
            // Width and height are kept only for Rectangle and Tracking targets, and the radius
            // only for Radius targets. Every other target kind gets 0 for these dimensions.
            result["sceneDirectorTargetWidth"] = target.Kind == SceneDirectorTargetKind.Rectangle || target.Kind == SceneDirectorTargetKind.Tracking
                ? ClampNormalized(target.WidthNorm, 0d)
                : 0d;
            result["sceneDirectorTargetHeight"] = target.Kind == SceneDirectorTargetKind.Rectangle || target.Kind == SceneDirectorTargetKind.Tracking
                ? ClampNormalized(target.HeightNorm, 0d)
                : 0d;
            result["sceneDirectorTargetRadius"] = target.Kind == SceneDirectorTargetKind.Radius
                ? ClampNormalized(target.RadiusNorm, 0d)
                : 0d;
            ApplySceneDirectorLocalGeometryParams(result, target);
        }

        SceneDirectorUserAuthorityGate.StampRenderProofParams(e, target, result);

        if (e is SceneDirectorTransitionEvent transition)
        {
            result["sceneDirectorTransitionOwner"] = 1d;
            result["sceneDirectorTransitionIntensity"] = Math.Clamp(transition.Intensity, 0.05d, 1.50d);
            if (TryParseBoundaryOrderToken(transition.BoundaryStartMediaUnitId, out int boundaryStart))
            {
                result["sceneDirectorBoundaryStartOrder"] = boundaryStart;
            }
            if (TryParseBoundaryOrderToken(transition.BoundaryEndMediaUnitId, out int boundaryEnd))
            {
                result["sceneDirectorBoundaryEndOrder"] = boundaryEnd;
            }
            ApplySceneDirectorTransitionBoundaryLock(result, transition, start, end);
            // The core span is at least 0.18 s, and the hold cap is the smaller of that span and
            // 1.6 s. For example, a 0.1 s window gives 0.18 and a 3 s window gives 1.6.
            double coreSpan = Math.Max(0.18d, end - start);
            result["threeStageTransitionActive"] = 1d;
            // The pressure, gate and commit shares (0.14 + 0.56 + 0.30) add up to 1.
            result["stagePressureShare"] = 0.14d;
            result["stageGateShare"] = 0.56d;
            result["stageCommitShare"] = 0.30d;
            result["stagePressureIntensity"] = 1.05d;
            result["stageGateIntensity"] = 1.42d;
            result["stageCommitIntensity"] = 1.28d;
            result["stageGateDelay"] = 0d;
            result["stageCommitBias"] = 0.88d;
            result["stageTargetPreview"] = 0.38d;
            result["stagePressurePulse"] = TransitionCleanZoneMinimumLocalEffectSeconds;
            result["stageCommitLock"] = 1d;
            result["transitionHardCommitLock"] = 1d;
            result["sceneArcTransitionHardCommitLock"] = 1d;
            result["transitionDominanceClamp"] = 1d;
            result["filmicReadableFinalLock"] = 1d;
            result["transitionHoldMaxSec"] = Math.Min(coreSpan, 1.60d);
            result["crackWidth"] = 0.46d;
            result["ParamA"] = 0.46d;
            result["ParamB"] = 0.38d;
            result["ParamC"] = 1d;
            // A duration override is written only when it exceeds 0.01 s. Otherwise the key is
            // left absent rather than set to 0.
            if (transition.DurationSecondsOverride > 0.01d)
            {
                result["sceneDirectorTransitionDurationOverride"] = transition.DurationSecondsOverride;
            }
            if (transition.Gesture != null)
            {
                // Gesture magnitude is clamped to between 0 and 1.5, while the angle is stored as
                // given. Gesture and style tokens are hashed only when they are non-blank.
                result["sceneDirectorGestureMagnitude"] = Math.Clamp(transition.Gesture.Magnitude, 0d, 1.5d);
                result["sceneDirectorGestureAngleDegrees"] = transition.Gesture.AngleDegrees;
                result["sceneDirectorGestureEdgeBias"] = transition.Gesture.IsEdgeBiased ? 1d : 0d;
                if (!string.IsNullOrWhiteSpace(transition.Gesture.GestureToken))
                {
                    result["sceneDirectorGestureToken"] = StableOrdinalIgnoreCaseHash(transition.Gesture.GestureToken);
                }
                if (!string.IsNullOrWhiteSpace(transition.Gesture.StyleToken))
                {
                    result["sceneDirectorGestureStyle"] = StableOrdinalIgnoreCaseHash(transition.Gesture.StyleToken);
                }
            }
            result["sceneDirectorTransitionQualityBoost"] = 1d;
            result["sceneDirectorTransitionPreviewVisible"] = 1d;
            result["sceneDirectorTransitionContrastBoost"] = 1.18d;
            result["sceneDirectorTransitionReadableGate"] = 1d;
            ApplySceneDirectorTransitionGestureParams(result, transition);
        }

        return result;
    }

    /// <summary>
    /// Copies only finite values, so NaN or infinite entries leave the destination's existing value
    /// for that key in place. A null source copies nothing.
    /// </summary>
    private static void CopyNumericParams(Dictionary<string, double> source, Dictionary<string, double> destination)
    {
        if (source == null)
        {
            return;
        }

        foreach (KeyValuePair<string, double> pair in source)
        {
            if (!double.IsNaN(pair.Value) && !double.IsInfinity(pair.Value))
            {
                destination[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>
    /// Accepts only "Node:&lt;n&gt;" with n of 0 or more. For example, " node:7 " gives 7 and true.
    /// "Node:-2" gives false, whereas CanonicalizePhaseKey would clamp it to Node:0, so callers
    /// write no boundary order for it.
    /// </summary>
    private static bool TryParseBoundaryOrderToken(string token, out int order)
    {
        order = -1;
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        string trimmed = token.Trim();
        if (!trimmed.StartsWith("Node:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return int.TryParse(trimmed["Node:".Length..], out order) && order >= 0;
    }
}
