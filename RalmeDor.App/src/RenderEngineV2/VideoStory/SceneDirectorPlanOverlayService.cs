/*
 * Merges Scene Director projected render events into a video story effect plan, for both preview
 * and final render. TryApply first picks a projection source, and only does so while the commit
 * state is locked to a timeline owner. It turns the projected events into segments and runs
 * normalization, clean-zone and deduplication passes over them. It then clears output left by an
 * earlier apply and injects each event. In BeatLab true overlay mode an event becomes effect
 * layers on an existing carrier segment; otherwise it becomes a new plan segment once conflicting
 * segments are removed. Marker keys written into EffectParams and StringMetadata are the shared
 * state that lets a later apply find and strip these layers again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using Serilog;

namespace RalmeDor.App.RenderEngineV2.VideoStory;

/// <summary>
/// Canonical overlay: Renderer ve Preview ayni commit edilmis Scene Director projection truth'unu
/// kullanir. Preview fallback snapshot eksik ise compute eder; Render Scene Director event authority'si ise
/// finalize edilmis Timeline projection'unu zorunlu olarak yeniden uygular.
/// </summary>
internal static partial class SceneDirectorPlanOverlayService
{
    private const double TransitionBoundaryMicroSliceSeconds = 0.25;
    private const double TransitionBoundaryEpsilonSeconds = 0.001;
    // Geçiş anini ortalayan temiz koridor paddingleri.
    private const double TransitionCleanZonePaddingBeforeSeconds = 0.08;
    private const double TransitionCleanZonePaddingAfterSeconds = 0.48;
    private const double TransitionCleanZoneMinimumLocalEffectSeconds = 0.16;


    /// <summary>
    /// Returns false when the event does not qualify: a null input, a kind other than LocalEffect,
    /// or no overlay-only flag. The caller then falls back to normal segment injection. It returns
    /// true both when layers were attached and when no carrier exists, so in either case the caller
    /// counts the event and never adds it as its own plan segment.
    /// </summary>
    private static bool TryAttachBeatLabFxOverlayLayer(
        VideoStoryEffectPlan plan,
        SceneDirectorEventBase sourceEvent,
        VideoStoryEffectSegment injected,
        bool renderPlan)
    {
        if (plan is null || sourceEvent is null || injected is null)
        {
            return false;
        }

        if (sourceEvent.Kind != SceneDirectorEventKind.LocalEffect)
        {
            return false;
        }

        if (!IsBeatLabOverlayOnlyEvent(sourceEvent, injected))
        {
            return false;
        }

        var carrier = FindBeatLabCarrier(plan, injected.StartSeconds, injected.EndSeconds, renderPlan);
        if (carrier is null)
        {
            // Eski standalone fallback çökme yaratabilir; carrier yoksa bu efekti snapshot'a alma.
            Log.Error("[BEAT_LAB_FX_OVERLAY_LAYER_FAILED] EventId={EventId} Effect={EffectId} Start={Start:F3}s End={End:F3}s Reason=NoContinuousCarrier Action=DoNotInjectStandaloneSegment",
                sourceEvent.EventId,
                injected.EffectId ?? "<none>",
                injected.StartSeconds,
                injected.EndSeconds);
            // Returning true is what keeps TryApply from adding the segment on its own, so the
            // effect is dropped and this error log is its only trace.
            return true;
        }

        // Attachment is detected only by the carrier's layer count growing. Any path that changes
        // layers without raising the count reads as not attached.
        var layersBefore = carrier.EffectLayers?.Count ?? 0;

        // BeatLab FX modunda temel visual semantigi koru:
        // - yeni video segmenti yok,
        // - dynamic frame yok,
        // - hook lead-in adimlarindan EffectLayer olarak gecir.
        PrepareInjectedSegment(plan, sourceEvent, injected, renderPlan);
        // Success of the preceding call is judged by count alone. For example, 2 layers before and
        // 3 after gives attached = true.
        var layersAfterPrepare = carrier.EffectLayers?.Count ?? 0;
        var attached = layersAfterPrepare > layersBefore;

        if (!attached)
        {
            // Fallback guard: bazı clip-driven efektlerde entry/stage/mode üretimi boş dönebilir.
            AttachSceneDirectorVisualLayersToCarrier(sourceEvent, injected, carrier);
            // The count is re-read after the second attempt, so layersAfterPrepare reflects
            // whichever path added layers; the stored count and the proof log use it.
            layersAfterPrepare = carrier.EffectLayers?.Count ?? 0;
            attached = layersAfterPrepare > layersBefore;
        }

        // Carrier markers are written even when nothing attached, so a carrier can be flagged as
        // an overlay carrier while holding no new layers. A new dictionary gets a case-insensitive
        // comparer, but an existing dictionary keeps whatever comparer it already has.
        if (carrier.EffectParams is null)
            carrier.EffectParams = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        carrier.EffectParams["BeatLabTrueOverlayCarrier"] = 1.0;
        carrier.EffectParams["BeatLabFxOverlayOnly"] = 1.0;
        carrier.EffectParams["BeatLabCarrierContinuity"] = 1.0;
        carrier.EffectParams["BeatLabNoDynamicFrameSegment"] = 1.0;
        carrier.EffectParams["BeatLabNoEffectSegmentDecode"] = 1.0;
        // This holds the total layer count after attaching, not just the new layers: 2 existing
        // plus 1 attached stores 3.
        carrier.EffectParams["BeatLabAttachedFxLayerCount"] = layersAfterPrepare;

        if (carrier.StringMetadata is null)
            carrier.StringMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        carrier.StringMetadata["BeatLabTrueOverlayCarrier"] = "true";
        carrier.StringMetadata["BeatLabFxOverlayOnly"] = "true";
        carrier.StringMetadata["BeatLabCarrierContinuity"] = "true";
        carrier.StringMetadata["BeatLabNoDynamicFrameSegment"] = "true";
        carrier.StringMetadata["BeatLabNoEffectSegmentDecode"] = "true";

        if (attached)
        {
            // layersBefore is the index of the first appended layer, because new layers land after
            // the old count when they are appended.
            MarkBeatLabAttachedLayers(carrier, layersBefore, sourceEvent, injected);
        }

        Log.Information("[BEAT_LAB_FX_OVERLAY_LAYER_PROOF] Effect={Effect} AttachedToCarrier={Attached} OwnVideoSegment=false Carrier={CarrierId} CarrierStart={CarrierStart:F3} CarrierEnd={CarrierEnd:F3} FxStart={FxStart:F3} FxEnd={FxEnd:F3} LayersBefore={Before} LayersAfter={After}",
            injected.EffectId ?? "<none>",
            attached,
            carrier.Id ?? "<none>",
            carrier.StartSeconds,
            carrier.EndSeconds,
            injected.StartSeconds,
            injected.EndSeconds,
            layersBefore,
            layersAfterPrepare);

        Log.Information("[BEAT_LAB_NO_DYNAMIC_FRAME_SEGMENT_PROOF] Effect={Effect} UsesCarrierTimelineFrame=true OwnVideoSegment=false StandaloneSegmentInjected=false Start={Start:F3} End={End:F3}",
            injected.EffectId ?? "<none>",
            injected.StartSeconds,
            injected.EndSeconds);

        return true;
    }

    /// <summary>
    /// Stamps each newly attached layer with overlay-only markers in both dictionaries.
    /// RemoveBeatLabFxOverlayLayers keys on the BeatLabFxOverlayOnly marker when the next apply
    /// clears earlier layers, so marking must happen for every attached layer.
    /// </summary>
    private static void MarkBeatLabAttachedLayers(
        VideoStoryEffectSegment carrier,
        int firstNewLayerIndex,
        SceneDirectorEventBase sourceEvent,
        VideoStoryEffectSegment injected)
    {
        // Nothing to mark when no layer sits past the index, for example an index of 3 with a
        // count of 3.
        if (carrier?.EffectLayers is null || carrier.EffectLayers.Count <= firstNewLayerIndex)
        {
            return;
        }

        // The event id is formatted with "N" and hashed. The fallback below compares this value
        // with each layer's stored hash, using a 0.5 tolerance so two doubles holding the same
        // integer match.
        var eventHash = StableOrdinalIgnoreCaseHash(sourceEvent.EventId.ToString("N"));
        // A negative index is clamped to 0, and null entries are skipped.
        var appended = carrier.EffectLayers
            .Skip(Math.Max(0, firstNewLayerIndex))
            .Where(layer => layer is not null)
            .ToList();

        // The count check above guarantees at least one entry past the index, so this fallback
        // only runs when every one of those entries is null.
        if (appended.Count == 0)
        {
            // Defensive: bazı attach yolları insert kullanabiliyor; event hash ile bu efekte ait tüm layerları işaretle.
            appended = carrier.EffectLayers
                .Where(layer => layer?.EffectParams is not null
                    && layer.EffectParams.TryGetValue("sceneDirectorLayerEventHash", out var hash)
                    && Math.Abs(hash - eventHash) < 0.5)
                .ToList();
        }

        foreach (var layer in appended)
        {
            // Each dictionary is created lazily, and a null carrier id is stored as an empty
            // string.
            layer.StringMetadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            layer.StringMetadata["BeatLabFxOverlayOnly"] = "true";
            layer.StringMetadata["BeatLabUseCarrierTimelineFrame"] = "true";
            layer.StringMetadata["BeatLabOwnVideoSegment"] = "false";
            layer.StringMetadata["BeatLabNoDynamicFrameReplacement"] = "true";
            layer.StringMetadata["BeatLabAttachedToCarrierId"] = carrier.Id ?? string.Empty;

            layer.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            layer.EffectParams["BeatLabFxOverlayOnly"] = 1.0;
            layer.EffectParams["BeatLabUseCarrierTimelineFrame"] = 1.0;
            layer.EffectParams["BeatLabOwnVideoSegment"] = 0.0;
            layer.EffectParams["BeatLabNoDynamicFrameReplacement"] = 1.0;
            layer.EffectParams["BeatLabLayerAttachedToCarrier"] = 1.0;

            // BeatLab Final Video plan/compiler katmanı carrier zaman çizelgeli overlay-only layer üretirken
            // bu markör, runtime frame uygulayıcısının bu layer'ı tam karede görünmeyecek şekilde yorumlamasını engeller.
            layer.EffectParams["BeatFxVideoSegmentBound"] = 0.0;
            layer.EffectParams["BeatFxFinalRenderSegmentBound"] = 0.0;
            // These owner and bridge flags are set on every marked layer, whatever the attach path
            // was.
            layer.EffectParams["sceneDirectorVisualOwner"] = 1.0;
            layer.EffectParams["sceneDirectorLayerCarrierBridge"] = 1.0;
            layer.EffectParams["sceneDirectorBeatRawVideoOwnsCarrier"] = 0.0;
            layer.EffectParams["sceneDirectorForceVideoFullFrameBeatFx"] = 0.0;
        }
    }

    /// <summary>
    /// Only SceneDirectorLocalEffectEvent instances qualify. The flag may come from any of the
    /// event's four parameter and metadata dictionaries, or from the injected segment's two. It
    /// counts as a string "true" in any case, or as a number of at least 0.5.
    /// </summary>
    private static bool IsBeatLabOverlayOnlyEvent(SceneDirectorEventBase sourceEvent, VideoStoryEffectSegment injected)
    {
        if (sourceEvent is not SceneDirectorLocalEffectEvent local)
        {
            return false;
        }

        var paramsFlag = HasStringFlag(local.StringParams, "BeatLabFxOverlayOnly")
                         || HasStringFlag(local.ProjectionStringMetadata, "BeatLabFxOverlayOnly")
                         || HasNumericFlag(local.NumericParams, "BeatLabFxOverlayOnly")
                         || HasNumericFlag(local.ProjectionNumericMetadata, "BeatLabFxOverlayOnly");

        var injectedFlag = HasStringFlag(injected.StringMetadata, "BeatLabFxOverlayOnly")
                           || HasNumericFlag(injected.EffectParams, "BeatLabFxOverlayOnly");

        return paramsFlag || injectedFlag;
    }
    /// <summary>
    /// Returns null only when the plan has no segments or no segment passes IsStructureOnlyCarrier.
    /// In every other case some carrier is chosen, even one that does not overlap the effect
    /// window.
    /// </summary>
    private static VideoStoryEffectSegment? FindBeatLabCarrier(
        VideoStoryEffectPlan plan,
        double start,
        double end,
        bool renderPlan)
    {
        if (plan?.Segments is not { Count: > 0 })
        {
            return null;
        }

        // The first pass ranks overlapping structure-only carriers by overlap length, then prefers
        // ones with a videoSourceMode flag, then already-marked overlay carriers, then the
        // earliest start. If none overlaps, the longest carrier wins and ties go to the nearest
        // midpoint. For a 20–22 s window (midpoint 21), carriers 0–10 and 5–15 both last 10 s,
        // with midpoints 5 and 10, so 5–15 is picked.
        return plan.Segments
                   .Where(x => x is not null && x.Overlaps(start, end))
                   .Where(x => IsStructureOnlyCarrier(x))
                   .OrderByDescending(x => GetOverlapSeconds(x, start, end))
                   .ThenByDescending(x => HasNumericFlag(x.EffectParams, "videoSourceMode") ? 1 : 0)
                   .ThenByDescending(x => HasNumericFlag(x.EffectParams, "BeatLabTrueOverlayCarrier") ? 1 : 0)
                   .ThenBy(x => x.StartSeconds)
                   .FirstOrDefault()
               ?? plan.Segments
                   .Where(x => x is not null)
                   .Where(IsStructureOnlyCarrier)
                   .OrderByDescending(x => x.DurationSeconds)
                   .ThenBy(x => Math.Abs(((x.StartSeconds + x.EndSeconds) * 0.5) - ((start + end) * 0.5)))
                   .FirstOrDefault();
    }

    /// <summary>
    /// Removes, from every segment, each layer flagged overlay-only in either dictionary, and
    /// returns the total removed. The segments themselves and their carrier-level markers stay in
    /// place. A null or empty plan returns 0.
    /// </summary>
    private static int RemoveBeatLabFxOverlayLayers(VideoStoryEffectPlan plan)
    {
        if (plan?.Segments is not { Count: > 0 })
        {
            return 0;
        }

        var removed = 0;
        foreach (var segment in plan.Segments.Where(x => x?.EffectLayers is not null))
        {
            removed += segment.EffectLayers!.RemoveAll(layer =>
                layer is not null &&
                (HasStringFlag(layer.StringMetadata, "BeatLabFxOverlayOnly") ||
                 HasNumericFlag(layer.EffectParams, "BeatLabFxOverlayOnly")));
        }

        return removed;
    }
    /// <summary>
    /// Only the value "true", in any letter case, counts. Values such as "1" or "yes" give false,
    /// and so does a null dictionary or a blank key.
    /// </summary>
    private static bool HasStringFlag(IReadOnlyDictionary<string, string>? metadata, string key)
    {
        if (metadata is null || string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        return metadata.TryGetValue(key, out var value)
               && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The 0.5 threshold makes the 1.0 and 0.0 markers written in this class read back as true and
    /// false. A value of 0.49 is false.
    /// </summary>
    private static bool HasNumericFlag(IReadOnlyDictionary<string, double>? metadata, string key)
    {
        if (metadata is null || string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        return metadata.TryGetValue(key, out var value) && value >= 0.5;
    }
    /// <summary>
    /// Returns false when the override is off, when there is no projection or no render events,
    /// when nothing is prepared, or when an exception occurs. Earlier injected output is removed
    /// before the injection loop, so repeated calls replace the previous result instead of stacking
    /// on it.
    /// </summary>
    public static bool TryApply(VideoStoryCardData? story, VideoStoryEffectPlan? plan, bool renderPlan)
    {
        if (story is null || plan is null || !story.SceneDirectorRenderOverrideEnabled)
        {
            return false;
        }

        // The authority string names the chosen source or the reason none was found, and it feeds
        // every later log, summary and owner chain.
        var projection = ResolveProjectionForOverlay(story, renderPlan);
        var projectedPlan = projection.Plan;
        if (projectedPlan is null || projectedPlan.RenderEvents.Count == 0)
        {
            return false;
        }

        try
        {
            var sourceEvents = NormalizeProjectedSourceEvents(projectedPlan.RenderEvents);
            if (sourceEvents.Count == 0)
            {
                return false;
            }

            // Events that TryCreateSegment cannot convert are dropped silently. The nullable tuple
            // lets the failures be filtered out in the same query.
            var prepared = sourceEvents
                .Select<SceneDirectorEventBase, (SceneDirectorEventBase SceneEvent, VideoStoryEffectSegment Segment)?>(sceneEvent => TryCreateSegment(plan, sceneEvent, out var segment)
                    ? (sceneEvent, segment)
                    : null)
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .ToList();

            // The order is normalize, then enforce clean zones, then deduplicate. Dedup runs last
            // so it sees segments after clean-zone enforcement has reshaped them.
            prepared = NormalizePreparedSegments(prepared);
            prepared = EnforceTransitionCleanZones(prepared, renderPlan);
            prepared = DeduplicateSceneDirectorPreparedSegments(prepared);
            if (!renderPlan)
            {
                // Preview stamps the bridge before the empty check, so it is called even with zero
                // prepared segments. Render stamps only after its own second pass.
                SceneDirectorAmbientPreviewFinalPlanOverlayBridge.Stamp(story, plan, renderPlan, prepared);
            }
            if (prepared.Count == 0)
            {
                return false;
            }

            var rebuiltStructureCarriers = 0;
            if (renderPlan)
            {
                // Render repeats clean-zone enforcement and dedup after render-specific
                // normalization, so both passes act on the final segment set.
                prepared = NormalizePreparedSegmentsForRender(prepared);
                prepared = EnforceTransitionCleanZones(prepared, renderPlan);
                prepared = DeduplicateSceneDirectorPreparedSegments(prepared);
                SceneDirectorAmbientPreviewFinalPlanOverlayBridge.Stamp(story, plan, renderPlan, prepared);
                if (prepared.Count == 0)
                {
                    return false;
                }
            }

            // Beat FX Final Render Authority:
            // Final export için Scene Director local effect segmenti "candidate" değil,
            // carrier layer olarak yaşamalıdır. BeatLab render path'inde hedef carrier
            // zaten çok-katmanlı VideoSource/full-frame video carrier'dır; yeni raw/video
            // segmenti eklemek final export'ta görünmez fallback zincirine düşüyordu.
            var isBeatLabTrueOverlayCarrier = story.IsBeatLabTrueOverlayCarrierMode();
            // In BeatLab mode carriers are reused, so only earlier overlay-only layers are cleared
            // and segments are kept. Otherwise earlier injected segments are removed. Leftover
            // hook-owned segments are removed only for render outside BeatLab mode.
            var removedInjected = isBeatLabTrueOverlayCarrier
                ? RemoveBeatLabFxOverlayLayers(plan)
                : RemoveExistingInjectedSegments(plan);
            var removedHookOwned = renderPlan && !isBeatLabTrueOverlayCarrier
                ? RemoveResidualHookOwnedSegments(plan)
                : 0;
            var injectedCount = 0;
            var removedConflicts = 0;
            // Each item first tries BeatLab attachment. A false result falls through to normal
            // injection, while true skips it, counting the item either way.
            foreach (var item in prepared)
            {
                if (isBeatLabTrueOverlayCarrier && TryAttachBeatLabFxOverlayLayer(plan, item.SceneEvent, item.Segment, renderPlan))
                {
                    injectedCount++;
                    continue;
                }

                PrepareInjectedSegment(plan, item.SceneEvent, item.Segment, renderPlan);
                // For transitions in render mode, the replace window is enforced before general
                // conflict removal, and both removal counts add into removedConflicts.
                if (renderPlan && item.SceneEvent.Kind == SceneDirectorEventKind.Transition)
                {
                    // Transition artık content-aware semantiktir; ama yine de render sırasında
                    // diğer segmentleri içeren timeline carrier'a DELETE admit etme.
                    removedConflicts += EnforceTransitionReplaceWindow(plan, item.Segment);
                }

                removedConflicts += RemoveConflicts(plan, item.SceneEvent, item.Segment, renderPlan);
                // Adding after both removal calls keeps the new segment out of their reach.
                plan.Add(item.Segment);
                injectedCount++;
            }

            // These render-only passes act on the whole plan after every event is in place.
            // Transitions are hardened first, then carrier layers are sanitized against the clean
            // corridors.
            if (renderPlan)
            {
                var transitionOrderReport =
                    SceneDirectorTransitionCleanCorridorRuntime.HardenTransitionSegments(plan);
                if (transitionOrderReport.Transitions > 0)
                {
                    Log.Information(
                        "[SD_TRANSITION_ORDER_PROGRESS_GUARD] Mode=RENDER Transitions={Transitions} Hardened={Hardened} FadeOutDisabled={FadeOutDisabled} SplitReady={SplitReady} MissingProgressGuardBefore={MissingProgressGuard} Reason=AfterProjectionTransitionCommitHardened",
                        transitionOrderReport.Transitions,
                        transitionOrderReport.Hardened,
                        transitionOrderReport.FadeOutDisabled,
                        transitionOrderReport.SplitReady,
                        transitionOrderReport.MissingProgressGuard);
                }

                var transitionCleanReport =
                    SceneDirectorTransitionCleanCorridorRuntime.SanitizePlanCarrierLayers(plan);
                if (transitionCleanReport.RemovedLayers > 0 ||
                    transitionCleanReport.TrimmedLayers > 0 ||
                    transitionCleanReport.ViolationsAfterTrim > 0)
                {
                    Log.Information(
                        "[SD_TRANSITION_CLEAN_CORRIDOR_VALIDATED] Mode=RENDER Zones={Zones} OriginalLayers={OriginalLayers} OutputLayers={OutputLayers} Trimmed={Trimmed} Removed={Removed} ViolationsAfterTrim={Violations} PaddingBefore={Before:F3} PaddingAfter={After:F3} Reason=TrimCarrierLayersBeforePayloadEncoding",
                        transitionCleanReport.Zones,
                        transitionCleanReport.OriginalLayers,
                        transitionCleanReport.OutputLayers,
                        transitionCleanReport.TrimmedLayers,
                        transitionCleanReport.RemovedLayers,
                        transitionCleanReport.ViolationsAfterTrim,
                        TransitionCleanZonePaddingBeforeSeconds,
                        TransitionCleanZonePaddingAfterSeconds);

                    // Appends to any existing summary with a " | " separator, for example
                    // "TransitionCleanCorridor=Trimmed:2,Removed:1,Violations:0".
                    plan.DiagnosticLogSummary = string.IsNullOrWhiteSpace(plan.DiagnosticLogSummary)
                        ? $"TransitionCleanCorridor=Trimmed:{transitionCleanReport.TrimmedLayers},Removed:{transitionCleanReport.RemovedLayers},Violations:{transitionCleanReport.ViolationsAfterTrim}"
                        : $"{plan.DiagnosticLogSummary} | TransitionCleanCorridor=Trimmed:{transitionCleanReport.TrimmedLayers},Removed:{transitionCleanReport.RemovedLayers},Violations:{transitionCleanReport.ViolationsAfterTrim}";
                }
                else if (transitionCleanReport.Zones > 0)
                {
                    Log.Debug(
                        "[SD_TRANSITION_CLEAN_CORRIDOR_VALIDATED] Mode=RENDER Zones={Zones} Trimmed=0 Removed=0 ViolationsAfterTrim=0 Reason=NoCarrierLayerIntrusion",
                        transitionCleanReport.Zones);
                }
            }

            if (injectedCount <= 0)
            {
                Log.Error("[SD_VISUAL_DELIVERY_NOTHING_INJECTED] Mode={Mode} ProjectionSource={ProjectionSource} ProjectionEvents={ProjectionEvents} SourceEvents={SourceEvents} Prepared={Prepared} Reason=NoPreparedSegmentsReachedPlan",
                    renderPlan ? "RENDER" : "PREVIEW",
                    projection.Authority,
                    projectedPlan.RenderEventCount,
                    sourceEvents.Count,
                    prepared.Count);
                return false;
            }

            plan.PlanSource = BuildSceneDirectorOverlayPlanSource(plan.PlanSource, renderPlan);
            // The removed total sums earlier injected segments or layers, hook-owned leftovers and
            // conflicts, so the summary reflects every removal made in this call.
            plan.PlanSummary = BuildSceneDirectorOverlayPlanSummary(
                renderPlan,
                injectedCount,
                removedInjected + removedHookOwned + removedConflicts,
                projection.Authority,
                projectedPlan.RenderEventCount);
            if (renderPlan && rebuiltStructureCarriers > 0)
            {
                plan.PlanSummary = string.IsNullOrWhiteSpace(plan.PlanSummary)
                    ? $"StructureCarrierRebuilt={rebuiltStructureCarriers}"
                    : $"{plan.PlanSummary}; StructureCarrierRebuilt={rebuiltStructureCarriers}";
            }
            if (isBeatLabTrueOverlayCarrier)
            {
                // Appended with a "; " separator so any existing summary text is kept.
                plan.PlanSummary = string.IsNullOrWhiteSpace(plan.PlanSummary)
                    ? "BeatLabTrueOverlayCarrier"
                    : plan.PlanSummary + "; BeatLabTrueOverlayCarrier";
            }
            // The authority is embedded in the chain, for example
            // "SceneDirectorPreviewProjection(CommittedSnapshot)" in preview.
            plan.OwnerChainSummary = renderPlan
                ? "HookAuthority>HookExecutionPlan>StructureOnly>SceneDirectorProjection(" + projection.Authority + ")>Renderer"
                : "SceneDirectorPreviewProjection(" + projection.Authority + ")";

            WriteApplyTelemetry(
                renderPlan,
                projection.Authority,
                projectedPlan.RenderEventCount,
                injectedCount,
                removedConflicts,
                removedHookOwned,
                removedInjected,
                projectedPlan.TimelineRevision,
                story.SceneDirectorProjectionSummary ?? string.Empty);

            VideoStoryActivePathProofLogger.LogSceneDirectorOverlayMergeResult(
                plan,
                renderPlan ? "RENDER" : "PREVIEW",
                projection.Authority,
                projectedPlan.RenderEventCount,
                injectedCount,
                removedInjected,
                removedHookOwned,
                removedConflicts,
                projectedPlan.TimelineRevision);

            if (isBeatLabTrueOverlayCarrier)
            {
                // These counts describe the whole plan after the merge. Attached is true when any
                // segment holds a layer, including layers that existed before this call.
                var structureCarrierCount = plan.Segments.Count(VideoStoryEffectPlanResolver.IsStructureOnlyCarrier);
                var visualSegmentCount = plan.Segments.Count(VideoStoryEffectPlanResolver.IsSceneDirectorVisualSegment);
                var fxLayerCount = plan.Segments.Sum(s => s.EffectLayers?.Count ?? 0);
                Log.Information("[BEAT_LAB_RENDER_PLAN_SHAPE_PROOF] StructureCarriers={StructureCarriers} SceneDirectorVisualSegments={SceneDirectorVisualSegments} FxLayers={FxLayers} PlanSource={PlanSource} Attached={Attached}",
                    structureCarrierCount,
                    visualSegmentCount,
                    fxLayerCount,
                    plan.PlanSource ?? "<none>",
                    fxLayerCount > 0);
            }

            if (renderPlan && projectedPlan.RenderEventCount > 0 && injectedCount <= 0)
            {
                Log.Error("[SD_OVERLAY_RENDER_EVENTS_NOT_INJECTED] ProjectionSource={ProjectionSource} TimelineRevision={TimelineRevision} RenderEvents={RenderEvents} Injected={Injected} Action=ContinueButMustFix Reason=ProjectedSceneDirectorEventsDidNotReachRenderPlan",
                    projection.Authority,
                    projectedPlan.TimelineRevision,
                    projectedPlan.RenderEventCount,
                    injectedCount);
                plan.DiagnosticLogSummary = string.IsNullOrWhiteSpace(plan.DiagnosticLogSummary)
                    ? "CarrierRouting=LocalEffectUnresolved"
                    : plan.DiagnosticLogSummary + " | CarrierRouting=LocalEffectUnresolved";
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception yields false. Removals and additions made before the throw are not
            // rolled back, so the plan can be left partly merged.
            Log.Error(ex, "[SCENE_DIRECTOR_RENDER_PROJECTION_FAILED] Mode={Mode} ProjectionSource={ProjectionSource} ProjectionEvents={ProjectionEvents}",
                renderPlan ? "RENDER" : "PREVIEW",
                projection.Authority,
                projectedPlan?.RenderEventCount ?? 0);
            return false;
        }
    }

    private static bool ShouldRebuildStructureFromPreparedTransitions(
        IReadOnlyList<(SceneDirectorEventBase SceneEvent, VideoStoryEffectSegment Segment)> preparedSegments)
    {
        return false;
    }

    /// <summary>
    /// Requires a locked commit owned by one of four timeline truth owners. Sources are tried in
    /// this order: a live user-authority projection built from the committed snapshot, then the
    /// committed snapshot itself, then the projected-plan fallback. Each source must have at least
    /// one render event. renderPlan only changes the label reported when none qualifies.
    /// </summary>
    private static (SceneDirectorProjectedPlan? Plan, string Authority) ResolveProjectionForOverlay(
        VideoStoryCardData story,
        bool renderPlan)
    {
        if (story is null || !story.SceneDirectorRenderOverrideEnabled)
        {
            return (null, "None");
        }

        var state = story.SceneDirectorCommitState;
        var commit = state;
        var ownsLockedTimeline =
            commit is not null
            && commit.ContractLocked
            && (commit.TruthOwner == SceneTruthOwner.Timeline
                || commit.TruthOwner == SceneTruthOwner.TimelineStructureCarrierOnly
                || commit.TruthOwner == SceneTruthOwner.TimelineCameraAuthority
                || commit.TruthOwner == SceneTruthOwner.TimelineShotContractAuthority);
        if (!ownsLockedTimeline)
        {
            return (null, "CommitStateNotLocked");
        }

        var committedSnapshotPlan = story.SceneDirectorCommittedSnapshot?.CommittedProjectedPlan;
        var liveTimelinePlan = TryBuildLiveUserAuthorityProjection(story, committedSnapshotPlan);
        // A null plan makes the lifted comparison false, so a missing live projection falls
        // through to the snapshot without a separate null check.
        if (liveTimelinePlan?.RenderEventCount > 0)
        {
            return (liveTimelinePlan, "LiveTimelineUserAuthority");
        }

        if (committedSnapshotPlan?.RenderEventCount > 0)
        {
            return (committedSnapshotPlan, "CommittedSnapshot");
        }

        var projectedFallback = story.SceneDirectorProjectedPlan;
        if (projectedFallback?.RenderEventCount > 0)
        {
            return (projectedFallback, "ProjectedPlanFallback");
        }


        return (
            null,
            renderPlan
                ? "CommittedRenderProjectionMissing"
                : "CommittedPreviewProjectionMissing");
    }
}
