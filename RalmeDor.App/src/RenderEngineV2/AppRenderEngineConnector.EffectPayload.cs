/*
 * Decides, for one iteration of a video story build, which effect renders, with which parameters,
 * which encoded effect stack and which source images. It starts from the effect chosen for the
 * current timeline instance and refines it in a fixed order. The refinements are media-unit and
 * image-safety fallbacks, active segment selection, filmic parameter merges, demotion of too-short
 * transitions, carrier restoration, local stack encoding after clean-corridor trimming, and hook
 * motion-only cleanup. After that it routes transition anchor images and the primary image, then
 * rejects a transition whose primary and secondary images are the same file. With the Scene
 * Director render override enabled, several of these fallbacks become InvalidOperationExceptions.
 * BuildStructureCarrierDebugSummary supplies the nearby-carrier text used in one of those
 * failures.
 */
using System.IO;
using System.Text.Json;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.App.Services;
using OpenCvSharp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

using System.Windows;
using Serilog;
using RalmeDor.App.RenderEngineV2.VideoStory;
using SysFile = System.IO.File;
using RalmeDor.Core.Obdemex;
using Microsoft.Win32;
using System.IO.Compression;
using System.Net.NetworkInformation;
using RalmeDor.App.Features.SceneDirector.Diagnostics;

namespace RalmeDor.App.RenderEngineV2
{
    public partial class AppRenderEngineConnector
    {
        /// <summary>
        /// Builds the payload for the instance starting at state.CursorSec and lasting
        /// sources.DurationSeconds. Later steps may overwrite effectId, effectParams, stackPayload
        /// and activeSegment as set by earlier steps, so reordering the blocks changes which
        /// decision wins. The method throws InvalidOperationException when a Scene Director
        /// transition or image source cannot be resolved, or when no existing image file is found
        /// in the timeline image route.
        /// </summary>
        private VideoStoryEffectPayload ResolveVideoStoryEffectPayload(
            VideoStoryBuildContext context,
            VideoStoryBuildState state,
            VideoStoryIterationSources sources)
        {
            var vs = context.RenderVs;
            var effectPlan = context.EffectPlan;
            var card = context.Card;
            var cursorSec = state.CursorSec;
            var segDur = sources.DurationSeconds;

            // The resolved effect supplies the starting effect id and params, the owner class and
            // fallback flags for logging, the structure carrier and a pre-encoded stack payload.
            // Everything below refines or replaces these values.
            var resolvedTimelineEffect = ResolveVideoStoryTimelineEffectForInstance(
                vs,
                effectPlan,
                sources.Clip,
                context.TimelineBuildMode,
                cursorSec,
                segDur);

            string? effectId = resolvedTimelineEffect.EffectId;
            Dictionary<string, double>? effectParams = resolvedTimelineEffect.EffectParams;

            // Only video-source builds fall back to the active media unit's effect when the
            // timeline left the effect blank. Image builds skip this, so a unit effect never
            // reaches an image render by this route.
            if (!context.UseImageSources && string.IsNullOrWhiteSpace(effectId))
            {
                if (!string.IsNullOrWhiteSpace(sources.ActiveMediaUnit?.EffectId))
                    effectId = sources.ActiveMediaUnit!.EffectId;
            }

            // Image sources cannot drive a video-only effect. The id is replaced with the fixed
            // motion effect, and the params are dropped because they were tuned for the discarded
            // effect.
            if (context.UseImageSources && VideoStoryEffectCatalog.IsVideoOnly(effectId))
            {
                Log.Warning(
                    "[VS_IMAGE_EFFECT_FALLBACK] Card={CardId} Effect={Effect} Action=FallbackToRevealPrimary",
                    card.Id,
                    effectId);
                effectId = "VS|Motion.CineAnchorFlow";
                effectParams = null;
            }

            // Computed once here. Segment selection, the micro-window demotion, image routing and
            // the returned payload all read this same flag.
            var sceneDirectorVisualOverridePlan = IsSceneDirectorVisualOverridePlan(vs, effectPlan, context.TimelineBuildMode);

            // Outside timeline build mode there is no active segment, so every segment-dependent
            // branch below is skipped.
            var activeSegment = context.TimelineBuildMode
                ? ResolveActiveSegmentForVideoStoryBuild(resolvedTimelineEffect, effectPlan, cursorSec, segDur, sceneDirectorVisualOverridePlan)
                : null;

            if (context.TimelineBuildMode
                && vs.SceneDirectorRenderOverrideEnabled)
            {
                // The key pins the log to card, slide, cursor to the millisecond, segment id and
                // effect. For example, slide 3 at cursor 1.5 gives "…|3|1.500|…". Repeats of the
                // same key are handled by SceneDirectorLogGate over a 20 second window. When it
                // lets one through, the reported suppressed count is written before the verbose
                // line.
                var beatLabRenderKey =
                    $"{card.Id}|{sources.SlideId}|{cursorSec:0.000}|{activeSegment?.Id}|{activeSegment?.EffectId ?? effectId}";

                if (SceneDirectorLogGate.ShouldLog(
                        "SCENE_DIRECTOR_RENDER_SEGMENT_SELECTED",
                        beatLabRenderKey,
                        TimeSpan.FromSeconds(20),
                        out var beatLabRenderSuppressed))
                {
                    SceneDirectorLogGate.WriteSuppressedSummary(
                        Log,
                        "SCENE_DIRECTOR_RENDER_SEGMENT_SELECTED",
                        beatLabRenderKey,
                        beatLabRenderSuppressed,
                        TimeSpan.FromSeconds(20));

                    Log.Verbose(
                        "[SCENE_DIRECTOR_RENDER_SEGMENT_SELECTED] Card={CardId} Slide={SlideId} Start={Start:F3}s Dur={Dur:F3}s SegmentRole={Role} SegmentEffect={Effect} OwnerClass={OwnerClass} CarrierUsed={CarrierUsed} DefaultFallback={DefaultFallback}",
                        card.Id,
                        sources.SlideId,
                        cursorSec,
                        segDur,
                        activeSegment?.Role.ToString() ?? "<none>",
                        activeSegment?.EffectId ?? effectId ?? "<none>",
                        resolvedTimelineEffect.SelectedOwnerClass,
                        resolvedTimelineEffect.UsedStructureFallback ? "true" : "false",
                        resolvedTimelineEffect.UsedUnexpectedDefaultFallback ? "true" : "false");
                }
            }
            // The first merge folds the plan's and the chosen segment's filmic values into
            // whatever params the earlier steps left.
            effectParams = MergeFilmicEffectParams(effectParams, effectPlan, activeSegment);

            // A transition segment shorter than SceneDirectorMinimumWindowSeconds is demoted to
            // the plan's default motion effect, or the fixed motion id when there is no plan. The
            // params are rebuilt while activeSegment still points at the transition segment. Only
            // after that is the segment swapped: to the structure carrier under a visual override
            // plan, otherwise to null.
            if (activeSegment != null
                && activeSegment.Role == VideoStoryEffectRole.Transition
                && segDur < SceneDirectorMinimumWindowSeconds)
            {
                Log.Warning(
                    "[VS_BUILD_TRANSITION_MICRO_WINDOW] Card={CardId} Slide={SlideId} Dur={Dur:F3} Phase={Phase} Action=FallbackToMotion",
                    card.Id,
                    sources.SlideId,
                    segDur,
                    activeSegment.Phase);
                effectId = effectPlan?.DefaultMotionEffectId ?? "VS|Motion.CineAnchorFlow";
                effectParams = sceneDirectorVisualOverridePlan ? null : MergeFilmicEffectParams(null, effectPlan, activeSegment);
                activeSegment = sceneDirectorVisualOverridePlan ? resolvedTimelineEffect.StructureCarrier : null;
            }

            // Merges again against the segment as it now stands. When the micro-window branch
            // swapped in the carrier, the carrier's filmic values are applied here.
            effectParams = MergeFilmicEffectParams(effectParams, effectPlan, activeSegment);

            // A structure fallback with no active segment would otherwise lose the carrier's
            // effect layers. Reinstating the carrier lets the local stack encoding below still see
            // them.
            if (activeSegment == null
                && resolvedTimelineEffect.UsedStructureFallback
                && CanUseSceneDirectorCarrierStackPayload(resolvedTimelineEffect.StructureCarrier))
            {
                activeSegment = resolvedTimelineEffect.StructureCarrier;
                effectParams = MergeFilmicEffectParams(effectParams, effectPlan, activeSegment);

                Log.Information(
                    "[BEAT_LAB_STACK_CARRIER_RESTORED] Card={CardId} Slide={SlideId} Carrier={CarrierId} Layers={Layers} Reason=StructureFallbackMustCarryBeatFxStackPayload",
                    card.Id,
                    sources.SlideId,
                    activeSegment?.Id ?? "<none>",
                    activeSegment?.EffectLayers?.Count ?? 0);
            }

            // The default stack payload is the one produced by timeline resolution. The local
            // encoding block may replace it or clear it.
            var stackPayload = resolvedTimelineEffect.EffectStackPayloadJson;

            // Reused twice below: once to let a structure-only carrier pass the next gate, and
            // once as an alternative to image sources or the visual override.
            var useActiveSegmentId = CanUseSceneDirectorCarrierStackPayload(activeSegment);

            // Local stack encoding needs all three of these: timeline mode and a segment; a
            // segment that is not a structure-only carrier, or one whose carrier payload is
            // usable; and image sources, the visual override plan, or a usable carrier.
            if (context.TimelineBuildMode
                && activeSegment != null
                && (!VideoStoryEffectPlanResolver.IsStructureOnlyCarrier(activeSegment)
                    || useActiveSegmentId)
                && (context.UseImageSources
                    || sceneDirectorVisualOverridePlan
                    || useActiveSegmentId))
            {
                // A segment with a blank effect falls back to the plan's default motion or the
                // fixed motion id. The result is then passed through the image-safe normalizer
                // with that same fallback.
                var segmentEffectId = !string.IsNullOrWhiteSpace(activeSegment!.EffectId)
                    ? activeSegment.EffectId
                    : effectPlan?.DefaultMotionEffectId ?? "VS|Motion.CineAnchorFlow";
                segmentEffectId = NormalizeVideoStoryImageSafeEffectId(
                    segmentEffectId,
                    effectPlan?.DefaultMotionEffectId ?? "VS|Motion.CineAnchorFlow");

                // Trims or removes layers that fall inside transition clean corridors for this
                // instance's window, and reports the counts. A null result keeps the original
                // segment.
                var stackSegment = SceneDirectorTransitionCleanCorridorRuntime.SanitizeForInstance(
                    effectPlan,
                    activeSegment,
                    cursorSec,
                    segDur,
                    out var transitionCorridorReport)
                    ?? activeSegment;

                // The corridor counts are written into effectParams, created case-insensitive when
                // absent. This makes the trim visible downstream of this method, not only in the
                // log.
                if (transitionCorridorReport.Changed)
                {
                    effectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    effectParams["sceneDirectorTransitionCleanCorridorPayloadTrimmed"] = 1.0;
                    effectParams["sceneDirectorTransitionCleanCorridorRemovedLayers"] = transitionCorridorReport.RemovedLayers;
                    effectParams["sceneDirectorTransitionCleanCorridorTrimmedLayers"] = transitionCorridorReport.TrimmedLayers;
                    effectParams["sceneDirectorTransitionCleanCorridorViolations"] = transitionCorridorReport.ViolationsAfterTrim;

                    Log.Information(
                        "[SD_TRANSITION_CLEAN_CORRIDOR_STACK_GUARD] Card={CardId} Slide={SlideId} Segment={SegmentId} Effect={EffectId} Start={Start:F3} Duration={Duration:F3} Zones={Zones} OriginalLayers={OriginalLayers} OutputLayers={OutputLayers} Trimmed={Trimmed} Removed={Removed} ViolationsAfterTrim={Violations} Reason=PayloadEncoderTargetLockGuard",
                        card.Id,
                        sources.SlideId,
                        activeSegment?.Id ?? "<none>",
                        activeSegment?.EffectId ?? "<none>",
                        cursorSec,
                        segDur,
                        transitionCorridorReport.Zones,
                        transitionCorridorReport.OriginalLayers,
                        transitionCorridorReport.OutputLayers,
                        transitionCorridorReport.TrimmedLayers,
                        transitionCorridorReport.RemovedLayers,
                        transitionCorridorReport.ViolationsAfterTrim);
                }

                // Sanitizing can leave no layers even though the segment had some and corridor
                // zones existed. In that case the payload inherited from timeline resolution is
                // cleared, so those layers are not rendered through it. If the segment had no
                // layers to begin with, the inherited payload is kept.
                var sanitizedHasLayers = stackSegment.EffectLayers != null && stackSegment.EffectLayers.Count > 0;
                if (!sanitizedHasLayers
                    && transitionCorridorReport.OriginalLayers > 0
                    && transitionCorridorReport.Zones > 0)
                {
                    stackPayload = null;
                    Log.Information(
                        "[SD_TRANSITION_TARGET_LOCK_HOLD] Card={CardId} Slide={SlideId} Segment={SegmentId} Start={Start:F3} Duration={Duration:F3} Action=SuppressLocalStackPayload Reason=AllLocalLayersInsideTransitionCleanCorridor",
                        card.Id,
                        sources.SlideId,
                        activeSegment?.Id ?? "<none>",
                        cursorSec,
                        segDur);
                }

                // Encoding runs only when layers survived, anchored to this instance's cursor and
                // duration, under the render effect id chosen for the stack.
                if (sanitizedHasLayers)
                {
                    var stackRenderEffectId = ResolveSceneDirectorCarrierStackRenderEffectId(
                        stackSegment,
                        segmentEffectId,
                        effectId,
                        effectPlan?.DefaultMotionEffectId);

                    stackPayload = VideoStoryEffectStackPayloadCodec.EncodeLocalSegment(
                        stackSegment,
                        cursorSec,
                        segDur,
                        stackRenderEffectId);

                    if (!string.IsNullOrWhiteSpace(stackPayload))
                    {
                        Log.Information(
                            "[BEAT_LAB_STACK_PAYLOAD_READY] Card={CardId} Slide={SlideId} Effect={EffectId} StackEffect={StackEffectId} Segment={SegmentId} Layers={Layers} PayloadBytes={PayloadBytes}",
                            card.Id,
                            sources.SlideId,
                            effectId ?? "<null>",
                            stackRenderEffectId,
                            stackSegment.Id ?? "<none>",
                            stackSegment.EffectLayers?.Count ?? 0,
                            stackPayload.Length);

                        // A blank effect, a pass-through effect, or an effect differing from the
                        // stack's render id would not run the encoded stack. So effectId is
                        // switched to stackRenderEffectId. For example, effectId "A" with stack id
                        // "B" leaves effectId "B". A matching id is left unchanged.
                        if (string.IsNullOrWhiteSpace(effectId)
                            || VideoStoryEffectCatalog.IsPassThrough(effectId)
                            || !string.Equals(effectId, stackRenderEffectId, StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Verbose(
                                "[VS_BUILD_STACK_PAYLOAD_FORCED] Card={CardId} Slide={SlideId} Effect={Effect} StackEffect={StackEffect} SegmentEffect={SegmentEffect} Layers={Layers} Action=UseStackRunner",
                                card.Id,
                                sources.SlideId,
                                effectId ?? "<null>",
                                stackRenderEffectId,
                                segmentEffectId,
                                stackSegment.EffectLayers!.Count);
                            effectId = stackRenderEffectId;
                        }

                        // The video-carrier log fires only when the segment's own params hold
                        // sceneDirectorVideoCarrier at 1.0 or above. A missing key or a lower
                        // value skips it.
                        if (stackSegment.EffectParams != null
                            && stackSegment.EffectParams.TryGetValue("sceneDirectorVideoCarrier", out var videoCarrierFlag)
                            && videoCarrierFlag >= 1.0)
                        {
                            Log.Information(
                                "[VS_SD_VIDEO_CARRIER_STACK_PAYLOAD] Card={CardId} Slide={SlideId} Segment={SegmentId} Effect={Effect} Layers={Layers} Start={Start:F3}s Dur={Dur:F3}s Action=RenderSceneDirectorEffectsOverVideo",
                                card.Id,
                                sources.SlideId,
                                stackSegment.Id ?? "<none>",
                                stackRenderEffectId,
                                stackSegment.EffectLayers!.Count,
                                cursorSec,
                                segDur);
                        }
                    }
                }
            }

            // Hook motion-only cleanup applies only in timeline build mode, even when the context
            // flag is set.
            var hookMotionOnly = context.SceneDirectorHookMotionOnly && context.TimelineBuildMode;

            if (hookMotionOnly)
            {
                // A non-blank stack payload on a carrier that can use it keeps its effect id,
                // params and payload untouched. The log only records that the stack was kept.
                if (!string.IsNullOrWhiteSpace(stackPayload) && CanUseSceneDirectorCarrierStackPayload(activeSegment))
                {
                    Log.Information(
                        "[BEAT_LAB_FX_STACK_EFFECT_PRESERVED] Card={CardId} Slide={SlideId} Effect={EffectId} Segment={SegmentId} Layers={Layers} Reason=CarrierStackPayloadMustOwnRenderer",
                        card.Id,
                        sources.SlideId,
                        effectId ?? "<null>",
                        activeSegment?.Id ?? "<none>",
                        activeSegment?.EffectLayers?.Count ?? 0);
                }
                else
                {
                    // Must be evaluated before effectId is replaced on the next line, because
                    // IsMotionLikeEffect checks the effect chosen so far, not the clean base
                    // effect.
                    var isMotionOwner = activeSegment?.Role == VideoStoryEffectRole.Motion
                                        || IsMotionLikeEffect(effectId);

                    effectId = ResolveSceneDirectorCleanBaseEffectId(effectPlan, activeSegment, context.UseImageSources);

                    if (isMotionOwner)
                    {
                        // Motion owners keep any params they already have. Only when none are left
                        // are they copied from the segment, and only if the segment's own effect
                        // is motion-like. The copy is case-insensitive, so later writes do not
                        // touch the segment's dictionary.
                        if (effectParams == null || effectParams.Count == 0)
                        {
                            if (activeSegment?.EffectParams != null
                                && IsMotionLikeEffect(activeSegment.EffectId))
                            {
                                effectParams = new Dictionary<string, double>(
                                    activeSegment.EffectParams,
                                    StringComparer.OrdinalIgnoreCase);
                            }
                        }
                    }
                    else
                    {
                        // Non-motion owners keep only the clean base effect: both params and stack
                        // payload are dropped.
                        effectParams = null;
                        stackPayload = null;
                    }
                }
            }

            // Transition anchor paths stay null and the flag stays false unless the image-timeline
            // transition branch below resolves them.
            string? transitionPrimaryPath = null;
            string? transitionSecondaryPath = null;
            var transitionUsesAnchorImages = false;

            // Anchor routing applies only to image-source timeline builds outside hook motion-only
            // mode, with an active segment whose current effect the catalog lists as a transition.
            if (!hookMotionOnly
                && context.UseImageSources
                && context.TimelineBuildMode
                && activeSegment != null
                && !string.IsNullOrWhiteSpace(effectId)
                && VideoStoryEffectCatalog.IsTransition(effectId))
            {
                // Source routing may point at a segment other than the active one. The active
                // segment is the fallback, so routing always has a segment here.
                var transitionRoutingSegment = ResolveSceneDirectorSourceRoutingSegment(
                    resolvedTimelineEffect,
                    activeSegment,
                    sceneDirectorVisualOverridePlan) ?? activeSegment;

                transitionUsesAnchorImages = TryResolveSceneDirectorTransitionCompatibleSourcePaths(
                    card,
                    vs,
                    context.AdaptiveMediaUnits,
                    transitionRoutingSegment,
                    out transitionPrimaryPath,
                    out transitionSecondaryPath);

                // Both anchor paths must be non-blank and exist on disk. Otherwise the Scene
                // Director override throws. Without the override, the transition is demoted to
                // default motion and all transition and stack state is cleared.
                if (!transitionUsesAnchorImages
                    || string.IsNullOrWhiteSpace(transitionPrimaryPath)
                    || !SysFile.Exists(transitionPrimaryPath)
                    || string.IsNullOrWhiteSpace(transitionSecondaryPath)
                    || !SysFile.Exists(transitionSecondaryPath))
                {
                    if (vs.SceneDirectorRenderOverrideEnabled)
                    {
                        Log.Error(
                            "[VS_SD_TRANSITION_SOURCE_UNRESOLVED] Card={CardId} Effect={EffectId} Phase={Phase} PrimaryPhase={PrimaryPhase} SecondaryPhase={SecondaryPhase} PrimaryPath={PrimaryPath} SecondaryPath={SecondaryPath} Action=BlockRender Reason=NoSilentFallbackAllowed",
                            card.Id,
                            effectId ?? "<null>",
                            transitionRoutingSegment.Phase,
                            transitionRoutingSegment.PrimaryPhaseKey ?? "<null>",
                            transitionRoutingSegment.SecondaryPhaseKey ?? "<null>",
                            transitionPrimaryPath ?? "<null>",
                            transitionSecondaryPath ?? "<null>");

                        throw new InvalidOperationException(
                            $"[VS_SD_TRANSITION_SOURCE_UNRESOLVED] Card={card.Id} Effect={effectId ?? "<null>"} Phase={transitionRoutingSegment.Phase} PrimaryPhase={transitionRoutingSegment.PrimaryPhaseKey ?? "<null>"} SecondaryPhase={transitionRoutingSegment.SecondaryPhaseKey ?? "<null>"} Fix=Scene Director transition must resolve exact Hook boundary source images before render.");
                    }

                    Log.Warning(
                        "[VS_TRANSITION_SOURCE_FALLBACK] Card={CardId} Effect={EffectId} Phase={Phase} PrimaryPhase={PrimaryPhase} SecondaryPhase={SecondaryPhase} Action=FallbackToMotion CompatibilityMode=True",
                        card.Id,
                        effectId,
                        transitionRoutingSegment.Phase,
                        transitionRoutingSegment.PrimaryPhaseKey ?? "<null>",
                        transitionRoutingSegment.SecondaryPhaseKey ?? "<null>");

                    effectId = effectPlan?.DefaultMotionEffectId ?? "VS|Motion.CineAnchorFlow";
                    effectParams = null;
                    stackPayload = null;
                    transitionPrimaryPath = null;
                    transitionSecondaryPath = null;
                    transitionUsesAnchorImages = false;
                }
                else
                {
                    Log.Debug(
                        "[VS_TRANSITION_SOURCE_OK] Card={CardId} Effect={EffectId} Phase={Phase} PrimaryPhase={PrimaryPhase} SecondaryPhase={SecondaryPhase} Mode=AnchorImages",
                        card.Id,
                        effectId,
                        transitionRoutingSegment.Phase,
                        transitionRoutingSegment.PrimaryPhaseKey ?? "<null>",
                        transitionRoutingSegment.SecondaryPhaseKey ?? "<null>");
                }
            }

            // Assigned in each of the three branches below, or the method throws before reaching
            // the return.
            string primaryImagePath;

            // Resolved transition anchors take priority over every other image source.
            if (transitionUsesAnchorImages
                && !string.IsNullOrWhiteSpace(transitionPrimaryPath)
                && SysFile.Exists(transitionPrimaryPath))
            {
                primaryImagePath = transitionPrimaryPath;
            }
            else if (context.UseImageSources
                     && context.TimelineBuildMode
                     && activeSegment != null)
            {
                // Under the visual override plan, a missing routing segment stays null rather than
                // falling back to the active segment. That forces the structure-image lookup below
                // to supply the path.
                var routingSegment = ResolveSceneDirectorSourceRoutingSegment(
                    resolvedTimelineEffect,
                    activeSegment,
                    sceneDirectorVisualOverridePlan) ?? (sceneDirectorVisualOverridePlan ? null : activeSegment);

                // A routing segment counts as a transition when either its role says so or the
                // catalog classifies its effect id.
                var routingIsTransition = routingSegment != null
                    && (routingSegment.Role == VideoStoryEffectRole.Transition
                        || VideoStoryEffectCatalog.IsTransition(routingSegment.EffectId));

                string? resolvedPath = null;
                var pathSource = "Unresolved";

                // The structure-image lookup runs only under the visual override plan and for
                // non-transition routing. Its source label replaces "Unresolved" in pathSource.
                if (sceneDirectorVisualOverridePlan
                    && !routingIsTransition
                    && TryResolveSceneDirectorCurrentStructureImagePath(
                        context,
                        cursorSec,
                        out var structureImagePath,
                        out var structurePathSource,
                        out var recoveredStructureCarrier))
                {
                    resolvedPath = structureImagePath;
                    pathSource = structurePathSource;

                    // Only the tail-extension source gets this warning, gated per key for 45
                    // seconds. The key is formatted invariantly so the cursor text is the same
                    // under any culture.
                    if (string.Equals(pathSource, "SceneDirectorTailCarrierExtension", StringComparison.OrdinalIgnoreCase))
                    {
                        var recoveredTailKey = FormattableString.Invariant($"{card.Id:D}|{recoveredStructureCarrier?.Id}|{cursorSec:0.000}|{effectId ?? "<null>"}");
                        if (SceneDirectorLogGate.ShouldLog(
                                "VS_SD_TAIL_IMAGE_ROUTING_RECOVERED",
                                recoveredTailKey,
                                TimeSpan.FromSeconds(45),
                                out var recoveredTailSuppressed))
                        {
                            SceneDirectorLogGate.WriteSuppressedSummary(
                                Log,
                                "VS_SD_TAIL_IMAGE_ROUTING_RECOVERED",
                                recoveredTailKey,
                                recoveredTailSuppressed,
                                TimeSpan.FromSeconds(45));

                            Log.Warning(
                                "[VS_SD_TAIL_IMAGE_ROUTING_RECOVERED] Card={CardId} Cursor={Cursor:F3}s Effect={EffectId} Carrier={CarrierId} CarrierStart={CarrierStart:F3}s CarrierEnd={CarrierEnd:F3}s Master={Master:F3}s Action=UseLastStructureImage Reason=SceneDirectorEventAfterStructureEnd NoLegacyFallback=True",
                                card.Id,
                                cursorSec,
                                effectId ?? "<null>",
                                recoveredStructureCarrier?.Id ?? "<none>",
                                recoveredStructureCarrier?.StartSeconds ?? 0.0,
                                recoveredStructureCarrier?.EndSeconds ?? 0.0,
                                context.MasterTimelineSeconds);
                        }
                    }
                }

                // With the Scene Director override enabled and no structure path, the build stops
                // here. The legacy phase-image lookups below therefore only ever run with the
                // override disabled.
                if (string.IsNullOrWhiteSpace(resolvedPath)
                    && vs.SceneDirectorRenderOverrideEnabled)
                {
                    var carrierSummary = BuildStructureCarrierDebugSummary(context.EffectPlan, cursorSec);
                    var validImages = context.ValidImageSlides?.Count ?? 0;

                    Log.Error(
                        "[VS_SD_IMAGE_ROUTING_FAILED] Card={CardId} Cursor={Cursor:F3}s Phase={Phase} PrimaryPhase={PrimaryPhase} SecondaryPhase={SecondaryPhase} ActiveEffect={EffectId} RoutingSource={RoutingSource} ValidImages={ValidImages} ActiveSegmentId={SegmentId} ActiveSegmentStart={SegmentStart:F3}s ActiveSegmentEnd={SegmentEnd:F3}s CarrierDebug={CarrierDebug} Action=BlockRender Reason=NoExactStructureImagePath NoLegacyFallback=True Fix={Fix}",
                        card.Id,
                        cursorSec,
                        routingSegment?.Phase.ToString() ?? "<none>",
                        routingSegment?.PrimaryPhaseKey ?? "<null>",
                        routingSegment?.SecondaryPhaseKey ?? "<null>",
                        effectId ?? "<null>",
                        pathSource,
                        validImages,
                        routingSegment?.Id ?? "<null>",
                        routingSegment?.StartSeconds ?? 0.0,
                        routingSegment?.EndSeconds ?? 0.0,
                        carrierSummary,
                        "Scene Director render requires an exact structure carrier with a resolvable image index. Check restored-card timing map, carrier phase keys and image count.");

                    throw new InvalidOperationException(
                        $"[VS_SD_IMAGE_ROUTING_FAILED] Card={card.Id} Cursor={cursorSec:F3}s Phase={routingSegment?.Phase.ToString() ?? "<none>"} PrimaryPhase={routingSegment?.PrimaryPhaseKey ?? "<null>"} SecondaryPhase={routingSegment?.SecondaryPhaseKey ?? "<null>"} CarrierDebug={carrierSummary} Fix=Scene Director render requires exact Hook structure image routing. Legacy image fallback is disabled.");
                }

                // Without the override, the primary phase key is tried first. The secondary key is
                // tried only when the primary produced nothing.
                if (string.IsNullOrWhiteSpace(resolvedPath)
                    && !vs.SceneDirectorRenderOverrideEnabled
                    && routingSegment != null)
                {
                    // Legacy V2 mode only. Scene Director remains exact-carrier-only above.
                    resolvedPath = ResolveVideoStoryPhaseImage(
                        card,
                        vs,
                        routingSegment.PrimaryPhaseKey);

                    if (!string.IsNullOrWhiteSpace(resolvedPath))
                        pathSource = "LegacyPrimaryPhaseImageCompatibility";
                }

                if (!vs.SceneDirectorRenderOverrideEnabled
                    && routingSegment != null
                    && string.IsNullOrWhiteSpace(resolvedPath)
                    && !string.IsNullOrWhiteSpace(routingSegment.SecondaryPhaseKey))
                {
                    // Legacy V2 mode only. Scene Director remains exact-carrier-only above.
                    resolvedPath = ResolveVideoStoryPhaseImage(
                        card,
                        vs,
                        routingSegment.SecondaryPhaseKey);

                    if (!string.IsNullOrWhiteSpace(resolvedPath))
                        pathSource = "LegacySecondaryPhaseImageCompatibility";
                }

                // A resolved path must also exist on disk. Otherwise, without the override, the
                // iteration's own image slide is used if its file exists. In every remaining case
                // the build throws, including an override path that is non-blank but missing.
                if (!string.IsNullOrWhiteSpace(resolvedPath) && SysFile.Exists(resolvedPath))
                {
                    primaryImagePath = resolvedPath;
                }
                else
                {
                    if (!vs.SceneDirectorRenderOverrideEnabled
                        && !string.IsNullOrWhiteSpace(sources.ImageSlide?.ImagePath)
                        && SysFile.Exists(sources.ImageSlide!.ImagePath))
                    {
                        primaryImagePath = sources.ImageSlide.ImagePath;
                        pathSource = "IterationImageSlideFallbackCompatibility";
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            $"[VS_TIMELINE_IMAGE_SOURCE_UNRESOLVED] Card={card.Id} Cursor={cursorSec:F3} Phase={routingSegment?.Phase.ToString() ?? "<none>"} PrimaryPhase={routingSegment?.PrimaryPhaseKey ?? "<null>"} SecondaryPhase={routingSegment?.SecondaryPhaseKey ?? "<null>"} RoutingSource={pathSource} SceneDirectorOverride={vs.SceneDirectorRenderOverrideEnabled} Fix=Resolve a committed image source before render.");
                    }
                }

                // Success is logged only under the override, with the route label that produced
                // the image.
                if (vs.SceneDirectorRenderOverrideEnabled)
                {
                    Log.Verbose(
                        "[VS_SD_IMAGE_ROUTING_OK] Card={CardId} Cursor={Cursor:F3}s Phase={Phase} PrimaryPhase={PrimaryPhase} SecondaryPhase={SecondaryPhase} Image={ImagePath} RoutingSource={RoutingSource}",
                        card.Id,
                        cursorSec,
                        routingSegment?.Phase.ToString() ?? "<none>",
                        routingSegment?.PrimaryPhaseKey ?? "<null>",
                        routingSegment?.SecondaryPhaseKey ?? "<null>",
                        primaryImagePath,
                        pathSource);
                }
            }
            else
            {
                // Video-source and non-timeline builds take the iteration slide's path directly,
                // or an empty string when there is no slide. No existence check is made here.
                primaryImagePath = sources.ImageSlide?.ImagePath ?? string.Empty;
            }

            // After anchors, primaryImagePath equals the transition's primary path, so this
            // catches anchors that resolved to the same file, compared case-insensitively. The
            // transition is demoted to default motion and its state cleared. primaryImagePath
            // keeps its value.
            if (!string.IsNullOrWhiteSpace(transitionSecondaryPath)
                && SysFile.Exists(transitionSecondaryPath)
                && string.Equals(primaryImagePath, transitionSecondaryPath, StringComparison.OrdinalIgnoreCase))
            {
                Log.Warning(
                    "[VS_TRANSITION_SOURCE_DUPLICATE] Card={CardId} Effect={EffectId} Phase={Phase} PrimaryPhase={PrimaryPhase} SecondaryPhase={SecondaryPhase} Action=FallbackToMotion",
                    card.Id,
                    effectId ?? "<null>",
                    activeSegment?.Phase.ToString() ?? "<none>",
                    activeSegment?.PrimaryPhaseKey ?? "<null>",
                    activeSegment?.SecondaryPhaseKey ?? "<null>");

                effectId = effectPlan?.DefaultMotionEffectId ?? "VS|Motion.CineAnchorFlow";
                effectParams = null;
                stackPayload = null;
                transitionPrimaryPath = null;
                transitionSecondaryPath = null;
                transitionUsesAnchorImages = false;
            }

            // The payload carries the final values after every override above.
            // SceneDirectorVisualOverrideActive is the plan flag computed near the start, not a
            // record of which branch ran.
            return new VideoStoryEffectPayload
            {
                EffectId = effectId,
                EffectParams = effectParams,
                ActiveSegment = activeSegment,
                EffectStackPayloadJson = stackPayload,
                PrimaryImagePath = primaryImagePath,
                TransitionPrimaryPath = transitionPrimaryPath,
                TransitionSecondaryPath = transitionSecondaryPath,
                TransitionUsesAnchorImages = transitionUsesAnchorImages,
                SceneDirectorVisualOverrideActive = sceneDirectorVisualOverridePlan
            };

        }

        /// <summary>
        /// Describes up to four structure-only carriers closest to the cursor, for the
        /// image-routing failure message. Distance is the smaller gap to a carrier's start or end.
        /// At cursor 5, a carrier spanning 5.5–8 (gap 0.5) ranks before one spanning 4–6 (gap 1).
        /// One spanning 0–10 has gap 5 even though it contains the cursor.
        /// </summary>
        private static string BuildStructureCarrierDebugSummary(
            VideoStoryEffectPlan? effectPlan,
            double cursorSec)
        {
            // A missing plan, missing segments or an empty segment list each yield the same fixed
            // marker.
            if (effectPlan == null || effectPlan.Segments == null || effectPlan.Segments.Count == 0)
            {
                return "NoEffectPlanOrSegments";
            }

            // A negative cursor is measured from 0.
            var cursor = Math.Max(0.0, cursorSec);
            var ordered = effectPlan.Segments
                .Where(x => x != null)
                .Where(IsStructureOnlyCarrierSegment)
                .OrderBy(x => Math.Min(Math.Abs(x.StartSeconds - cursor), Math.Abs(x.EndSeconds - cursor)))
                .Take(4)
                .Select(x => $"{x.Id ?? "<id>"}:{FormatSecondsInvariant(x.StartSeconds)}-{FormatSecondsInvariant(x.EndSeconds)}:{x.PrimaryPhaseKey ?? "<p>"}->{x.SecondaryPhaseKey ?? "<s>"}:role={x.Role}:phase={x.Phase}")
                .ToArray();

            // Segments exist but none is a structure-only carrier, so the total segment count is
            // reported instead.
            if (ordered.Length == 0)
            {
                return $"NoStructureCarriers SegmentCount={effectPlan.Segments.Count}";
            }

            // Each entry reads id:start-end:primary->secondary:role=…:phase=…, with <id>, <p> and
            // <s> in place of null values, and entries are separated by semicolons.
            return string.Join(";", ordered);
        }
    }
}
