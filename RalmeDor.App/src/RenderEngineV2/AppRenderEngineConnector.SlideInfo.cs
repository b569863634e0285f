/*
 * Builds the render description for one video-story slide. It picks the primary media source (a
 * dedicated Scene Director baked video, a clip from the active media unit or clip, or a still
 * image) and sets its speed, loop mode, audio and effect payload. The slide then goes through
 * three post-passes in a fixed order: transition payload scrubbing, effect-contract validation
 * with pass-through fallback, and base-motion mode. The remaining helpers decide whether a Scene
 * Director visual override applies, choose which effect segment drives a time window, and turn the
 * timeline cursor into a seek offset within the source. Several methods write into parameter
 * dictionaries in place, and the slide and the payload can hold the same dictionary instance.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Serilog;
using RalmeDor.App.RenderEngineV2.VideoStory;
using RalmeDor.Core;
using RalmeDor.Core.RenderEngineV2;
using RalmeDor.Core.RenderEngineV2.Effects;
using RalmeDor.Core.RenderEngineV2.Jobs;
using RalmeDor.Core.RenderEngineV2.Media;
using RalmeDor.Core.Obdemex.Enums;
using RalmeDor.Core.Obdemex.Models;
using RalmeDor.Core.Obdemex.Models.VideoStory;
using RalmeDor.Core.Obdemex.SceneDirector;
using RalmeDor.Core.Obdemex.Models.SceneDirector;
using Svg.Skia;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using SysColor = System.Windows.Media.Color;
using SysPoint = System.Windows.Point;

namespace RalmeDor.App.RenderEngineV2
{
    public partial class AppRenderEngineConnector
    {
        /// <summary>
        /// Returns a new slide each call but can replace or modify the payload's EffectParams and
        /// stack JSON along the way. A dedicated Scene Director source overrides everything else.
        /// It gives speed 1.0, loop Once, no original audio, and the pass-through effect with no
        /// params or stack payload.
        /// </summary>
        private static SlideRenderInfo CreateVideoStorySlideInfo(
            VideoStoryBuildContext context,
            VideoStoryBuildState state,
            VideoStoryIterationSources sources,
            VideoStoryEffectPayload payload)
        {
            // In video mode the payload's params are replaced by a copy carrying videoSourceMode
            // and the card's base-motion settings. The dictionary it held before is not modified.
            if (!context.UseImageSources)
                payload.EffectParams = ForceVideoSourceParams(payload.EffectParams, context.RenderVs);
            // When this reports a dedicated source, its path and offset are used for the primary
            // source and every later neutral-value branch below keys off this flag.
            bool hasSceneDirectorDedicatedSource = TryResolveSceneDirectorAmbientBakedSource(
                payload,
                state.CursorSec,
                out string sceneDirectorSourcePath,
                out double sceneDirectorSourceOffsetSeconds);

            // Source choice: dedicated source first, then video only when neither image sources
            // nor transition anchor images are in use, otherwise the payload's image. The video
            // path falls back from unit to clip to an empty string, and a duration of 0.001 s or
            // less is passed as null. For speed, a unit speed of 0 with clip speed 1.5 gives 1.5;
            // with no unit and no clip it gives 1.0.
            var info = new SlideRenderInfo
            {
                Id = sources.SlideId,
                PrimarySource = hasSceneDirectorDedicatedSource
                    ? new VideoMediaSource(
                        sources.SlideId,
                        sceneDirectorSourcePath,
                        sceneDirectorSourceOffsetSeconds,
                        sources.DurationSeconds)
                    : !context.UseImageSources && !payload.TransitionUsesAnchorImages
                        ? new VideoMediaSource(
                            sources.SlideId,
                            sources.ActiveMediaUnit?.SourcePath ?? sources.Clip?.VideoPath ?? string.Empty,
                            ResolveVideoStorySourceStartOffsetSeconds(context, state, sources),
                            sources.DurationSeconds > 0.001 ? sources.DurationSeconds : null,
                            sources.ActiveMediaUnit?.ResolveVisualAnchorPath())
                        : new ImageMediaSource(sources.SlideId, payload.PrimaryImagePath),
                DurationSeconds = sources.DurationSeconds,
                PlaybackSpeed = !context.UseImageSources && !hasSceneDirectorDedicatedSource
                    ? sources.ActiveMediaUnit?.PlaybackSpeed > 0
                        ? sources.ActiveMediaUnit.PlaybackSpeed
                        : sources.Clip?.PlaybackSpeed ?? 1.0
                    : 1.0,
                LoopMode = !hasSceneDirectorDedicatedSource
                    ? context.UseImageSources
                        ? VideoStoryLoopMode.Once
                        : sources.ActiveMediaUnit?.LoopMode ?? sources.Clip?.LoopMode ?? VideoStoryLoopMode.Once
                    : VideoStoryLoopMode.Once,
                UseOriginalAudio = ResolveVideoStoryUseOriginalAudio(context, sources, hasSceneDirectorDedicatedSource),
                EffectId = hasSceneDirectorDedicatedSource ? "VS|PassThrough" : payload.EffectId,
                EffectParams = hasSceneDirectorDedicatedSource ? null : payload.EffectParams,
                EffectStackPayloadJson = hasSceneDirectorDedicatedSource ? null : payload.EffectStackPayloadJson,
            };

            // The secondary image is attached only when its path names an existing file. The "-B"
            // suffix keeps its id distinct from the primary's.
            if (!string.IsNullOrWhiteSpace(payload.TransitionSecondaryPath) && File.Exists(payload.TransitionSecondaryPath))
                info.SecondarySource = new ImageMediaSource(sources.SlideId + "-B", payload.TransitionSecondaryPath);

            // Runs before validation, so the contract check below sees the slide after any stack
            // payload has been stripped.
            ScrubSceneDirectorLocalPayloadFromTransitionSlide(context, state, sources, payload, info);
            // A whitespace or empty effect id skips the check. A failing key degrades the slide to
            // pass-through, dropping params, stack payload and secondary source, and logs the
            // contract name and reason.
            if (!string.IsNullOrWhiteSpace(info.EffectId) &&
                !EffectRegistry.TryValidateEffectKeyForSlide(info.EffectId, info, out string validationReason))
            {
                var contract = EffectRegistry.GetEffectKeyContract(info.EffectId);
                Log.Warning(
                    "[VS_BUILD_EFFECT_CONTRACT_FALLBACK] Card={CardId} Slide={SlideId} Effect={Effect} Contract={Contract} Reason={Reason} Primary={Primary} Secondary={Secondary} Action=PassThrough",
                    context.Card.Id,
                    sources.SlideId,
                    info.EffectId,
                    contract.Name,
                    validationReason,
                    info.PrimarySource?.GetType().Name ?? "<null>",
                    info.SecondarySource?.GetType().Name ?? "<null>");

                info.EffectId = "VS|PassThrough";
                info.EffectParams = null;
                info.EffectStackPayloadJson = null;
                info.SecondarySource = null;
            }

            // Runs last, so base-motion keys land on the final params. If the fallback above
            // nulled them, a fresh dictionary is created there.
            ApplySceneDirectorBaseMotionModeToFinalSlide(context, info);

            // Diagnostic only. The late-guard and final-lock values are logged as 0 when the
            // params lack those keys.
            if (context.UseImageSources)
            {
                Log.Verbose(
                    "[VS_BUILD_IMAGE_SEGMENT] Card={CardId} Slide={SlideId} Start={Start:F3} Dur={Dur:F3} Effect={Effect} Phase={Phase} Primary={Primary} Secondary={Secondary} Filmic={Filmic} LateGuard={LateGuard} FinalLock={FinalLock}",
                    context.Card.Id,
                    sources.SlideId,
                    state.CursorSec,
                    sources.DurationSeconds,
                    payload.EffectId ?? "<null>",
                    payload.ActiveSegment?.Phase.ToString() ?? "<none>",
                    payload.PrimaryImagePath,
                    payload.TransitionSecondaryPath ?? "<none>",
                    context.EffectPlan?.FilmicHookStrategy ?? string.Empty,
                    payload.EffectParams != null && payload.EffectParams.TryGetValue("filmicLateRevealGuard", out double filmicLateRevealGuard) ? filmicLateRevealGuard : 0.0,
                    payload.EffectParams != null && payload.EffectParams.TryGetValue("filmicReadableFinalLock", out double filmicReadableFinalLock) ? filmicReadableFinalLock : 0.0);
            }

            // Image timeline builds log the segment's phase keys. Video builds log the source path
            // and the unit's segment start, which is not the computed seek offset passed to the
            // source.
            if (context.UseImageSources && context.TimelineBuildMode && payload.ActiveSegment != null)
            {
                var segment = payload.ActiveSegment;
                Log.Verbose(
                    "[VS_BUILD_SEGMENT_MAP] Card={CardId} Slide={SlideId} Cursor={Cursor:F3} Dur={Dur:F3} Phase={Phase} Role={Role} Primary={Primary} Secondary={Secondary} Effect={Effect}",
                    context.Card.Id,
                    sources.SlideId,
                    state.CursorSec,
                    sources.DurationSeconds,
                    segment.Phase,
                    segment.Role,
                    segment.PrimaryPhaseKey ?? "<null>",
                    segment.SecondaryPhaseKey ?? "<null>",
                    payload.EffectId);
            }
            else if (!context.UseImageSources)
            {
                Log.Verbose(
                    "[VS_BUILD_VIDEO_SEGMENT] Card={CardId} Slide={SlideId} Cursor={Cursor:F3} Dur={Dur:F3} Effect={Effect} Source={Source} Offset={Offset:F3} Anchor={Anchor}",
                    context.Card.Id,
                    sources.SlideId,
                    state.CursorSec,
                    sources.DurationSeconds,
                    info.EffectId ?? "<null>",
                    sources.ActiveMediaUnit?.SourcePath ?? sources.Clip?.VideoPath ?? "<null>",
                    sources.ActiveMediaUnit?.SegmentStartSeconds ?? 0.0,
                    sources.ActiveMediaUnit?.ResolveVisualAnchorPath() ?? "<none>");
            }

            return info;
        }

        /// <summary>
        /// Original audio applies only to real video sources. It is false on null inputs, in image
        /// mode, or with a baked ambient source. A present unit's flag is used even when false, so
        /// the clip's flag is read only when there is no unit. The card's raw-video keep-audio
        /// setting turns audio on only in video source mode.
        /// </summary>
        private static bool ResolveVideoStoryUseOriginalAudio(
            VideoStoryBuildContext context,
            VideoStoryIterationSources sources,
            bool useAmbientBakedSource)
        {
            if (context == null || sources == null || context.UseImageSources || useAmbientBakedSource)
                return false;

            bool useOriginalAudio = sources.ActiveMediaUnit?.UseOriginalAudio ?? sources.Clip?.UseOriginalAudio ?? false;
            bool rawVideoKeepAudio = context.VideoSourceMode && context.RenderVs?.RawVideoUseOriginalAudio == true;
            bool result = useOriginalAudio || rawVideoKeepAudio;
            if (result)
            {
                Log.Debug(
                    "[SD_RAW_VIDEO_ORIGINAL_AUDIO_SLIDE_ON] Card={CardId} Slide={SlideId} Unit={Unit} RawVideoKeepAudio={KeepAudio} Source={Source}",
                    context.Card.Id,
                    sources.SlideId ?? "<none>",
                    useOriginalAudio,
                    rawVideoKeepAudio,
                    sources.ActiveMediaUnit?.SourcePath ?? sources.Clip?.VideoPath ?? "<none>");
            }

            return result;
        }
        /// <summary>
        /// Acts only when the active segment is a transition (by role or by catalog lookup) or the
        /// slide's own effect is a transition. Without any stack payload it only stamps the slide's
        /// params. With one, it clears the stack JSON on both objects, stamps both dictionaries and
        /// warns.
        /// </summary>
        private static void ScrubSceneDirectorLocalPayloadFromTransitionSlide(
            VideoStoryBuildContext context,
            VideoStoryBuildState state,
            VideoStoryIterationSources sources,
            VideoStoryEffectPayload payload,
            SlideRenderInfo info)
        {
            if (context == null || payload == null || info == null)
                return;

            bool activeTransition = payload.ActiveSegment != null &&
                                    (payload.ActiveSegment.Role == VideoStoryEffectRole.Transition ||
                                     VideoStoryEffectCatalog.IsTransition(payload.ActiveSegment.EffectId));
            bool slideTransition = !string.IsNullOrWhiteSpace(info.EffectId) &&
                                   VideoStoryEffectCatalog.IsTransition(info.EffectId);
            if (!activeTransition && !slideTransition)
                return;

            bool hadStackPayload = !string.IsNullOrWhiteSpace(info.EffectStackPayloadJson) ||
                                   !string.IsNullOrWhiteSpace(payload.EffectStackPayloadJson);
            if (!hadStackPayload)
            {
                StampTransitionCleanRenderParams(info.EffectParams);
                return;
            }

            // Both are cleared because the check above treated a payload on either object as
            // present.
            info.EffectStackPayloadJson = null;
            payload.EffectStackPayloadJson = null;

            StampTransitionCleanRenderParams(info.EffectParams);
            StampTransitionCleanRenderParams(payload.EffectParams);

            Log.Warning(
                "[VS_SD_TRANSITION_CLEAN_PAYLOAD_STRIPPED] Card={CardId} Slide={SlideId} Cursor={Cursor:F3} Dur={Dur:F3} Effect={Effect} Segment={SegmentId} Reason=AtomicTransitionCorridorNoLocalStackPayload",
                context.Card.Id,
                sources.SlideId,
                state.CursorSec,
                sources.DurationSeconds,
                info.EffectId ?? payload.EffectId ?? "<none>",
                payload.ActiveSegment?.Id ?? "<none>");
        }

        /// <summary>
        /// Null dictionaries are left untouched. Otherwise the method writes seven keys, six flags
        /// at 1.0 and fadeOutSec at 0, overwriting earlier values. Repeated calls on the same
        /// dictionary just rewrite the same values.
        /// </summary>
        private static void StampTransitionCleanRenderParams(Dictionary<string, double>? values)
        {
            if (values == null)
                return;

            values["sceneDirectorTransitionCleanRenderCorridor"] = 1.0;
            values["sceneDirectorTransitionLocalStackSuppressed"] = 1.0;
            values["sceneDirectorTransitionAtomicCorridor"] = 1.0;
            values["sceneDirectorTransitionOrderProgressGuard"] = 1.0;
            values["transitionNoSourceFadeOut"] = 1.0;
            values["transitionForceTargetCommit"] = 1.0;
            values["fadeOutSec"] = 0.0;
        }

        /// <summary>
        /// Applies only in image-source mode with a card present. It normalises the card's
        /// base-motion mode, writes it into the slide's params, and records that it was applied and
        /// whether the mode is Off. When the mode is Off and the effect is motion-like, the slide
        /// becomes pass-through. Its stack payload, secondary source and card effect type are
        /// cleared, but its params, including the flags just written, are kept.
        /// </summary>
        private static void ApplySceneDirectorBaseMotionModeToFinalSlide(
            VideoStoryBuildContext context,
            SlideRenderInfo info)
        {
            if (context?.RenderVs == null || info == null || !context.UseImageSources)
                return;

            var mode = SceneDirectorBaseMotionModeHelper.Normalize(context.RenderVs.SceneDirectorBaseMotionMode);
            // The ??= stores the new case-insensitive dictionary on the slide so the writes below
            // persist.
            var effectParams = info.EffectParams ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            SceneDirectorBaseMotionModeHelper.ApplyToEffectParams(effectParams, mode, videoSourceMode: false);
            effectParams["sceneDirectorFinalRenderBaseMotionModeApplied"] = 1.0;
            effectParams["sceneDirectorFinalRenderBaseMotionOff"] = mode == SceneDirectorBaseMotionMode.Off ? 1.0 : 0.0;

            if (mode != SceneDirectorBaseMotionMode.Off)
                return;

            if (!IsMotionLikeEffect(info.EffectId))
                return;

            string oldEffect = info.EffectId ?? "<null>";
            info.EffectId = "VS|PassThrough";
            info.EffectStackPayloadJson = null;
            info.SecondarySource = null;
            info.CardEffectType = null;

            Log.Information(
                "[SCENE_DIRECTOR_FINAL_BASE_MOTION_SLIDE_HARDENED] Card={CardId} Slide={SlideId} PreviousEffect={PreviousEffect} NewEffect={NewEffect} Mode={Mode} Action=SuppressBaseMotionKeepSceneDirectorEvents",
                context.Card.Id,
                info.Id ?? "<null>",
                oldEffect,
                info.EffectId,
                mode);
        }

        /// <summary>
        /// Always returns a new case-insensitive dictionary, copying any source entries, so the
        /// caller's dictionary is unchanged. A missing card defaults to Director mode before
        /// normalising.
        /// </summary>
        private static Dictionary<string, double> ForceVideoSourceParams(Dictionary<string, double>? source, VideoStoryCardData? story)
        {
            var values = source != null
                ? new Dictionary<string, double>(source, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var mode = SceneDirectorBaseMotionModeHelper.Normalize(story?.SceneDirectorBaseMotionMode ?? SceneDirectorBaseMotionMode.Director);
            values["videoSourceMode"] = 1;
            SceneDirectorBaseMotionModeHelper.ApplyToEffectParams(values, mode, videoSourceMode: true);
            return values;
        }

        /// <summary>
        /// Falls back for a null dictionary, a missing key, NaN or either infinity. For example, a
        /// stored Infinity with fallback 0.5 yields 0.5.
        /// </summary>
        private static double GetParam(Dictionary<string, double>? values, string key, double fallback)
        {
            if (values == null)
                return fallback;

            return values.TryGetValue(key, out double value) && !double.IsNaN(value) && !double.IsInfinity(value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Computes the seek offset into the source file. Outside video timeline builds, or on null
        /// context or state, it is the unit's segment start clamped at 0. In video timeline builds
        /// it adds how far the cursor is past the summed durations of earlier renderable units. For
        /// example, with units of 4 s and 6 s before an active unit starting at 2 s and the cursor
        /// at 12.5, the local offset is 2.5 and the result is 4.5.
        /// </summary>
        private static double ResolveVideoStorySourceStartOffsetSeconds(
            VideoStoryBuildContext context,
            VideoStoryBuildState state,
            VideoStoryIterationSources sources)
        {
            double unitStart = sources.ActiveMediaUnit?.SegmentStartSeconds ?? 0.0;

            if (context == null || state == null || sources == null)
                return Math.Max(0.0, unitStart);

            if (context.UseImageSources || !context.VideoSourceMode || !context.TimelineBuildMode)
                return Math.Max(0.0, unitStart);

            double priorRenderableDurationSum = 0.0;
            // Walks the units in list order and stops at the active unit by reference. If that
            // unit is not in the list, every renderable unit is summed. Resolved duration is
            // preferred over source duration, and durations of 0.001 s or less add nothing.
            if (context.AdaptiveVideoUnits != null && sources.ActiveMediaUnit != null)
            {
                foreach (StoryMediaUnit unit in context.AdaptiveVideoUnits)
                {
                    if (unit == null || !unit.IsRenderable)
                        continue;

                    if (ReferenceEquals(unit, sources.ActiveMediaUnit))
                        break;

                    double priorDuration = unit.ResolvedDurationSeconds > 0.001
                        ? unit.ResolvedDurationSeconds
                        : unit.SourceDurationSeconds;
                    if (priorDuration > 0.001)
                        priorRenderableDurationSum += priorDuration;
                }
            }

            // A cursor still before the prior sum clamps to zero instead of seeking backwards.
            double slideLocalOffset = Math.Max(0.0, state.CursorSec - priorRenderableDurationSum);
            return Math.Max(0.0, unitStart + slideLocalOffset);
        }

        /// <summary>
        /// All four conditions must hold. A projected plan counts only when it has render events.
        /// </summary>
        private static bool IsSceneDirectorVisualOverridePlan(
            VideoStoryCardData renderVs,
            VideoStoryEffectPlan effectPlan,
            bool timelineBuildMode)
        {
            return timelineBuildMode &&
                   renderVs.SceneDirectorRenderOverrideEnabled &&
                   HasProjectedSceneDirectorVisuals(renderVs) &&
                   effectPlan != null;
        }

        /// <summary>
        /// True when the override flag is set and a committed or live projected plan has render
        /// events.
        /// </summary>
        private static bool RequiresSceneDirectorTimelineBuild(VideoStoryCardData renderVs, bool useImageSources)
        {
            return renderVs.SceneDirectorRenderOverrideEnabled &&
                   HasProjectedSceneDirectorVisuals(renderVs);
        }

        /// <summary>
        /// The committed snapshot's plan wins over the live plan. Each is used only when its
        /// RenderEventCount is positive, otherwise the result is null.
        /// </summary>
        private static SceneDirectorProjectedPlan? ResolveCommittedProjectedSceneDirectorPlan(
            VideoStoryCardData renderVs)
        {
            var committedProjectedPlan = renderVs.SceneDirectorCommittedSnapshot?.CommittedProjectedPlan;
            if (committedProjectedPlan?.RenderEventCount > 0)
                return committedProjectedPlan;

            if (renderVs.SceneDirectorProjectedPlan?.RenderEventCount > 0)
                return renderVs.SceneDirectorProjectedPlan;

            return null;
        }

        /// <summary>
        /// Takes the latest end among enabled events, using the larger of start and end for each,
        /// so events (1,5) and (8,3) give 8. Non-finite ends are skipped and the result is never
        /// negative.
        /// </summary>
        private static double ResolveProjectedSceneDirectorDurationSeconds(VideoStoryCardData renderVs)
        {
            var projectedPlan = ResolveCommittedProjectedSceneDirectorPlan(renderVs);
            if (projectedPlan?.RenderEvents == null || projectedPlan.RenderEvents.Count == 0)
                return 0.0;

            double max = 0.0;
            foreach (var visualEvent in projectedPlan.RenderEvents)
            {
                if (visualEvent == null || !visualEvent.IsEnabled)
                    continue;

                double eventEnd = Math.Max(visualEvent.StartTimeSeconds, visualEvent.EndTimeSeconds);
                if (double.IsNaN(eventEnd) || double.IsInfinity(eventEnd))
                    continue;

                if (eventEnd > max)
                    max = eventEnd;
            }

            return Math.Max(0.0, max);
        }

        /// <summary>
        /// Without the override, the pre-resolved segment wins, else the plan's winning segment
        /// over the window from cursor to cursor plus duration. With it, the priority is: the
        /// resolved segment if it is a projected visual or a carrier, then the effect's
        /// StructureCarrier, then the best carrier in the plan.
        /// </summary>
        private static VideoStoryEffectSegment? ResolveActiveSegmentForVideoStoryBuild(
            ResolvedVideoStoryEffect resolvedEffect,
            VideoStoryEffectPlan effectPlan,
            double cursorSec,
            double durationSeconds,
            bool sceneDirectorVisualOverrideActive)
        {
            if (!sceneDirectorVisualOverrideActive)
                return resolvedEffect.ResolvedSegment ?? VideoStoryEffectPlanResolver.FindWinningSegment(effectPlan, cursorSec, cursorSec + durationSeconds);

            if (IsSceneDirectorProjectedVisualSegment(resolvedEffect.ResolvedSegment))
                return resolvedEffect.ResolvedSegment;

            if (IsStructureOnlyCarrierSegment(resolvedEffect.ResolvedSegment))
                return resolvedEffect.ResolvedSegment;

            if (resolvedEffect.StructureCarrier != null)
                return resolvedEffect.StructureCarrier;

            return ResolveSceneDirectorSegmentFromPlan(effectPlan, cursorSec, durationSeconds);
        }

        /// <summary>
        /// True only when both the start-order and end-order keys can be read.
        /// </summary>
        private static bool HasSceneDirectorBoundaryRoutingMetadata(VideoStoryEffectSegment? segment)
        {
            if (segment?.EffectParams == null)
                return false;

            return TryReadSceneDirectorBoundaryOrder(
                       segment.EffectParams,
                       "sceneDirectorBoundaryStartOrder",
                       out _) &&
                   TryReadSceneDirectorBoundaryOrder(
                       segment.EffectParams,
                       "sceneDirectorBoundaryEndOrder",
                       out _);
        }

        /// <summary>
        /// Only transition-role segments qualify. Valid boundary orders or both phase keys make
        /// them preferred for routing.
        /// </summary>
        private static bool PreferActiveSegmentForSceneDirectorSourceRouting(VideoStoryEffectSegment? activeSegment)
        {
            if (activeSegment == null || activeSegment.Role != VideoStoryEffectRole.Transition)
                return false;

            if (HasSceneDirectorBoundaryAnchorData(activeSegment))
                return true;

            return HasSceneDirectorPhaseAnchorData(activeSegment);
        }

        /// <summary>
        /// Both orders must be finite and end must be strictly greater than start, so start 2 with
        /// end 2 yields false.
        /// </summary>
        private static bool HasSceneDirectorBoundaryAnchorData(VideoStoryEffectSegment segment)
        {
            return segment.EffectParams != null &&
                   segment.EffectParams.TryGetValue("sceneDirectorBoundaryStartOrder", out double start) &&
                   !double.IsNaN(start) &&
                   !double.IsInfinity(start) &&
                   segment.EffectParams.TryGetValue("sceneDirectorBoundaryEndOrder", out double end) &&
                   !double.IsNaN(end) &&
                   !double.IsInfinity(end) &&
                   end > start;
        }

        private static bool HasSceneDirectorPhaseAnchorData(VideoStoryEffectSegment segment)
        {
            return !string.IsNullOrWhiteSpace(segment.PrimaryPhaseKey) &&
                   !string.IsNullOrWhiteSpace(segment.SecondaryPhaseKey);
        }

        /// <summary>
        /// Without the override, routing uses the active segment as is. With it, the priority is an
        /// active transition carrying anchor data, then the StructureCarrier, then the active
        /// segment only if it is a carrier; otherwise null.
        /// </summary>
        private static VideoStoryEffectSegment? ResolveSceneDirectorSourceRoutingSegment(
            ResolvedVideoStoryEffect resolvedEffect,
            VideoStoryEffectSegment? activeSegment,
            bool sceneDirectorVisualOverrideActive)
        {
            if (!sceneDirectorVisualOverrideActive)
                return activeSegment;

            if (PreferActiveSegmentForSceneDirectorSourceRouting(activeSegment))
                return activeSegment;

            if (resolvedEffect.StructureCarrier != null)
                return resolvedEffect.StructureCarrier;

            return IsStructureOnlyCarrierSegment(activeSegment)
                ? activeSegment
                : null;
        }

        private static bool HasProjectedSceneDirectorVisuals(VideoStoryCardData renderVs)
        {
            return ResolveCommittedProjectedSceneDirectorPlan(renderVs)?.RenderEventCount > 0;
        }

        /// <summary>
        /// The 0.01 s floor keeps a zero-length window able to overlap. Carrier segments are ranked
        /// by overlap, then by their own length. With cursor 10 and duration 2, segments 9–11 and
        /// 11–15 both overlap 1 s, and 11–15 wins as the longer.
        /// </summary>
        private static VideoStoryEffectSegment? ResolveSceneDirectorSegmentFromPlan(
            VideoStoryEffectPlan? effectPlan,
            double cursorSec,
            double durationSeconds)
        {
            if (effectPlan == null)
                return null;

            double endSec = cursorSec + Math.Max(0.01, durationSeconds);
            return effectPlan.Segments
                .Where(x => x != null)
                .Where(x => IsStructureOnlyCarrierSegment(x))
                .Where(x => x.Overlaps(cursorSec, endSec))
                .OrderByDescending(x => Math.Min(endSec, x.EndSeconds) - Math.Max(cursorSec, x.StartSeconds))
                .ThenByDescending(x => x.EndSeconds - x.StartSeconds)
                .FirstOrDefault();
        }

        /// <summary>
        /// Needs the owner flag at 1.0 or more and must not also be a carrier, so the carrier flag
        /// takes precedence.
        /// </summary>
        private static bool IsSceneDirectorProjectedVisualSegment(VideoStoryEffectSegment? segment)
        {
            return segment?.EffectParams != null &&
                   segment.EffectParams.TryGetValue("sceneDirectorVisualOwner", out double owner) &&
                   owner >= 1.0 &&
                   !IsStructureOnlyCarrierSegment(segment);
        }

        /// <summary>
        /// Null params or a missing key count as not a carrier. Any value of 1.0 or more counts as
        /// one.
        /// </summary>
        private static bool IsStructureOnlyCarrierSegment(VideoStoryEffectSegment? segment)
        {
            return segment?.EffectParams != null &&
                   segment.EffectParams.TryGetValue("structureOnlyCarrier", out double carrier) &&
                   carrier >= 1.0;
        }
    }
}
