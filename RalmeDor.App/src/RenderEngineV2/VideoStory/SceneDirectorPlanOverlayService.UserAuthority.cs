/*
 * Works out which structure phase is active at, or comes next after, a playback time in an effect
 * plan, and measures how far a segment lies from a time window. It also writes user-authority and
 * target-binding markers into overlay string metadata, numeric effect parameters and cloned
 * carrier layers. Which phase segments count comes from IsStructureOnlyCarrier, and key spelling
 * comes from CanonicalizePhaseKey. Ownership and the target hash come from
 * SceneDirectorOwnershipRules and SceneDirectorFinalAuthorityContract. The string, numeric and
 * layer stamping helpers are independent of each other; each one returns without changes when its
 * required arguments are null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Serilog;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.SceneDirector;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

internal static partial class SceneDirectorPlanOverlayService
{
    /// <summary>
    /// Every event written through this logger carries the Component property; false means that
    /// property value is not destructured.
    /// </summary>
    private static readonly Serilog.ILogger Log = Serilog.Log.ForContext("Component", "SceneDirectorPlanOverlayService", false);

    /// <summary>
    /// A time span tied to one transition event and the effect id it uses.
    /// </summary>
    private readonly record struct TransitionCleanZone(
        double StartSeconds,
        double EndSeconds,
        Guid TransitionEventId,
        string TransitionEffectId);

    /// <summary>
    /// A phase with its primary and secondary keys and a time span. It also records whether the
    /// span was snapped, and why.
    /// </summary>
    private readonly record struct SceneDirectorTransitionRoute(
        VideoStoryScenePhase Phase,
        string PrimaryPhaseKey,
        string SecondaryPhaseKey,
        double StartSeconds,
        double EndSeconds,
        bool WasSnapped,
        string SnapReason);

    /// <summary>
    /// Among structure-only carriers covering the time within TransitionBoundaryEpsilonSeconds, the
    /// longest one wins, and an earlier start breaks ties. For example, at 5s a segment spanning
    /// 0–10 is chosen over one spanning 4–6.
    /// </summary>
    private static bool TryResolveActivePhaseKeyFromStructure(
        VideoStoryEffectPlan plan,
        double seconds,
        out string phaseKey)
    {
        phaseKey = string.Empty;
        if (plan == null)
        {
            return false;
        }

        var activeStructure = plan.Segments
            .Where(x => x != null)
            .Where(IsStructureOnlyCarrier)
            .Where(x => x.StartSeconds <= seconds + TransitionBoundaryEpsilonSeconds &&
                        x.EndSeconds >= seconds - TransitionBoundaryEpsilonSeconds)
            .OrderByDescending(x => x.EndSeconds - x.StartSeconds)
            .ThenBy(x => x.StartSeconds)
            .FirstOrDefault();

        // No covering carrier leaves phaseKey empty and returns false.
        if (activeStructure == null)
        {
            return false;
        }

        phaseKey = CanonicalizePhaseKey(activeStructure.PrimaryPhaseKey);
        // A key that is blank after canonicalizing still returns false, even though a segment
        // matched.
        return !string.IsNullOrWhiteSpace(phaseKey);
    }

    /// <summary>
    /// Takes the earliest-starting carrier whose start is no more than the epsilon before the time,
    /// so a carrier that starts right at the time counts as next. The longer carrier wins when two
    /// share a start.
    /// </summary>
    private static bool TryResolveNextPhaseKeyFromStructure(
        VideoStoryEffectPlan plan,
        double seconds,
        out string phaseKey)
    {
        phaseKey = string.Empty;
        if (plan == null)
        {
            return false;
        }

        var nextStructure = plan.Segments
            .Where(x => x != null)
            .Where(IsStructureOnlyCarrier)
            .Where(x => x.StartSeconds >= seconds - TransitionBoundaryEpsilonSeconds)
            .OrderBy(x => x.StartSeconds)
            .ThenByDescending(x => x.EndSeconds - x.StartSeconds)
            .FirstOrDefault();

        if (nextStructure == null)
        {
            return false;
        }

        phaseKey = CanonicalizePhaseKey(nextStructure.PrimaryPhaseKey);
        return !string.IsNullOrWhiteSpace(phaseKey);
    }

    /// <summary>
    /// Returns 0 when the segment overlaps the window, otherwise the gap in seconds on whichever
    /// side it lies. For example, a 2–3 segment against a 5–8 window gives 2, and so does a 10–12
    /// segment.
    /// </summary>
    private static double ResolveBoundaryWindowDistanceSeconds(
        VideoStoryEffectSegment segment,
        double start,
        double end)
    {
        if (segment == null)
        {
            // A null segment gets the largest possible distance, so it ranks behind every real
            // segment.
            return double.MaxValue;
        }

        if (segment.Overlaps(start, end))
        {
            return 0d;
        }

        if (segment.EndSeconds <= start)
        {
            return start - segment.EndSeconds;
        }

        // Math.Max keeps the result at zero or above when Overlaps rejects a segment that still
        // touches or crosses the window end.
        return Math.Max(0d, segment.StartSeconds - end);
    }

    /// <summary>
    /// The three flags are written as a coupled set: a user-final event is marked owned, not cache
    /// eligible and not overwritable by recipes, and any other event gets the reverse.
    /// </summary>
    private static void StampSceneDirectorUserAuthorityStringMetadata(
        Dictionary<string, string> meta,
        SceneDirectorEventBase sceneEvent)
    {
        if (meta == null || sceneEvent is null)
        {
            return;
        }
        var target = SceneDirectorOwnershipRules.GetTarget(sceneEvent);
        bool isUserAuthority = SceneDirectorFinalAuthorityContract.IsUserFinalEvent(sceneEvent);
        // Only user-final events are passed to StampCommon, tagged with the string-metadata stage
        // name.
        if (isUserAuthority)
        {
            SceneDirectorFinalAuthorityContract.StampCommon(sceneEvent, "RenderOverlayMetadata");
        }
        Put(meta, "SceneDirectorUserOwned", isUserAuthority ? "true" : "false");
        Put(meta, "SceneDirectorCacheEligible", isUserAuthority ? "false" : "true");
        Put(meta, "SceneDirectorRecipeCanOverwrite", isUserAuthority ? "false" : "true");
        // With no target bound, the id and revision are written as empty strings rather than
        // omitted.
        Put(meta, "SceneDirectorTargetId", target?.TargetId.ToString("D") ?? string.Empty);
        Put(meta, "SceneDirectorTargetHash", SceneDirectorFinalAuthorityContract.BuildTargetHash(target));
        Put(meta, "SceneDirectorTargetRevision", target?.UpdatedAtUtc.Ticks.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Numeric counterpart of the string stamping, using 1/0 for the flags. The target is passed in
    /// by the caller here, not looked up from the event.
    /// </summary>
    private static void StampSceneDirectorUserAuthorityNumericParams(
        Dictionary<string, double> values,
        SceneDirectorEventBase sceneEvent,
        SceneDirectorTargetBinding target)
    {
        if (values == null || sceneEvent is null)
        {
            return;
        }
        bool isUserAuthority = SceneDirectorFinalAuthorityContract.IsUserFinalEvent(sceneEvent);
        if (isUserAuthority)
        {
            SceneDirectorFinalAuthorityContract.StampCommon(sceneEvent, "RenderOverlayParams");
        }
        string targetHash = SceneDirectorFinalAuthorityContract.BuildTargetHash(target);
        values["sceneDirectorUserOwned"] = isUserAuthority ? 1d : 0d;
        values["sceneDirectorCacheEligible"] = isUserAuthority ? 0d : 1d;
        // The target hash string is turned into a number through StableOrdinalIgnoreCaseHash so it
        // fits the double-valued parameter map.
        values["sceneDirectorTargetHash"] = StableOrdinalIgnoreCaseHash(targetHash);
        values["sceneDirectorTargetRevision"] = target?.UpdatedAtUtc.Ticks ?? 0L;
        values["sceneDirectorVisualEvidenceInvalidated"] = isUserAuthority ? 1d : 0d;
        values["sceneDirectorRecipeCanOverwrite"] = isUserAuthority ? 0d : 1d;
        // The layer span is the event's own start and end; no string metadata or effect id is
        // supplied here.
        SceneDirectorFinalAuthorityContract.StampRenderLayer(
            sceneEvent,
            target,
            values,
            null,
            sceneEvent.StartTimeSeconds,
            sceneEvent.EndTimeSeconds,
            null);
    }

    /// <summary>
    /// Gives the cloned layer its own case-insensitive copy of the injected segment's metadata,
    /// adds event and target markers to it, and stamps the layer's absolute time span.
    /// </summary>
    private static void CopySceneDirectorLayerStringMetadata(
        VideoStoryEffectLayer clone,
        VideoStoryEffectSegment injected,
        SceneDirectorEventBase sourceEvent)
    {
        if (clone == null || injected == null || sourceEvent is null)
        {
            return;
        }
        clone.StringMetadata = injected.StringMetadata == null || injected.StringMetadata.Count == 0
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(injected.StringMetadata, StringComparer.OrdinalIgnoreCase);
        var target = SceneDirectorOwnershipRules.GetTarget(sourceEvent);
        Put(clone.StringMetadata, "SceneDirectorEventId", sourceEvent.EventId.ToString("D"));
        Put(clone.StringMetadata, "SceneDirectorUserOwned", SceneDirectorFinalAuthorityContract.IsUserFinalEvent(sourceEvent) ? "true" : "false");
        Put(clone.StringMetadata, "SceneDirectorTargetId", target?.TargetId.ToString("D") ?? string.Empty);
        Put(clone.StringMetadata, "SceneDirectorTargetHash", SceneDirectorFinalAuthorityContract.BuildTargetHash(target));
        Put(clone.StringMetadata, "SceneDirectorFinalProofStage", "CarrierLayerPayloadCaptured");
        clone.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // The layer's normalized offsets, clamped to 0–1, are mapped onto the injected span. For
        // example, on a 10–14s segment, offsets 0.25 and 0.75 give 11–13s.
        double injectedStart = injected.StartSeconds;
        double injectedEnd = injected.EndSeconds;
        double injectedDuration = Math.Max(0d, injectedEnd - injectedStart);
        double startOffset = Clamp01(clone.StartOffsetNormalized);
        double endOffset = Clamp01(clone.EndOffsetNormalized);
        if (endOffset < startOffset)
        {
            endOffset = startOffset;
        }

        double normalizedStart = injectedStart + injectedDuration * startOffset;
        double normalizedEnd = injectedStart + injectedDuration * endOffset;
        // An empty mapped span grows to the segment end. For example, offsets 0.5/0.5 on 10–14s
        // give 12–14s; a zero-length segment stays at its start.
        if (normalizedEnd <= normalizedStart)
        {
            normalizedEnd = injectedEnd > normalizedStart ? injectedEnd : normalizedStart;
        }
        SceneDirectorFinalAuthorityContract.StampRenderLayer(
            sourceEvent,
            target,
            clone.EffectParams,
            clone.StringMetadata,
            normalizedStart,
            normalizedEnd,
            clone.EffectId);
    }


    /// <summary>
    /// Delegates to the contract's BuildTargetHash, so every hash here comes from one source.
    /// </summary>
    private static string BuildSceneDirectorTargetHash(SceneDirectorTargetBinding target)
        => SceneDirectorFinalAuthorityContract.BuildTargetHash(target);

}
